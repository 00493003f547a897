using System;

namespace Garvevex.DeviceActions
{
	// downloads the part of the device's log between StartTime and EndTime to OutputFile
	public abstract class LogDownload : DeviceAction
	{
		protected DateTime startTime, endTime;
		protected string outputFile;
		protected bool separateDateTime;

		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}
		public DateTime EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}
		public string OutputFile
		{
			get { return outputFile; }
			set { outputFile = value; }
		}
		public bool SeparateDateTime
		{
			get { return separateDateTime; }
			set { separateDateTime = value; }
		}

		protected override void Perform()
		{
			Download();
		}
		protected abstract void Download();
	}
}
