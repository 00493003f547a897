namespace Garvevex.DeviceActions
{
	// reads a file from the device into LocalFile
	public abstract class FileGet : DeviceAction
	{
		protected string localFile;

		public string LocalFile
		{
			get { return localFile; }
			set { localFile = value; }
		}

		protected override void Perform()
		{
			GetFile();
		}
		protected abstract void GetFile();
	}
}
