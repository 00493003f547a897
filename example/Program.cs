using System;
using Garvevex.DeviceActions;
using Garvevex.Monitor;
using Garvevex.SerialComm;

namespace Garvevex.Example
{
	// runs each of the library's jobs in turn on a Garvevex monitor: <host:port | serial device> [password]
	public class Program
	{
		public static void Main(string[] args)
		{
			string[] hostPort = args[0].Split(':');
			SerialPort port = hostPort.Length == 2 ? new SerialPortIP(hostPort[0], int.Parse(hostPort[1])) : new SerialPort(args[0], 9600);
			port.Open();
			CommandLine cl = new CommandLine(port, args.Length > 1 ? args[1] : "");

			SetupGet setupGet = new SetupGet(cl);
			setupGet.LocalFile = "setup.txt";
			Report("SetupGet", setupGet);
			SetupSend setupSend = new SetupSend(cl);
			setupSend.LocalFile = "setup.txt";
			Report("SetupSend", setupSend);
			Report("TimeSync", new Monitor.TimeSync(cl));
			Console.WriteLine("RestartRecording: " + cl.RestartRecording());
			Download("LogDownload", new Monitor.LogDownload(cl), "log.csv");
			Download("LogDownloadNY", new LogDownloadNY(cl), "log-ny.csv");
			port.Close();
		}

		// the whole log, with its header and events
		static void Download(string name, Monitor.LogDownload download, string outputFile)
		{
			download.IncludeHeader = true;
			download.Content = EDownloadContents.Both;
			download.StartTime = DateTime.MinValue;
			download.EndTime = DateTime.MaxValue;
			download.OutputFile = outputFile;
			Report(name, download);
		}
		static void Report(string name, DeviceAction action)
		{
			action.Run();
			Console.WriteLine(name + ": Status \"" + action.Status + "\", Error " + action.Error);
		}
	}
}
