/*
 * Drives a text command session with a device over a SerialPort. Each command is written as ASCII
 * followed by a carriage return, its echo is checked, and the reply is gathered until an ETX byte
 * (0x03), the "\r\n>" prompt, a read that returns nothing, or cancellation. The Command overloads
 * chain FlushInput, Output and ReadEcho, then either ReadResponse or WaitFor, so stale input is
 * discarded before each command. The password and the Cancel flag are shared state: the password
 * is sent when ReadResponse meets the login prompt and by the login methods, and Cancel stops the
 * read and retry loops.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Garvevex.SerialComm;

namespace Garvevex.Monitor
{
	public class CommandLine : ICommandLine
	{
		/// <summary>
		/// All text sent and received goes through ASCII, so each character is one byte and byte
		/// counts equal string lengths.
		/// </summary>
		protected Encoding enc = Encoding.ASCII;
		protected SerialPort port;
		protected string password;
		protected bool cancel;
		protected readonly string commandPrompt = ">";
		/// <summary>
		/// ReadResponse treats a reply that is exactly this text plus "\r\n" as a login request;
		/// other classes search replies for it.
		/// </summary>
		protected readonly string loginPrompt = "Enter Password";

		public SerialPort Port
		{
			get { return port; }
			set { port = value; }
		}
		public bool Cancel
		{
			get { return cancel; }
			set { cancel = value; }
		}

		public string Password
		{
			get { return password; }
			set { password = value; }
		}
		public string LoginPrompt
		{
			get { return loginPrompt; }
		}

        public CommandLine(SerialPort port)
        {
			Initialize(port, "");
        }
        public CommandLine(SerialPort port, string password)
        {
			Initialize(port, password);
        }
        /// <summary>
        /// Both constructors end here; with the empty password the login methods send just a
        /// carriage return.
        /// </summary>
        protected void Initialize(SerialPort port, string password)
        {
            this.port = port;
			// IP ports must have response timeout increased to 10 secs (so as not to time out too
			// early while a Login is being processed on the Garvevex)
			if (port.GetType() == typeof(SerialPortIP) || port.GetType() == typeof(Modem))
			{
				// IP and modem ports keep their current ReadTotalTimeoutConstant, which Login and
				// LoginByExplicitCommand also use as their wait limit; other ports get fixed
				// values.
				port.SetCommTimeouts(1000, port.DetailedSettings.ReadTotalTimeoutConstant, 1, 10000, 0);
			}
			else
			{
				port.SetCommTimeouts(200, 5000, 1, 3000, 0);
			}

			// Once a caller sets Cancel it stays set, and every later ReadResponse or WaitFor
			// stops after its first read.
			cancel = false;
			this.password = password;
        }

		public void Output(string str)
		{
			// The string is trimmed only for the trace; the bytes written keep their trailing
			// carriage return.
			Trace.WriteLine("Output: " + str.TrimEnd());
			port.Write(enc.GetBytes(str));
		}
		public void OutputNoTrace(string str)
		{
			// Only a marker is traced, so passwords sent through here never reach the trace log.
			Trace.WriteLine("OutputNoTrace");
			port.Write(enc.GetBytes(str));
		}
		public bool CommandNoResponse(string strCmd)
		{
			// Input is flushed first so the echo read below sees only bytes produced by this
			// command.
			port.FlushInput();
			Output(strCmd + '\r');
			return ReadEcho(strCmd);
		}
		public bool ReadEcho(string strCmd)
		{
			bool fOK = true;
			// Commands starting with "!" and the empty command skip the echo check and count as
			// echoed, so nothing is read for them.
			if (!strCmd.StartsWith("!") && strCmd.Length > 0)
			{
				StringBuilder strTmp = new StringBuilder(strCmd.Length + 2);
				byte[] buf = new byte[strCmd.Length + 2];
				// One read of at most the command length plus two bytes is taken, room for the
				// echo and a CR LF. The match ignores case and may sit anywhere in what was read,
				// so "time 1" echoed as "TIME 1\r\n" passes; if the read returns only part of the
				// echo, the check fails.
				int cnt = port.Read(buf);
				if (cnt > 0)
				{
					strTmp.Append(enc.GetString(buf, 0, cnt));
				}
				fOK = strTmp.ToString().ToUpper().Contains(strCmd.ToUpper());
				if (fOK)
					Trace.WriteLine("ReadEcho: " + strTmp.ToString());
				else
					Trace.WriteLine("ReadEcho failed, read: " + strTmp.ToString());
			}
			return fOK;
		}
		public bool Command(string strCmd)
		{
			string strResp = "";
			// The reply is discarded; only whether a prompt, ETX or any text arrived is reported.
			return Command(strCmd, ref strResp);
		}
        public bool Command(string strCmd, ref string strResp)
        {
			bool fOk = false;
			port.FlushInput();
			Output(strCmd + '\r');
			// A missing echo returns false without reading any reply.
			if (ReadEcho(strCmd))
			{
				if (ReadResponse(ref strResp))
				{
					fOk = true;
				}
			}
			return fOk;
        }

		// return true if the command prompt or ETX is read before timeout, or if anything was read.
		// set response to all chars, minus the trailing prompt if found
        public bool ReadResponse(ref string response)
        {
            //read in response
            StringBuilder strTmp = new StringBuilder();
            byte[] buf = new byte[1024];
            bool fOK = false;
			int cnt = 0;
            do
            {
                cnt = port.Read(buf);

                if (cnt > 0)
                {
                    //check for etx
                    if (buf[cnt - 1] == 3)
                    {
                        cnt--;
                        fOK = true;
                    }
                    //convert
                    strTmp.Append(enc.GetString(buf, 0, cnt));
                    // The trailing prompt is cut off, so "OK\r\n>" yields "OK".
                    if (!fOK && strTmp.ToString().EndsWith("\r\n>"))
                    {
                        strTmp.Remove(strTmp.Length - 3, 3);
                        fOK = true;
                    }
                    // The password is sent only when everything gathered so far is exactly the
                    // login prompt line; the buffer is reset so the prompt is not part of the
                    // response, and reading continues for the reply to the login.
                    if (!fOK && strTmp.ToString() == LoginPrompt + "\r\n")
                    {
                        strTmp = new StringBuilder();
                        OutputNoTrace(password + '\r');
                    }
                }
			} while (!cancel && !fOK && cnt > 0);
            response = strTmp.ToString();
			if (!cancel && fOK)
			{
				Trace.WriteLine("Response: " + strTmp.ToString());
			}
			else if (!cancel && !fOK && strTmp.ToString().Length > 0)
			{
				Trace.WriteLine("Response (timeout): " + strTmp.ToString());
			}

			// Return true if we got a response before time out, OR, if we got no response
			// but more than 0 bytes
			return fOK ||  response.Length > 0;
		}
		// return zero-based index of str that was found, otherwise -1
		public int WaitFor(string[] strs)
		{
			StringBuilder strTmp = new StringBuilder();
			byte[] buf = new byte[1024];
			bool fOK = false;
			int cnt = 0;
			int retCode = -1;
			do
			{
				cnt = port.Read(buf);
				if (cnt > 0)
				{
					//check for etx
					if (buf[cnt - 1] == 3)
					{
						cnt--;
						fOK = true;
					}
					//convert
					strTmp.Append(enc.GetString(buf, 0, cnt));
					// Strings are tested in array order against all text gathered so far, so when
					// several match the lowest index wins, and a string split across two reads
					// still matches.
					for (int i = 0; i < strs.Length &&  !fOK; i++)
					{
						if (strTmp.ToString().Contains(strs[i]))
						{
							retCode = i;
							fOK = true;
						}
					}
				}
			} while (!cancel && !fOK && cnt > 0);

			if (!cancel)
			{
				if (fOK)
				{
				    Trace.WriteLine("Response: " + strTmp.ToString());
				}
			}
			// -1 also results from a read returning nothing or from cancellation.
			return retCode;
		}
		public bool Command(string strCmd, String strResp)
		{
			bool fOk = false;
			string[] strs = new string[] { strResp };
			port.FlushInput();
			Output(strCmd + '\r');
			if (ReadEcho(strCmd))
			{
				fOk = WaitFor(strs) == 0;
			}
			return fOk;
		}
		public int Command(string strCmd, string[] strResps)
		{
			int retCode = -1;
			port.FlushInput();
			Output(strCmd + '\r');
			if (ReadEcho(strCmd))
			{
				retCode = WaitFor(strResps);
			}
			return retCode;
		}
		public bool Login()
		{
			// The password is sent without an echo check; the reply is judged only by the absence
			// of a failure message.
			OutputNoTrace(password + '\r');
			//wait for device to respond
			int start = Environment.TickCount;
			// Waits until input is available or ReadTotalTimeoutConstant milliseconds pass; the
			// TickCount difference stays correct across its wrap-around because int subtraction
			// wraps too.
			while ((Environment.TickCount - start) < port.DetailedSettings.ReadTotalTimeoutConstant && !port.KeyPressed())
			{
				Thread.Sleep(10);
			}
			//read in response
			byte[] buf = new byte[1024];
			// A single read is taken, so a reply arriving later is ignored and an empty read
			// counts as success.
			int bread = port.Read(buf);
			//convert
			string strResp = enc.GetString(buf, 0, bread);
			return !strResp.Contains("Failed to Log In");
		}
		public bool LoginByExplicitCommand()
		{
			// Sends the password as an explicit LOGIN command instead of answering a prompt.
			OutputNoTrace("LOGIN = " + password + '\r');
			//wait for device to respond
			int start = Environment.TickCount;
			while ((Environment.TickCount - start) < port.DetailedSettings.ReadTotalTimeoutConstant && !port.KeyPressed())
			{
				Thread.Sleep(10);
			}
			//read in response
			byte[] buf = new byte[1024];
			int bread = port.Read(buf);
			//convert
			string strResp = enc.GetString(buf, 0, bread);
			// A reply containing "Password Enabled" is also treated as a failed login.
			return !strResp.Contains("Failed to Log In") && !strResp.Contains("Password Enabled");
		}
		public bool StartRecording()
		{
			bool retVal = false;
			string strResp = "";
			// The result of this first attempt is ignored; only the reply text is checked below.
			Command("recording = on", ref strResp);
			int start = Environment.TickCount;
			// Retries until the reply confirms recording is on, 10 seconds pass since the first
			// attempt, or Cancel is set; the assignment inside the condition keeps retVal equal to
			// the last check.
			while (!(retVal = strResp.Contains("Recording = On")) && Environment.TickCount - start < 10000 && !cancel)
			{
				// A login prompt in the reply is answered before retrying.
				if (strResp.Contains(LoginPrompt))
					Login();
				// Polls once a second for incoming input before resending, sharing the same
				// 10-second limit.
				while (!port.KeyPressed() && Environment.TickCount - start < 10000 && !cancel)
                {
                    Thread.Sleep(1000);
				}
				if (!cancel)
					Command("recording = on", ref strResp);
			}
			return retVal;
		}

		public bool StopRecording()
		{
			bool retVal = false;
			string strResp = "";
			Command("recording = off", ref strResp);
			int start = Environment.TickCount;
			while (!(retVal = strResp.Contains("Recording = Off")) && Environment.TickCount - start < 10000 && !cancel)
			{
				if (strResp.Contains(LoginPrompt))
					Login();
				while (!port.KeyPressed() && Environment.TickCount - start < 10000 && !cancel)
					Thread.Sleep(100);
				// The command is resent without a cancel check; the outer loop then ends on the
				// cancel flag.
				Command("recording = off", ref strResp);
			}
			return retVal;
		}
		public bool RestartRecording()
		{
			// Both steps always run, so starting is tried even when stopping was not confirmed;
			// the result is true only when both succeeded.
			bool bStop = StopRecording();
			bool bStart = StartRecording();
			return bStop && bStart;
		}
	}
}
