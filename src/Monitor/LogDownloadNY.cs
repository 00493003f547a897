/*
 * Downloads logged data as a raw byte stream instead of YModem. After checking that a command
 * session answers, and logging in with an explicit LOGIN command when a password is set, it sends
 * a "!LOG ... NY" command and expects a 0x03 byte to open the transfer. Data is then read in
 * chunks into a temporary file until a chunk ends in 0x03, each read counted as a packet. The
 * result gets the same trimming and comma handling as the YModem download and is appended to
 * OutputFile.
 */
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using Garvevex.DeviceActions;
using Garvevex.SerialComm;

namespace Garvevex.Monitor
{
	public class LogDownloadNY : LogDownload
	{
		/// <summary>
		/// Counts reads rather than fixed-size blocks, since each read can return a different
		/// number of bytes.
		/// </summary>
		protected int packet;

		public override int CurrentPacket
		{
			get { return packet; }
		}
		public override void Cancel()
		{
			// ymod is never set in this class, so only the cancel flags take effect.
			base.Cancel();
			if (cl != null)
				cl.Cancel = true;
		}

		protected override void Download()
        {
			string strError = "";
			// The empty command is retried once if the first gets no reply, unless cancelled in
			// between.
			if (!cl.Command("") && !cancel && !cl.Command(""))
				strError = "Failed establishing command line session";
			// Login is tried only after the session answered and only when a password is set.
			if (strError.Length == 0 && !cancel && cl.Password.Length > 0)
				if (!cl.LoginByExplicitCommand())
					strError = "Failed logging in";

			CultureInfo ci = new CultureInfo("en-US", false);
			DateTimeFormatInfo dtf = ci.DateTimeFormat;
			if (strError.Length == 0 && !cancel)
			{
				// The command is written with Output alone, so no echo is read and the next byte
				// taken from the port must be the 0x03 start byte.
				StringBuilder strCmd = new StringBuilder("!LOG");
				if (!IncludeHeader)
					strCmd.Append(" NH");
				if (Content == EDownloadContents.Data)
					strCmd.Append(" NE");
				else if (Content == EDownloadContents.M1)
					strCmd.Append(" M1");
				else if (Content == EDownloadContents.M2)
					strCmd.Append(" M2");
				else if (Content == EDownloadContents.M3)
					strCmd.Append(" M3");
				else if (Content == EDownloadContents.M4)
					strCmd.Append(" M4");
				else if (Content == EDownloadContents.M5)
					strCmd.Append(" M5");
				else if (Content == EDownloadContents.M6)
					strCmd.Append(" M6");
				else if (Content == EDownloadContents.M7)
					strCmd.Append(" M7");
				else if (Content == EDownloadContents.M8)
					strCmd.Append(" M8");
				else if (Content == EDownloadContents.M9)
					strCmd.Append(" M9");
				else if (Content == EDownloadContents.M10)
					strCmd.Append(" M10");
				else if (Content == EDownloadContents.M11)
					strCmd.Append(" M11");
				else if (Content == EDownloadContents.M12)
					strCmd.Append(" M12");
				else if (Content == EDownloadContents.M13)
					strCmd.Append(" M13");
				else if (Content == EDownloadContents.M14)
					strCmd.Append(" M14");
				else if (Content == EDownloadContents.M15)
					strCmd.Append(" M15");
				else if (Content == EDownloadContents.M16)
					strCmd.Append(" M16");
				else if (Content == EDownloadContents.M17)
					strCmd.Append(" M17");
				else if (Content == EDownloadContents.M18)
					strCmd.Append(" M18");
				else if (Content == EDownloadContents.M19)
					strCmd.Append(" M19");
				else if (Content == EDownloadContents.M20)
					strCmd.Append(" M20");
				else if (Content == EDownloadContents.M21)
					strCmd.Append(" M21");
				else if (Content == EDownloadContents.M22)
					strCmd.Append(" M22");
				else if (Content == EDownloadContents.M23)
					strCmd.Append(" M23");
				else if (Content == EDownloadContents.M24)
					strCmd.Append(" M24");
				else if (Content == EDownloadContents.M25)
					strCmd.Append(" M25");
				else if (Content == EDownloadContents.M26)
					strCmd.Append(" M26");
				else if (Content == EDownloadContents.M27)
					strCmd.Append(" M27");
				else if (Content == EDownloadContents.M28)
					strCmd.Append(" M28");
				else if (Content == EDownloadContents.M29)
					strCmd.Append(" M29");
				else if (Content == EDownloadContents.M30)
					strCmd.Append(" M30");
				else if (Content == EDownloadContents.M31)
					strCmd.Append(" M31");
				else if (Content == EDownloadContents.M32)
					strCmd.Append(" M32");
				strCmd.Append(StartTime.ToString(" yyyy/MM/dd HH:mm:ss", dtf));
				strCmd.Append(EndTime.ToString(" yyyy/MM/dd HH:mm:ss", dtf));
				// NY always comes last, after the time range.
				strCmd.Append(" NY");
				cl.Output(strCmd.ToString() + '\r');
				byte b = 0;
				// A failed single-byte read is reported as no response.
				if (cl.Port.Read(ref b))
				{
					if (b == 3)
					{
						// packet count
						packet = 0;

						string tmpfile = Path.GetTempFileName();
						FileStream fs = new FileStream(tmpfile, FileMode.Create, FileAccess.Write);
						byte[] buf = new byte[1024];
						int bytesRead = 0;
						bool fETX = false;
						// Ends on cancellation, on a read returning nothing, or on a chunk whose
						// last byte is 0x03; that byte is left out of the file.
						while (!cancel && !fETX)
						{
							bytesRead = cl.Port.Read(buf);
							if (bytesRead <= 0)
								break;

							// packet count
							packet++;

							// 0x03 counts only as the last byte of a read; one elsewhere in a
							// chunk is kept as data.
							if (buf[bytesRead - 1] == 3)
							{
								fs.Write(buf, 0, bytesRead - 1);
								fETX = true;
							}
							else
							{
								fs.Write(buf, 0, bytesRead);
							}
						}
						fs.Close();
						// A missing end byte is recorded, but the data received is still copied
						// and the error is raised after the copy.
						if (!fETX)
							strError = "Expected 0x03 termination, but not found. Attempting to continue. ";
						if (!cancel)
						{
							status = "Copying file...";
							fs = new FileStream(tmpfile, FileMode.Open);
							buf = new byte[(int)fs.Length];
							bytesRead = fs.Read(buf, 0, (int)fs.Length);
							fs.Close();
							//remove traling nulls
							for (bytesRead = buf.Length; bytesRead > 1; bytesRead--)
							{
								if (buf[bytesRead - 2] == '\r' && buf[bytesRead - 1] == '\n')
									break;
							}
							// Replaces the first comma of each line with a space, as in the YModem
							// download.
							if (!SeparateDateTime)
							{
								bool fComma = true;
								for (int i = 1; i < buf.Length; i++)
								{
									if (fComma)
									{
										if (buf[i] == ',')
										{
											buf[i] = (byte)' ';
											fComma = false;
										}
									}
									else if (buf[i - 1] == '\r' && buf[i] == '\n')
									{
										fComma = true;
									}
								}
							}
							fs = new FileStream(OutputFile, FileMode.Append, FileAccess.Write);
							fs.Write(buf, 0, bytesRead);
							fs.Close();
						}
						try
						{
							File.Delete(tmpfile);
						}
						catch
						{
							Trace.WriteLine("Failed deleting temp file: " + tmpfile);
						}
					}
					else
					{
						strError = "Expected 0x03 to start xfer but found 0x" + b.ToString("x2");
					}
				}
				else
					strError = "No response to download command. ";
            }
			// Errors are reported only when not cancelled, so a cancelled download leaves error
			// unset here.
			if (!cancel && strError != "")
			{
				status = "Error: " + strError;
				Trace.WriteLine(status);
                error = true;
			}
			// On cancellation five 0x1b bytes are written to the port, whatever stage was reached.
			if (cancel)
				cl.Port.Write(new byte[] { 0x1b, 0x1b, 0x1b, 0x1b, 0x1b });
		}
        public LogDownloadNY(CommandLine cl)
            : base(cl)
        {
			packet = 0;
		}
    }
}
