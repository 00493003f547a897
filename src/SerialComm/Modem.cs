using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Garvevex.SerialComm
{
	// a serial port to a dial-up modem: Open dials the number and returns once the modem connects
	public class Modem : SerialPort
	{
		protected const int dialTimeout = 60000;
		protected string phoneNumber;

		public Modem(string portName, int baudRate, string phoneNumber)
			: base(portName, baudRate)
		{
			this.phoneNumber = phoneNumber;
		}
		public override void Open()
		{
			base.Open();
			Write(Encoding.ASCII.GetBytes("ATDT" + phoneNumber + "\r"));
			string resp = "";
			byte[] buf = new byte[256];
			int start = Environment.TickCount;
			while (!resp.Contains("CONNECT"))
			{
				bool fFailed = resp.Contains("BUSY") || resp.Contains("NO CARRIER");
				if (fFailed || Environment.TickCount - start > dialTimeout)
				{
					Close();
					throw new IOException("Dialling " + phoneNumber + " failed: " + (fFailed ? resp.Trim() : "timed out"));
				}
				resp += Encoding.ASCII.GetString(buf, 0, Read(buf));
			}
			Trace.WriteLine("Modem: " + resp.Trim());
		}
	}
}
