/*
 * Sends a setup file to the device line by line. The first line is sent as a full command and its
 * reply is checked: a login prompt is answered with the password, while "Password Required" is
 * answered with an explicit login and a resend of that line. Remaining lines are sent with echo
 * checks only, 100 ms apart, until end of file, an empty line, or cancellation. Any exception,
 * including file errors, is caught and reported through status.
 */
using System;
using System.IO;
using System.Threading;
using Garvevex.DeviceActions;
using Garvevex.SerialComm;

namespace Garvevex.Monitor
{
    public class SetupSend: Garvevex.DeviceActions.FileSend
    {
        protected CommandLine cl;

        public override int CurrentPacket
        {
            get { return 1; }
        }
        public override int TotalPackets
        {
            get { return 1; }
        }
		protected override void SendFile()
		{
			string strCmd = "";
			string strResp = "";
			try
			{
				if (cl.Command(""))
				{
					using (StreamReader sr = File.OpenText(localFile))
					{
						bool fLoginOk = true;
						bool fCmdOk = true;
						strCmd = sr.ReadLine();
						if (cl.Command(strCmd, ref strResp))
						{
							if (strResp.Contains(cl.LoginPrompt))
							{
								// After answering the prompt the first line is not resent.
								if (!cl.Login())
									fLoginOk = false;
							}
							else if (strResp.Contains("Password Required"))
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
							strCmd = sr.ReadLine();
							while (strCmd != null && strCmd.Length > 0 && !cancel)
							{
								Thread.Sleep(100);
								cl.CommandNoResponse(strCmd);
								strCmd = sr.ReadLine();
							}
						}
						else
						{
							error = true;
							status = fLoginOk ? "No response to send setup command" : "Login failed!";
						}
						sr.Close();
					}
				}
				else
				{
					error = true;
					status = "No response";
				}
			}
			catch (System.Exception e)
			{
				error = true;
				status = "Error: " + e.Message;
			}
		}
        public SetupSend(CommandLine cl)
        {
            this.cl = cl;
        }
    }
}
