using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Garvevex.SerialComm
{
	// a serial COM port. One reader thread moves the bytes received on the open stream into a queue,
	// which Read, KeyPressed and FlushInput serve; the subclasses differ only in how they open the stream
	public class SerialPort
	{
		protected string portName;
		protected int baudRate;
		protected CommTimeouts detailedSettings = new CommTimeouts();
		protected System.IO.Ports.SerialPort serialPort;
		protected Stream stream;
		protected Queue<byte> input = new Queue<byte>();

		public CommTimeouts DetailedSettings
		{
			get { return detailedSettings; }
			set { detailedSettings = value; }
		}

		public SerialPort(string portName, int baudRate)
		{
			this.portName = portName;
			this.baudRate = baudRate;
			SetCommTimeouts(200, 5000, 1, 3000, 0);
		}
		public virtual void Open()
		{
			serialPort = new System.IO.Ports.SerialPort(portName, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
			serialPort.Handshake = System.IO.Ports.Handshake.None;
			serialPort.Open();
			StartReading(serialPort.BaseStream);
		}
		protected void StartReading(Stream stream)
		{
			this.stream = stream;
			Thread reader = new Thread(ReadStream);
			reader.IsBackground = true;
			reader.Start();
		}
		protected void ReadStream()
		{
			byte[] buf = new byte[4096];
			try
			{
				int cnt;
				while ((cnt = stream.Read(buf, 0, buf.Length)) > 0)
				{
					lock (input)
					{
						for (int i = 0; i < cnt; i++)
							input.Enqueue(buf[i]);
						System.Threading.Monitor.PulseAll(input);
					}
				}
			}
			catch (Exception e)
			{
				// the port was closed
				Trace.WriteLine("Reading " + portName + " ended: " + e.Message);
			}
		}
		public void Close()
		{
			if (stream != null)
				stream.Close();
			if (serialPort != null)
				serialPort.Close();
		}

		public void SetCommTimeouts(int readIntervalTimeout, int writeTotalTimeoutConstant, int readTotalTimeoutMultiplier, int readTotalTimeoutConstant, int writeTotalTimeoutMultiplier)
		{
			detailedSettings.ReadIntervalTimeout = readIntervalTimeout;
			detailedSettings.WriteTotalTimeoutConstant = writeTotalTimeoutConstant;
			detailedSettings.ReadTotalTimeoutMultiplier = readTotalTimeoutMultiplier;
			detailedSettings.ReadTotalTimeoutConstant = readTotalTimeoutConstant;
			detailedSettings.WriteTotalTimeoutMultiplier = writeTotalTimeoutMultiplier;
		}

		// waits up to ReadTotalTimeoutConstant for a first byte, then takes bytes until buf is full
		// or none comes for ReadIntervalTimeout; returns the count, 0 on a timeout
		public int Read(byte[] buf)
		{
			int cnt = 0;
			lock (input)
			{
				while (cnt < buf.Length && (input.Count > 0 || System.Threading.Monitor.Wait(input,
					cnt == 0 ? detailedSettings.ReadTotalTimeoutConstant : detailedSettings.ReadIntervalTimeout)))
				{
					while (cnt < buf.Length && input.Count > 0)
						buf[cnt++] = input.Dequeue();
				}
			}
			return cnt;
		}
		// one byte within ReadTotalTimeoutConstant, false on a timeout
		public bool Read(ref byte b)
		{
			byte[] buf = new byte[1];
			bool fOK = Read(buf) == 1;
			b = buf[0];
			return fOK;
		}
		public void Write(byte[] buf)
		{
			stream.Write(buf, 0, buf.Length);
			stream.Flush();
		}
		// drops the bytes received and not read
		public void FlushInput()
		{
			lock (input)
				input.Clear();
		}
		// true while received bytes wait to be read
		public bool KeyPressed()
		{
			lock (input)
				return input.Count > 0;
		}
	}
}
