/*
 * Reads the device's setup as text and saves it to localFile. After an empty command shows the
 * session answers, it sends "!setup" or "!setup nondefault"; if the reply asks for a password it
 * logs in with an explicit LOGIN command and repeats the request. The whole reply is written as
 * the file's contents.
 */
using System;
using System.IO;
using Garvevex.DeviceActions;
using Garvevex.SerialComm;

namespace Garvevex.Monitor
{
	public class SetupGet: Garvevex.DeviceActions.FileGet
    {
		protected CommandLine cl;
		protected bool nonDefault;

		public override int CurrentPacket
        {
            get { return 1; }
        }
        public override int TotalPackets
        {
            get { return 1; }
        }

		public bool NonDefault
		{
			get { return nonDefault; }
			set { nonDefault = value; }
		}

		protected override void GetFile()
		{
			if (cl.Command(""))
			{
				bool fLoginOk = true;
				bool fCmdOk = true;
				string strResp = "";
				// The "!" prefix means ReadEcho reads nothing, so the full setup text stays for
				// ReadResponse.
				string strCmd = NonDefault ? "!setup nondefault" : "!setup";
				if (cl.Command(strCmd, ref strResp))
				{
					if (strResp.Contains("Password Required"))
					{
						if (!cl.LoginByExplicitCommand())
						{
							fLoginOk = false;
						}
						else // try sending original command again
						{
							fCmdOk = cl.Command(strCmd, ref strResp);
						}
					}
				}
				else
				{
					fCmdOk = false;
				}
				if (fLoginOk && fCmdOk)
				{
					status = "Saving " + strResp.Length + " bytes";
					// Cancellation after the reply arrives skips writing, so localFile is not
					// created or changed.
					if (cancel)
						return;
					try
					{
						using (StreamWriter sw = File.CreateText(localFile))
						{
							sw.Write(strResp);
							sw.Close();
						}
					}
					catch (System.Exception e)
					{
						error = true;
						status = "Error: " + e.Message;
					}
				}
				else
				{
					error = true;
					status = fLoginOk ? "No response to read setup command" : "Login failed!";
					return;
				}
			}
			else
			{
				error = true;
				status = "No response";
			}
		}
		public SetupGet(CommandLine cl)
		{
			this.cl = cl;
			nonDefault = false;
		}

		public SetupGet(CommandLine cl, bool NonDefault)
		{
			this.cl = cl;
			nonDefault = NonDefault;
		}
	}
}
