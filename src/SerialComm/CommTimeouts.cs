namespace Garvevex.SerialComm
{
	// a port's timeouts in milliseconds, named as in the Windows COMMTIMEOUTS; Read uses the two read ones
	public class CommTimeouts
	{
		protected int readIntervalTimeout, readTotalTimeoutMultiplier, readTotalTimeoutConstant;
		protected int writeTotalTimeoutMultiplier, writeTotalTimeoutConstant;

		public int ReadIntervalTimeout
		{
			get { return readIntervalTimeout; }
			set { readIntervalTimeout = value; }
		}
		public int ReadTotalTimeoutMultiplier
		{
			get { return readTotalTimeoutMultiplier; }
			set { readTotalTimeoutMultiplier = value; }
		}
		public int ReadTotalTimeoutConstant
		{
			get { return readTotalTimeoutConstant; }
			set { readTotalTimeoutConstant = value; }
		}
		public int WriteTotalTimeoutMultiplier
		{
			get { return writeTotalTimeoutMultiplier; }
			set { writeTotalTimeoutMultiplier = value; }
		}
		public int WriteTotalTimeoutConstant
		{
			get { return writeTotalTimeoutConstant; }
			set { writeTotalTimeoutConstant = value; }
		}
	}
}
