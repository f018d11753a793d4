// Stand-in for the Windows CE power-notification wrapper that BSCRManager
// uses to learn of cradling, charging and suspend. This machine has no such
// OS facility, so no notification ever arrives and the power information
// reads as off the cradle, not charging and running.
using System;

namespace Symbol.BSCR.Internal
{
	internal class PowerManagement
	{
		// Windows CE's AC_LINE_ONLINE
		public enum ACLineStatus : byte
		{
			OnLine = 0x01
		}

		// Windows CE's BATTERY_FLAG_CHARGING
		public enum BatteryFlags : byte
		{
			Charging = 0x08
		}

		// Windows CE's POWER_STATE_SUSPEND
		public enum SystemPowerStates : uint
		{
			Suspend = 0x00200000
		}

		public class PowerInfo
		{
			public SystemPowerStates Flags;
			public ACLineStatus ACLineStatus;
			public BatteryFlags BatteryFlag;
		}

		public event EventHandler PowerNotify;

		// nothing here raises PowerNotify, so there is nothing to switch on or off
		public void EnableNotifications()
		{
		}

		public void DisableNotifications()
		{
		}

		public PowerInfo GetNextPowerInfo()
		{
			return new PowerInfo();
		}
	}
}
