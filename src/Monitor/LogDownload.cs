/*
 * Downloads a logged-data range from the device. A LOG command is built from the header, content
 * and time-range options and sent over the shared CommandLine; a login prompt in the reply is
 * answered, then the data arrives by YModem into a temporary file. The received bytes are cut
 * after the last CR LF, optionally have the first comma of each line turned into a space, and are
 * appended to OutputFile before the temporary file is deleted. Cancel aborts a running YModem
 * transfer and sets the CommandLine's Cancel flag, which also stops its reply loops.
 */
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using Garvevex.DeviceActions;
using Garvevex.SerialComm;

namespace Garvevex.Monitor
{
    /// <summary>
    /// Members are ordered so that M17 and every later value compare greater than all earlier ones;
    /// Download relies on this order when it builds the content flag.
    /// </summary>
    public enum EDownloadContents
    {
        Data = 0,
        Events,
        Both,
        M1,
        M2,
        M3,
        M4,
        M5,
        M6,
        M7,
        M8,
        M9,
        M10,
        M11,
        M12,
        M13,
        M14,
        M15,
        M16,
        M17,
        M18,
        M19,
        M20,
        M21,
        M22,
        M23,
        M24,
        M25,
        M26,
        M27,
        M28,
        M29,
        M30,
        M31,
        M32,
    }
    public enum EProtocols
    {
        CommandLine = 0,
        Modbus
    }
    public class LogDownload : Garvevex.DeviceActions.LogDownload
    {
        /// <summary>
        /// Set only for the transfer and cleared afterwards, so CurrentPacket then reports 0 and
        /// Cancel skips the abort.
        /// </summary>
        protected YModem ymod;
        protected CommandLine cl;
        protected bool includeHeader;
        protected EDownloadContents content;

        public override int CurrentPacket
        {
            get 
            {
                return ymod != null ? ymod.nPacketCount : 0;
            }
        }
        public override void Cancel()
        {
            base.Cancel();
            if (ymod != null)
                ymod.Abort();
            if (cl != null)
                cl.Cancel = true;
        }

        public bool IncludeHeader
        {
            get { return includeHeader; }
            set { includeHeader = value; }
        }
        public EDownloadContents Content
        {
            get { return content; }
            set { content = value; }
        }
		protected override void Download()
        {
            // Example: no header with content M3 gives "LOG NH M3 <start> <end>"; Events and Both
            // add no content flag, and M17 onward are appended by enum name, which is the flag
            // text itself.
            StringBuilder strCmd = new StringBuilder("LOG");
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
            else if (Content >= EDownloadContents.M17)
                strCmd.Append(" " + Content);
            // The en-US format info fixes the "/" and ":" in the custom format as literal slash
            // and colon, whatever the machine's culture.
            CultureInfo ci = new CultureInfo("en-US", false);
            DateTimeFormatInfo dtf = ci.DateTimeFormat;
            strCmd.Append(StartTime.ToString(" yyyy/MM/dd HH:mm:ss", dtf));
            strCmd.Append(EndTime.ToString(" yyyy/MM/dd HH:mm:ss", dtf));

            // An empty command is sent first and its reply read and discarded, so that prompt does
            // not mix with the LOG reply.
            cl.Command("");
            // Index 1 must stay the login prompt because the check below treats a result of 1 as a
            // login request; indexes 0 and 2 both lead straight to the transfer.
            string[] strPass = new string[] {"file size is overestimated)",
                cl.LoginPrompt,
                "Downloading"
            };
            int resp = cl.Command(strCmd.ToString(), strPass);
            // -1 means no echo, an ETX, a read returning nothing before any match, or
            // cancellation.
            if (resp > -1)
            {
                bool noError = true;
                if (resp == 1)
                {		// login prompt?
                    // Login sends the password and reads one reply; the YModem transfer then
                    // starts directly.
                    if (!cl.Login())
                    {
                        error = true;
                        status = "Login failed!";
                        noError = false;
                    }
                }

                if (noError)
                {
                    string tmpfile = Path.GetTempFileName();
                    // YModem reads from the same port the command line used.
                    ymod = new YModem(cl.Port);
                    if (!cancel)
                    {
                        // A failed transfer does not stop the copy below: whatever reached the
                        // temporary file is still appended, marked as partial, and a failure
                        // caused by cancelling is not flagged as an error.
                        if (!ymod.ReceiveFile(tmpfile))
                        {
                            status = "ymodem error: " + ymod.GetYModemError(ymod.GetYModemErrorCode());
                            Trace.WriteLine(status);
                            if (!cancel)
                                error = true;
                        }
                    }
                    // Path.GetTempFileName creates the file, so it exists even when nothing was
                    // received; an empty file writes nothing.
                    if (!cancel && File.Exists(tmpfile))
                    {
                        if (!error)
                            status = "Copying file...";
                        else
                            status = "Partial success, " + status;
                        Trace.WriteLine(status);
                        FileStream fs = new FileStream(tmpfile, FileMode.Open);
                        BinaryReader br = new BinaryReader(fs);
                        byte[] buf = br.ReadBytes((int)fs.Length);
                        br.Close();
                        fs.Close();
                        if (buf.Length > 0)
                        {
                            int i;
                            //remove traling nulls
                            for (i = buf.Length; i > 1; i--)
                            {
                                if (buf[i - 2] == '\r' && buf[i - 1] == '\n')
                                    break;
                            }
                            if (!SeparateDateTime)
                            {
                                // Replaces only the first comma on each line with a space, so
                                // "a,b,c\r\n" becomes "a b,c\r\n"; the flag is set again after
                                // each LF, and the scan starts at index 1, so a comma in the very
                                // first byte is left alone.
                                bool fComma = true;
                                for (int j = 1; j < buf.Length; j++)
                                {
                                    if (fComma)
                                    {
                                        if (buf[j] == ',')
                                        {
                                            buf[j] = (byte)' ';
                                            fComma = false;
                                        }
                                    }
                                    else if (buf[j - 1] == '\r' && buf[j] == '\n')
                                    {
                                        fComma = true;
                                    }
                                }
                            }
                            // Appends, so repeated downloads into the same OutputFile accumulate;
                            // FileShare.Delete lets others delete the file while it is open.
                            fs = new FileStream(OutputFile, FileMode.Append, FileAccess.Write, FileShare.Delete);
                            BinaryWriter bw = new BinaryWriter(fs);
                            bw.Write(buf, 0, i);
                            bw.Close();
                        }
                        try
                        {
                            // A failed delete is only traced and does not mark the download as
                            // failed.
                            File.Delete(tmpfile);
                        }
                        catch
                        {
                            Trace.WriteLine("Failed deleting temp file: " + tmpfile);
                        }
                    }
                    ymod = null;
                }
            }
            else
            {
                error = true;
                status = "Unexpected or no response to download command";
            }
        }
        public LogDownload(CommandLine cl)
        {
            this.cl = cl;
        }
    }
}
