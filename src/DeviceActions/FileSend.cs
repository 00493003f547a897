namespace Garvevex.DeviceActions
{
	// sends LocalFile to the device
	public abstract class FileSend : DeviceAction
	{
		protected string localFile;

		public string LocalFile
		{
			get { return localFile; }
			set { localFile = value; }
		}

		protected override void Perform()
		{
			SendFile();
		}
		protected abstract void SendFile();
	}
}
