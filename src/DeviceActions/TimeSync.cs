using System;

namespace Garvevex.DeviceActions
{
	// sets the device's clock to this machine's time plus LocalTimeOffset
	public abstract class TimeSync : DeviceAction
	{
		protected TimeSpan localTimeOffset;

		public TimeSpan LocalTimeOffset
		{
			get { return localTimeOffset; }
			set { localTimeOffset = value; }
		}

		protected override void Perform()
		{
			Sync();
		}
		protected abstract void Sync();
	}
}
