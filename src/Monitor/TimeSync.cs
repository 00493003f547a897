/*
 * Sets the device clock to local time plus LocalTimeOffset with a "time yyyy/MM/dd HH:mm:ss"
 * command, then checks the outcome in a way that depends on whether the session has a password.
 */
using System;
using Garvevex.DeviceActions;
using Garvevex.SerialComm;
using System.Globalization;
using System.Threading;
using System.Text;

namespace Garvevex.Monitor
{
	public class TimeSync: Garvevex.DeviceActions.TimeSync
	{
		protected CommandLine cl;

		protected override void Sync()
		{
			//sync to the minute
			while (DateTime.Now.Second >= 56)
			{
				Thread.Sleep(100);
			}
			if (cancel)
				return;

			DateTime dtTime = DateTime.Now + LocalTimeOffset;

			cl.Command("");
			CultureInfo ci = new CultureInfo("en-US", false);
			DateTimeFormatInfo dtf = ci.DateTimeFormat;
			string strCmd = "time " + dtTime.ToString("yyyy/MM/dd HH:mm:ss", dtf);
			// Without a password, a login prompt arriving within a second of the echo means the
			// device refused the command.
			if (cl.Password.Length == 0)
			{
				if (cl.CommandNoResponse(strCmd))
				{
					Thread.Sleep(1000);
					//check for buffer input
					if (cl.Port.KeyPressed())
					{
						byte[] buf = new byte[1024];
						int cnt = cl.Port.Read(buf);
						string strResp = Encoding.ASCII.GetString(buf, 0, cnt);
						if (strResp.Contains(cl.LoginPrompt))
						{
							error = true;
							status = "Password required";
							return;
						}
					}
				}
				else
				{
					error = true;
					status = "No response to command";
					return;
				}
			}
			else
			{
				//old logic as equipment does not always respond to time command if logged in
				string strResp = "";
				if (cl.CommandNoResponse(strCmd))
				{
					// ReadResponse answers a login prompt with the password itself; its result is
					// not checked.
					cl.ReadResponse(ref strResp);
				}
				else
				{
					error = true;
					status = "No response to command";
					return;
				}
			}
		}
		public TimeSync(CommandLine cl)
		{
			this.cl = cl;
		}

	}
}
