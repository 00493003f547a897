using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Garvevex.Monitor;
using Garvevex.SerialComm;
using Garvevex.Stubs;
using Xunit;

namespace Garvevex.Tests
{
	// each test starts its own device stand-in and reaches it as the library's users do
	public class MonitorTests
	{
		protected static readonly string sampleLog = Path.Combine(AppContext.BaseDirectory, "log.csv");

		// a CommandLine on a SerialPortIP to a new device
		protected static CommandLine Connect(string devicePassword, string password, string logFile = null)
		{
			SerialPortIP port = new SerialPortIP("127.0.0.1", new Device(logFile ?? sampleLog, devicePassword).Start());
			port.Open();
			return new CommandLine(port, password);
		}
		// socat joining a new pty at tty to a new device
		protected static Process Pty(string tty)
		{
			Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + tty + " tcp:127.0.0.1:" + new Device(sampleLog, "").Start());
			for (int i = 0; i < 100 && !File.Exists(tty); i++)
				Thread.Sleep(50);
			return socat;
		}
		protected static string Query(CommandLine cl, string cmd)
		{
			string resp = "";
			Assert.True(cl.Command(cmd, ref resp));
			return resp;
		}
		protected static string Download(Monitor.LogDownload download, bool includeHeader, EDownloadContents content, bool separateDateTime, int startHour, int endHour)
		{
			download.OutputFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
			download.IncludeHeader = includeHeader;
			download.Content = content;
			download.SeparateDateTime = separateDateTime;
			download.StartTime = new DateTime(2026, 1, 15, startHour, 0, 0);
			download.EndTime = new DateTime(2026, 1, 15, endHour, 0, 0);
			Assert.True(download.Run(), download.Status);
			return File.ReadAllText(download.OutputFile);
		}

		[Fact]
		public void SetupGetWritesTheSettingsAndNonDefaultOnlyTheChangedOnes()
		{
			CommandLine cl = Connect("", "");
			string file = Path.GetTempFileName();
			Query(cl, "interval = 30");
			Assert.True(new SetupGet(cl) { LocalFile = file }.Run());
			Assert.Equal("Name = Garvevex\r\nInterval = 30\r\nRecording = Off", File.ReadAllText(file));
			Assert.True(new SetupGet(cl, true) { LocalFile = file }.Run());
			Assert.Equal("Interval = 30", File.ReadAllText(file));
		}

