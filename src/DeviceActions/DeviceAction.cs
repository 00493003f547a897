namespace Garvevex.DeviceActions
{
	// the common base of the actions run on a device
	public abstract class DeviceAction
	{
		protected bool cancel, error;
		protected string status;

		public string Status
		{
			get { return status; }
		}
		public bool Error
		{
			get { return error; }
		}
		public virtual int CurrentPacket
		{
			get { return 0; }
		}
		public virtual int TotalPackets
		{
			get { return 0; }
		}

		public virtual void Cancel()
		{
			cancel = true;
		}
		// performs the action on the calling thread and returns true when it succeeded;
		// a caller that shows progress or offers Cancel runs it on a thread of its own
		public bool Run()
		{
			cancel = false;
			error = false;
			status = "";
			Perform();
			return !error;
		}
		protected abstract void Perform();
	}
}
