/*
 * A WinForms user control that rotates text links fetched from a web address. timer2 downloads a
 * text body on a pool thread and splits it into alternating text and link fields kept in a shared
 * twenty-slot array. It then reschedules itself back on the UI thread. timer1 shows the next pair
 * in turn; hovering pauses the rotation and clicking opens the pair's link. Both paths lock the
 * same array.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Net;
using System.Diagnostics;

namespace AdLab
{
	public class Adlable : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.LinkLabel lblDisplay;
		private System.Windows.Forms.Timer timer2;
		private System.Drawing.Color colFColor;
		private System.Drawing.Color colBColor;
		private System.Drawing.Size labelSize;
		private string sADUrl;
		private int interval;

		/// <summary>
		/// Even indexes hold display text and odd indexes the matching link; ADcount counts pairs,
		/// not entries, and curAD is the pair shown next.
		/// </summary>
		private string[] strAD;
		private int ADcount;
		private int curAD;

        protected override void Dispose( bool disposing )
		{
			if( disposing && components != null ) components.Dispose();
			base.Dispose( disposing );
		}

		#region Windows.Forms Class Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.timer1 = new System.Windows.Forms.Timer(components);
			this.lblDisplay = new System.Windows.Forms.LinkLabel();
			this.timer2 = new System.Windows.Forms.Timer(components);
			this.SuspendLayout();
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 10000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// lblDisplay
			// 
			this.lblDisplay.Location = new System.Drawing.Point(3, 5);
			this.lblDisplay.Name = "lblDisplay";
			this.lblDisplay.Size = new System.Drawing.Size(65, 12);
			this.lblDisplay.TabIndex = 0;
			this.lblDisplay.TabStop = true;
			this.lblDisplay.Text = "linkLabel1";
			this.lblDisplay.MouseLeave += new System.EventHandler(this.lblDisplay_MouseLeave);
			this.lblDisplay.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblDisplay_LinkClicked);
			this.lblDisplay.MouseHover += new System.EventHandler(this.lblDisplay_MouseHover);
			// 
			// timer2
			// 
			this.timer2.Interval = 10000;
			this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
			// 
			// Adlable
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.lblDisplay);
			this.Name = "Adlable";
			this.Size = new System.Drawing.Size(81, 22);
			this.ResumeLayout(false);

		}
		#endregion

		public Adlable()
		{
			InitializeComponent();
			this.curAD=0;
			this.sADUrl = "http://ads.example/ad.txt";
			this.strAD=new string[20];
			timer1.Start();
			timer2.Start();
            this.lblDisplay.Text = "";
		}

		protected virtual void timer1_Tick(object sender, System.EventArgs e)
		{
			lock(this.strAD)
			{
				// Nothing is shown until a download has filled at least one pair.
				if(ADcount!=0)
				{
					this.lblDisplay.Text=this.strAD[this.curAD*2];
					this.lblDisplay.Links.Clear();
					this.lblDisplay.Links.Add(0, this.strAD[this.curAD * 2].Length, this.strAD[this.curAD * 2 + 1]);
					// Wraps around, so with 3 pairs curAD runs 0, 1, 2, 0.
					this.curAD = (this.curAD + 1) % this.ADcount;
				}
			}
		}

		public Color ClockBackColor
		{
			get	   
			{
				return this.lblDisplay.BackColor;
			}
			set
			{
				this.colBColor = value;
				this.lblDisplay.BackColor=this.colBColor;
				this.BackColor=this.colBColor;
			}
		}

		public Color ClockForeColor
		{
			get	   
			{
				return this.lblDisplay.ForeColor;
			}
			set
			{
				this.colFColor = value;
				lblDisplay.ForeColor = this.colFColor;
				this.ForeColor = this.colFColor;
			}
		}

		public Size LabSize
		{
			get
			{
				return this.lblDisplay.Size;
			}
			set
			{
				this.labelSize = value;
				this.lblDisplay.Size = this.labelSize;
				this.Size=this.labelSize;
			}
		}

		public int STime
		{
			get
			{
				return this.timer1.Interval;
			}
			set
			{
				this.interval = value;
				this.timer1.Interval = this.interval;
			}
		}

		public string Url
		{
			get
			{
				return this.sADUrl;
			}
			set
			{
				this.sADUrl = value;
			}
		}

		public ContentAlignment Align
		{
			get
			{
				return this.lblDisplay.TextAlign;
			}
			set
			{
				this.lblDisplay.TextAlign = value;
			}
		}

		private void lblDisplay_MouseHover(object sender, System.EventArgs e)
		{
			timer1.Enabled = false;
		}

		private void lblDisplay_MouseLeave(object sender, System.EventArgs e)
		{
			timer1.Enabled = true;
		}

		private void lblDisplay_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			string url = e.Link.LinkData as string;
			// Link data is stored without a scheme; prefixing it and then requiring the http
			// scheme means only http addresses are launched.
			url = "http://"+url;
			Uri target;
			if (!Uri.TryCreate(url, UriKind.Absolute, out target) || target.Scheme != Uri.UriSchemeHttp)
			{
				return;
			}
			System.Diagnostics.Process.Start(target.AbsoluteUri);
		}

		private int GetAD(string url)
		{
			WebRequest webReq = WebRequest.Create(url);
			webReq.Credentials = CredentialCache.DefaultCredentials;
			HttpWebResponse webRes;
			Stream dataStream;
			StreamReader reader;
			string strText;
			string[] myAD;
			int i;
			
			try
			{
				webRes = (HttpWebResponse)webReq.GetResponse();
			}
			catch
			{
				// A failed request returns 0 and leaves the previously loaded ads in place.
				return 0;
			}
			try
			{
				dataStream = webRes.GetResponseStream();
				reader = new StreamReader(dataStream,Encoding.Default);
				strText=reader.ReadToEnd();
				reader.Close();
				dataStream.Close();
			}
			catch
			{
				return 0;
			}
			finally
			{
				webRes.Close();
			}

			// Line breaks become separators too, so both new lines and '|' split fields.
			strText=strText.Replace("\r\n","|");

			myAD=strText.Split('|');
			lock(this.strAD)
			{
				// For example, 7 fields copy 7 entries and give 3 pairs, and the odd last field is
				// dropped; more than 20 fields are capped at 10 pairs.
				this.ADcount=((myAD.Length)<20)?(myAD.Length):20;
				for(i=0;i<this.ADcount;i++)
				{
					this.strAD[i]=myAD[i];
				}
				this.ADcount/=2;
			}
			return 1;
		}

		private void timer2_Tick(object sender, System.EventArgs e)
		{
			// Captured on the UI thread so the result can be posted back to it from the pool
			// thread.
			System.Threading.SynchronizationContext ui = System.Threading.SynchronizationContext.Current;
			// Stops further ticks while a download is in flight, so fetches never overlap.
			this.timer2.Enabled = false;
			System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
			{
				int result = GetAD(this.sADUrl);
				ui.Post(delegate(object posted)
				{
					if(result==1)
					{
						// After success the next fetch waits three minutes; after failure it
						// retries after one minute.
						this.timer2.Interval=180000;
					}
					else
					{
						this.timer2.Interval=60000;
					}
					// The timer is not restarted once the control has been disposed.
					this.timer2.Enabled = !this.IsDisposed;
				}, null);
			});
		}

    }
}
