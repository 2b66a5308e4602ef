/*
 * Shows one Adlable in a blank form, taking its address from the first command-line argument if
 * one is given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AdLab
{
	public class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			Form form = new Form();
			Adlable ad = new Adlable();
			ad.LabSize = new Size(280, 22);
			if (args.Length > 0)
			{
				ad.Url = args[0];
			}
			form.Controls.Add(ad);
			Application.Run(form);
		}
	}
}