		[Fact]
		public void SetupSendChangesTheSettings()
		{
			CommandLine cl = Connect("", "");
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "Name = Garvevex\r\nInterval = 15\r\nRecording = On\r\n");
			Assert.True(new SetupSend(cl) { LocalFile = file }.Run());
			// SetupSend reads no reply to its last line: let it come before the next command
			Thread.Sleep(100);
			Assert.Equal("Name = Garvevex\r\nInterval = 15\r\nRecording = On", Query(cl, "!setup"));
		}

		[Fact]
		public void TimeSyncSetsTheClockToLocalTimePlusOffset()
		{
			CommandLine cl = Connect("", "");
			Assert.True(new Monitor.TimeSync(cl) { LocalTimeOffset = TimeSpan.FromHours(3) }.Run());
			DateTime time = DateTime.ParseExact(Query(cl, "time").Split(" = ")[1].Trim(), "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
			Assert.InRange((time - DateTime.Now.AddHours(3)).TotalSeconds, -5, 5);
		}

		[Fact]
		public void RecordingIsStartedStoppedAndRestarted()
		{
			CommandLine cl = Connect("", "");
			Assert.True(cl.StartRecording());
			Assert.Contains("Recording = On", Query(cl, "!setup"));
			Assert.True(cl.StopRecording());
			Assert.Contains("Recording = Off", Query(cl, "!setup"));
			Assert.True(cl.RestartRecording());
			Assert.Contains("Recording = On", Query(cl, "!setup"));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void LogDownloadWritesTheSelectedLines(bool ny)
		{
			CommandLine cl = Connect("", "");
			Func<Monitor.LogDownload> create = () => ny ? new LogDownloadNY(cl) : new Monitor.LogDownload(cl);
			Assert.Equal("2026/01/15 06:00:00,21.0,41\r\n2026/01/15 07:00:00,18.0,42\r\n",
				Download(create(), false, EDownloadContents.Data, false, 6, 7));
			Assert.Equal("Date,Time,Temperature,Humidity\r\n2026/01/15,18:00:00,20.0,43\r\n2026/01/15,18:10:00,Door Open\r\n2026/01/15,19:00:00,20.5,44\r\n",
				Download(create(), true, EDownloadContents.Both, true, 18, 19));
			Assert.Equal("2026/01/15 22:00:00,42\r\n2026/01/15 23:00:00,43\r\n",
				Download(create(), false, EDownloadContents.M2, false, 22, 23));
			string log = Path.GetTempFileName();
			File.WriteAllLines(log, new[] { "Date,Time", "2026/01/15,06:00:00," + string.Join(",", Enumerable.Range(1, 17)) });
			cl = Connect("", "", log);
			Assert.Equal("2026/01/15 06:00:00,17\r\n", Download(create(), false, EDownloadContents.M17, false, 6, 6));
		}

		[Fact]
		public void CancelEndsALogDownloadWithoutOutput()
		{
			string log = Path.GetTempFileName();
			File.WriteAllLines(log, new[] { "Date,Time,Value" }.Concat(Enumerable.Range(0, 50000).Select(i =>
				new DateTime(2026, 1, 1).AddMinutes(i).ToString("yyyy/MM/dd,HH:mm:ss", CultureInfo.InvariantCulture) + "," + i)));
			Monitor.LogDownload download = new Monitor.LogDownload(Connect("", "", log));
			download.OutputFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
			download.StartTime = DateTime.MinValue;
			download.EndTime = DateTime.MaxValue;
			Thread thread = new Thread(() => download.Run());
			thread.Start();
			for (int i = 0; i < 1000 && download.CurrentPacket == 0; i++)
				Thread.Sleep(10);
			download.Cancel();
			Assert.True(thread.Join(20000));
			Assert.Equal("ymodem error: aborted", download.Status);
			Assert.False(File.Exists(download.OutputFile));
		}

		[Fact]
		public void SetupGetThroughASerialPort()
		{
			string tty = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Process socat = Pty(tty);
			try
			{
				SerialPort port = new SerialPort(tty, 9600);
				port.Open();
				string file = Path.GetTempFileName();
				Assert.True(new SetupGet(new CommandLine(port)) { LocalFile = file }.Run());
				Assert.Equal("Name = Garvevex\r\nInterval = 60\r\nRecording = Off", File.ReadAllText(file));
				port.Close();
			}
			finally
			{
				socat.Kill();
			}
		}

		[Fact]
		public void ModemDialsAndRunsACommand()
		{
			string tty = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Process socat = Pty(tty);
			try
			{
				Modem modem = new Modem(tty, 9600, "5551234");
				modem.Open();
				Assert.Equal("Interval = 30", Query(new CommandLine(modem), "interval = 30"));
				modem.Close();
			}
			finally
			{
				socat.Kill();
			}
		}

		[Fact]
		public void ThePasswordIsGivenWhereTheDeviceAsksForIt()
		{
			// "Password Required" answered with LOGIN
			Assert.True(new SetupGet(Connect("secret", "secret")) { LocalFile = Path.GetTempFileName() }.Run());
			// "Enter Password" answered by CommandLine.ReadResponse
			Assert.True(Connect("secret", "secret").StartRecording());
			// "Enter Password" answered by Login
			Assert.Equal("2026/01/15 06:00:00,21.0,41\r\n2026/01/15 07:00:00,18.0,42\r\n",
				Download(new Monitor.LogDownload(Connect("secret", "secret")), false, EDownloadContents.Data, false, 6, 7));
		}

		[Fact]
		public void AWrongPasswordFailsTheLogin()
		{
			CommandLine cl = Connect("secret", "wrong");
			SetupGet get = new SetupGet(cl) { LocalFile = Path.GetTempFileName() };
			Assert.False(get.Run());
			Assert.Equal("Login failed!", get.Status);
			Monitor.LogDownload download = new Monitor.LogDownload(cl) { OutputFile = Path.GetTempFileName() };
			Assert.False(download.Run());
			Assert.Equal("Login failed!", download.Status);
		}

		[Fact]
		public void TimeSyncWithoutThePasswordReportsItRequired()
		{
			Monitor.TimeSync sync = new Monitor.TimeSync(Connect("secret", ""));
			Assert.False(sync.Run());
			Assert.Equal("Password required", sync.Status);
		}

		[Fact]
		public void LogDownloadNYFailsWhenTheDeviceDoesNotStartWithETX()
		{
			// a protected device answers "!LOG" with "Password Required"
			LogDownloadNY download = new LogDownloadNY(Connect("secret", "")) { OutputFile = Path.GetTempFileName() };
			Assert.False(download.Run());
			Assert.Equal("Error: Expected 0x03 to start xfer but found 0x50", download.Status);
		}
	}
}
