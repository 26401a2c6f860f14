/*
 * Drives the page through Host as a user would. Esc writes the device file, with the MFC revision
 * on the first line and then NAME=AB lines. Start opens a Host for EscDiagnosis, Press clicks the
 * soft key buttons registered in Model.Current.Commands, and Shown reads the status label. Wait
 * pumps the message loop so timer ticks and events run on the test thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using BelneVel.EscDiagnosis;
using BelneVel.KRCModel;
using BelneVel.PlugIn;
using Xunit;
using SoftKey = BelneVel.EscDiag.EscDiagUI.EscDiagUi.SoftKeys;

public class EscDiagnosisTests
{
	static string Dir = AppDomain.CurrentDomain.BaseDirectory + "/";

	static void Esc(string state)
	{
		File.WriteAllText(Dir + "esc.txt", state);
	}

	static Host Start(string state)
	{
		Esc(state);
		Host host = new Host(typeof(EscDiagnosis));
		host.Show();
		Wait(100);
		return host;
	}

	static void Wait(int ms)
	{
		// The WinForms Timer and the Shown event are dispatched only through the message loop, so
		// DoEvents is called every 10 ms; sleeping alone would run no cycles.
		for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(10))
			Application.DoEvents();
	}

	static Button Key(SoftKey key)
	{
		return Model.Current.Commands.Buttons[(short)key];
	}

	static void Press(SoftKey key)
	{
		Key(key).PerformClick();
	}

	static string Shown(Host host)
	{
		// Assumes the page's first child holds the status label as its own first child.
		return host.Page.Controls[0].Controls[0].Text;
	}

	[Fact]
	public void StartShowsPageWithSoftKeysAndDeviceState()
	{
		using (Host host = Start("160\nESTOP=11\nENABLING=00"))
		{
			Assert.Equal(9, host.Page.CommandMap.Length);
			Assert.Equal(568, host.Width);
			Assert.Equal("ESC diagnosis", host.Text);
			Assert.Equal("ESC status\n\nEmergency stop: on\nEnabling switch: off\n", Shown(host));
		}
	}

	[Fact]
	public void StatusFollowsDeviceOnlyWhileVisible()
	{
		using (Host host = Start("160\nESTOP=11"))
		{
			Esc("160\nESTOP=10");
			// 700 ms covers at least one 500 ms timer tick.
			Wait(700);
			Assert.Contains("stop: channel error", Shown(host));
			host.Page.Hide();
			Esc("160\nESTOP=00");
			Wait(700);
			Assert.Contains("stop: channel error", Shown(host));
		}
	}

	[Fact]
	public void SoftKeysSelectWindows()
	{
		using (Host host = Start("160\nESTOP=11\nENABLING=10"))
		{
			Press(SoftKey.Expert);
			Assert.Equal("Error", host.Page.SoftKeyBar.Text);
			Assert.Equal("ESC channel errors\n\nEnabling switch: A=1 B=0\n", Shown(host));
			Press(SoftKey.Expert);
			Assert.Contains("Emergency stop: A=1 B=1", Shown(host));
			Press(SoftKey.Expert);
			Assert.Equal("Status", host.Page.SoftKeyBar.Text);
			Press(SoftKey.Back);
			Assert.Contains("ESC status", Shown(host));
		}
	}

	[Fact]
	public void ChannelErrorLeavesSignalViewOnce()
	{
		using (Host host = Start("160\nESTOP=11"))
		{
			Control viewer = host.Page.Controls[1];
			Press(SoftKey.EscData);
			Esc("160\nESTOP=01");
			Wait(700);
			Assert.False(viewer.Visible);
			Press(SoftKey.EscData);
			Wait(700);
			Assert.Matches("^ESTOP +X+$", viewer.Controls[0].Text.Trim());
		}
	}

	[Fact]
	public void LoggingWritesDataSetsOnlyWhileOn()
	{
		string log = Dir + "EscLog.txt";
		File.Delete(log);
		using (Host host = Start("160\nESTOP=11"))
		{
			Press(SoftKey.Logging);
			Assert.False(Key(SoftKey.LogOff).Enabled);
			Press(SoftKey.LogOn);
			Wait(700);
			// Each log line is a timestamp followed by the data lines. The revision line has no
			// '=', so Read leaves it out.
			Assert.EndsWith(" ESTOP=11\n", File.ReadAllText(log));
			Press(SoftKey.LogOff);
			long length = new FileInfo(log).Length;
			Wait(700);
			Assert.Equal(length, new FileInfo(log).Length);
		}
	}

	[Fact]
	public void ResetOnlyForMfc160SendsRequestAndCloses()
	{
		using (Host host = Start("150\nESTOP=11"))
		{
			Assert.False(Key(SoftKey.Reset).Enabled);
		}
		// Not in a using block, because pressing Reset is expected to close and dispose the host.
		Host reset = Start("160\nESTOP=11");
		Press(SoftKey.Reset);
		Assert.Equal("ESC reconfiguration requested", Model.Current.Messages[0].Text);
		Assert.True(reset.IsDisposed);
	}

	[Fact]
	public void EachNewChannelErrorSendsOneMessage()
	{
		using (Host host = Start("160\nENABLING=01"))
		{
			Wait(700);
			Esc("160\nENABLING=11");
			Wait(700);
			Esc("160\nENABLING=10");
			Wait(700);
			// The state goes error, clear, error, so the edge detection yields exactly two
			// messages, and the second is the later one.
			Assert.Equal(2, Model.Current.Messages.Count);
			Assert.Equal("ESC channel error: Enabling switch", Model.Current.Messages[1].Text);
		}
	}

	[Fact]
	public void WithoutModelTheKeysShow()
	{
		Esc("160\nESTOP=11");
		Model.Current = null;
		using (EscDiagnosis page = new EscDiagnosis(DispMode.ShowAlways, CmdBarMode.Hide))
		{
			// With no Model the page is built directly, and the expected text shows untranslated
			// keys.
			Assert.Equal("Status\n\nESTOP: ON\n", page.Controls[0].Controls[0].Text);
		}
	}

	[Fact]
	public void TraceReachesViewerAndPageStartsWithoutOne()
	{
		string xml = File.ReadAllText(Dir + "EscDiag.xml");
		File.WriteAllText(Dir + "EscDiag.xml", xml.Replace(">false</TraceMode>", ">true</TraceMode>"));
		TcpListener viewer = new TcpListener(IPAddress.Loopback, 4711);
		try
		{
			// Nothing listens on port 4711 yet, so this start must succeed without a connection;
			// the later start must reach the viewer.
			Start("160\nESTOP=11").Dispose();
			viewer.Start();
			using (Host host = Start("160\nESTOP=10"))
			{
				Press(SoftKey.Expert);
				TcpClient client = viewer.AcceptTcpClient();
				client.ReceiveTimeout = 9000;
				StreamReader reader = new StreamReader(client.GetStream());
				Assert.Equal("ESC channel error: ESTOP", reader.ReadLine());
				Assert.Equal("ESC soft key Expert", reader.ReadLine());
			}
		}
		finally
		{
			File.WriteAllText(Dir + "EscDiag.xml", xml);
			// Restores the config and trace state so later tests are unaffected.
			Trace.Listeners.Clear();
			viewer.Stop();
		}
	}
}
