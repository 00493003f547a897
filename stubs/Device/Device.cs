// A stand-in for the Garvevex monitor, the data-logging device that Garvevex.Monitor drives. It serves the
// device's command line on 127.0.0.1, one session a connection: its settings, its clock and recording, the
// password, and its log file, sent by YModem through Debian's lrzsz (sb) or as a plain stream.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garvevex.Stubs
{
	public class Device
	{
		protected const string timeFormat = "yyyy/MM/dd HH:mm:ss";
		protected static readonly string[] names = { "Name", "Interval", "Recording" };
		protected static readonly string[] defaults = { "Garvevex", "60", "Off" };
		protected string[] values = (string[])defaults.Clone();
		protected TimeSpan clockOffset;
		protected string logFile;
		protected string password;
		protected TcpListener listener;

		public Device(string logFile, string password)
		{
			this.logFile = logFile;
			this.password = password;
		}

		// <port> <logFile> [password]
		public static void Main(string[] args)
		{
			Device device = new Device(args[1], args.Length > 2 ? args[2] : "");
			Console.WriteLine("Garvevex monitor stand-in listening on 127.0.0.1:" + device.Start(int.Parse(args[0])));
			Thread.Sleep(Timeout.Infinite);
		}

		// listens on the given port, or a free one when it is 0, and returns it
		public int Start(int port = 0)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread accept = new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Session(client)) { IsBackground = true }.Start();
				}
			});
			accept.IsBackground = true;
			accept.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		// one command-line session; being logged in belongs to it
		protected void Session(TcpClient client)
		{
			try
			{
				using (client)
				{
					NetworkStream stream = client.GetStream();
					bool fLoggedIn = password.Length == 0;
					string held = null;
					StringBuilder line = new StringBuilder();
					int c;
					while ((c = stream.ReadByte()) >= 0)
					{
						// '\n', ESC and what a transfer leaves behind (ACK, CAN) are ignored
						if (c < ' ' && c != '\r')
							continue;
						if (c != '\r')
						{
							line.Append((char)c);
							continue;
						}
						string cmd = line.ToString();
						line.Clear();
						if (held != null)
						{
							// the line after "Enter Password" is the password
							fLoggedIn = cmd == password;
							if (fLoggedIn)
								Run(stream, held);
							else
								Send(stream, "Failed to Log In\r\n>");
							held = null;
						}
						else if (cmd.Length == 0)
							Send(stream, "\r\n>");
						else
						{
							if (!cmd.StartsWith("!"))
								Send(stream, cmd + "\r\n");
							if (cmd.StartsWith("AT"))
								Send(stream, cmd.StartsWith("ATD") ? "CONNECT\r\n" : "OK\r\n");
							else if (cmd.ToUpperInvariant().StartsWith("LOGIN"))
							{
								fLoggedIn = password.Length == 0 || cmd.Substring(cmd.IndexOf('=') + 1).Trim() == password;
								Send(stream, fLoggedIn ? "Logged In\r\n>" : "Failed to Log In\r\n>");
							}
							else if (fLoggedIn)
								Run(stream, cmd);
							else if (cmd.StartsWith("!"))
								Send(stream, "Password Required\r\n>");
							else
							{
								held = cmd;
								Send(stream, "Enter Password\r\n");
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("Session ended: " + e.Message);
			}
		}

		protected void Run(NetworkStream stream, string cmd)
		{
			string[] words = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string word = words[0].ToUpperInvariant();
			int eq = cmd.IndexOf('=');
			int i = eq < 0 ? -1 : Array.FindIndex(names, n => n.Equals(cmd.Substring(0, eq).Trim(), StringComparison.OrdinalIgnoreCase));
			if (word == "!SETUP")
			{
				bool fNonDefault = words.Length > 1 && words[1].ToUpperInvariant() == "NONDEFAULT";
				lock (values)
					Send(stream, string.Join("\r\n", names.Select((n, j) => n + " = " + values[j]).Where((s, j) => !fNonDefault || values[j] != defaults[j])) + "\r\n>");
			}
			else if (word == "TIME")
			{
				if (words.Length == 3)
					clockOffset = DateTime.ParseExact(words[1] + " " + words[2], timeFormat, CultureInfo.InvariantCulture) - DateTime.Now;
				Send(stream, "Time = " + (DateTime.Now + clockOffset).ToString(timeFormat, CultureInfo.InvariantCulture) + "\r\n>");
			}
			else if (words.Last().ToUpperInvariant() == "NY" && word == "!LOG")
				Send(stream, "\x03" + SelectLog(words.SkipLast(1).ToArray()) + "\x03");
			else if (word == "LOG")
				SendYModem(stream, SelectLog(words));
			else if (i >= 0)
			{
				string value = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(cmd.Substring(eq + 1).Trim().ToLowerInvariant());
				lock (values)
					values[i] = value;
				Send(stream, names[i] + " = " + value + "\r\n>");
			}
			else
				Send(stream, "Unknown Command\r\n>");
		}

		// LOG [NH] [NE|M<n>] <start date> <start time> <end date> <end time>: the header unless NH, then each line
		// whose time lies in the range, less the events for NE, or the date, time and n-th value of data lines for M<n>
		protected string SelectLog(string[] words)
		{
			string[] options = words.Skip(1).SkipLast(4).Select(w => w.ToUpperInvariant()).ToArray();
			DateTime start = DateTime.ParseExact(words[^4] + " " + words[^3], timeFormat, CultureInfo.InvariantCulture);
			DateTime end = DateTime.ParseExact(words[^2] + " " + words[^1], timeFormat, CultureInfo.InvariantCulture);
			string m = options.FirstOrDefault(o => o.StartsWith("M"));
			int n = m == null ? 0 : int.Parse(m.Substring(1));
			string[] lines = File.ReadAllLines(logFile);
			StringBuilder log = new StringBuilder();
			if (!options.Contains("NH"))
				log.Append(lines[0] + "\r\n");
			foreach (string line in lines.Skip(1))
			{
				string[] fields = line.Split(',');
				DateTime time = DateTime.ParseExact(fields[0] + " " + fields[1], timeFormat, CultureInfo.InvariantCulture);
				bool fEvent = !double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
				if (time >= start && time <= end && !(fEvent && (n > 0 || options.Contains("NE"))))
					log.Append((n > 0 ? fields[0] + "," + fields[1] + "," + fields[n + 1] : line) + "\r\n");
			}
			return log.ToString();
		}

		// sends the log as one file by YModem: sb's stdin and stdout are joined to the connection until it exits;
		// as the device overestimates the file's size, nulls follow the log
		protected void SendYModem(NetworkStream stream, string log)
		{
			Send(stream, "Downloading (file size is overestimated)\r\n");
			string file = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N") + ".csv");
			File.WriteAllText(file, log + new string('\0', 100));
			ProcessStartInfo psi = new ProcessStartInfo("sb", "-q " + file);
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			using (Process sb = Process.Start(psi))
			{
				Task output = sb.StandardOutput.BaseStream.CopyToAsync(stream);
				byte[] buf = new byte[1024];
				while (!sb.HasExited)
				{
					if (stream.Socket.Poll(100000, SelectMode.SelectRead))
					{
						int cnt = stream.Read(buf, 0, buf.Length);
						if (cnt == 0)
							break;
						try
						{
							sb.StandardInput.BaseStream.Write(buf, 0, cnt);
							sb.StandardInput.BaseStream.Flush();
						}
						catch (IOException)
						{
							// sb has exited
						}
					}
				}
				output.Wait();
			}
			File.Delete(file);
			Send(stream, "\r\n>");
		}

		protected void Send(NetworkStream stream, string text)
		{
			byte[] buf = Encoding.ASCII.GetBytes(text);
			stream.Write(buf, 0, buf.Length);
		}
	}
}
