/*
 * Exercises Adlable against loopback HTTP servers that answer every request with fixed Text|Link
 * lines, then close after a delay, either normally or by reset. Polling pumps the WinForms message
 * loop, so the control's timers fire on the test thread. Private handlers and the timer2 field are
 * reached by reflection to drive downloads and hover directly.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AdLab
{
	public class AdlableTests
	{
		/// <summary>
		/// One server is shared by every test in the class and is started the first time the class
		/// is used.
		/// </summary>
		private static readonly string adUrl = Serve("One|one.example\r\nTwo|two.example\r\n", 0, false);

		private static int FreePort()
		{
			// Binding to port 0 gets a port from the OS, and releasing it leaves an address that
			// normally refuses connections.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		private static string Serve(string ads, int delay, bool drop)
		{
			TcpListener server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			Thread thread = new Thread(delegate()
			{
				while (true)
				{
					Socket client = server.AcceptSocket();
					// Reads at most one buffer of the request and ignores it, so every path gets
					// the same reply.
					client.Receive(new byte[4096]);
					// An HTTP/1.0 reply with no Content-Length, so the body ends only when the
					// socket closes after the delay.
					client.Send(Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\n\r\n" + ads));
					Thread.Sleep(delay);
					// When drop is true, a zero linger timeout makes Close reset the connection
					// instead of ending it normally.
					client.LingerState = new LingerOption(drop, 0);
					client.Close();
				}
			});
			thread.IsBackground = true;
			thread.Start();
			return "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/ad.txt";
		}

		private static bool WaitFor(Func<bool> done, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done() && DateTime.Now < end)
			{
				// DoEvents lets queued messages and timer ticks run between checks; a final check
				// decides the result after the timeout.
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return done();
		}

		private static void Raise(object target, string name, params object[] args)
		{
			target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
		}

		private static Adlable Make(string url)
		{
			Adlable ad = new Adlable();
			ad.STime = 200;
			ad.Url = url;
			return ad;
		}

		[Fact]
		public void DownloadsAdsAndShowsThemInTurn()
		{
			Adlable dead = Make("http://127.0.0.1:" + FreePort() + "/ad.txt");
			Adlable ad = Make(adUrl);
			LinkLabel label = (LinkLabel)ad.Controls[0];
			Assert.True(WaitFor(() => label.Text == "One", 60));
			Assert.Equal("one.example", label.Links[0].LinkData);
			Assert.True(WaitFor(() => label.Text == "Two", 60));
			Assert.Equal("two.example", label.Links[0].LinkData);
			Assert.Equal("", dead.Controls[0].Text);
			Adlable slow = Make(Serve("Slow|slow.example\r\n", 3000, false));
			Adlable dropped = Make(Serve("Dropped|dropped.example\r\n", 500, true));
			DateTime start = DateTime.Now;
			// The tick must return within a second even though the server holds the reply open for
			// 3000 ms.
			Raise(slow, "timer2_Tick", null, EventArgs.Empty);
			Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(1));
			Raise(dropped, "timer2_Tick", null, EventArgs.Empty);
			Assert.True(WaitFor(() => slow.Controls[0].Text == "Slow", 60));
			// After the reset, timer2 is expected to be re-armed at 60000 ms with the label still
			// empty.
			System.Windows.Forms.Timer retry = (System.Windows.Forms.Timer)typeof(Adlable).GetField("timer2", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dropped);
			Assert.True(WaitFor(() => retry.Enabled && retry.Interval == 60000, 60));
			Assert.Equal("", dropped.Controls[0].Text);
		}

		[Fact]
		public void HoverHoldsTheAdAndLeaveMovesOn()
		{
			Adlable ad = Make(adUrl);
			LinkLabel label = (LinkLabel)ad.Controls[0];
			Assert.True(WaitFor(() => label.Text != "", 60));
			Raise(label, "OnMouseHover", EventArgs.Empty);
			string shown = label.Text;
			Assert.False(WaitFor(() => label.Text != shown, 2));
			Raise(label, "OnMouseLeave", EventArgs.Empty);
			Assert.True(WaitFor(() => label.Text != shown, 60));
		}

		[Fact]
		public void ClickOnAnAddressWithNoValidUriIsIgnored()
		{
			Adlable ad = new Adlable();
			LinkLabel label = (LinkLabel)ad.Controls[0];
			// The link data is not a valid URI, and the test passes if no exception escapes.
			Raise(label, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(new LinkLabel.Link(0, 1, "bad host")));
		}

		[Fact]
		public void AppearanceReachesLabelAndControl()
		{
			Adlable ad = new Adlable();
			Control label = ad.Controls[0];
			ad.ClockBackColor = Color.Navy;
			ad.ClockForeColor = Color.Yellow;
			ad.LabSize = new Size(300, 30);
			ad.Align = ContentAlignment.MiddleCenter;
			Assert.Equal(new object[] { Color.Navy, Color.Yellow, new Size(300, 30) }, new object[] { label.BackColor, label.ForeColor, label.Size });
			Assert.Equal(new object[] { Color.Navy, Color.Yellow, new Size(300, 30) }, new object[] { ad.BackColor, ad.ForeColor, ad.Size });
			Assert.Equal(ContentAlignment.MiddleCenter, ((LinkLabel)label).TextAlign);
		}
	}
}
