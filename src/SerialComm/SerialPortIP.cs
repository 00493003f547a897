using System.Net.Sockets;

namespace Garvevex.SerialComm
{
	// the device's command line over TCP/IP, used as a serial port
	public class SerialPortIP : SerialPort
	{
		protected string host;
		protected int port;

		public SerialPortIP(string host, int port)
			: base(host + ":" + port, 0)
		{
			this.host = host;
			this.port = port;
		}
		public override void Open()
		{
			StartReading(new TcpClient(host, port).GetStream());
		}
	}
}
