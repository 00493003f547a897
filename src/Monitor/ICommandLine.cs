using System;
using Garvevex.SerialComm;

namespace Garvevex.Monitor
{
	// a command line session with a Garvevex monitor, as the actions use it
	public interface ICommandLine
	{
		SerialPort Port { get; set; }
		string Password { get; set; }
		bool Cancel { get; set; }
		string LoginPrompt { get; }

		void Output(string str);
		bool Command(string strCmd);
		bool Command(string strCmd, ref string strResp);
		bool Command(string strCmd, String strResp);
		int Command(string strCmd, string[] strResps);
		bool CommandNoResponse(string strCmd);
		bool ReadResponse(ref string response);
		bool Login();
		bool LoginByExplicitCommand();
	}
}
