/*
 * Action carrying a BleDeviceDisplay as Device along with the sender's Source. The two-argument
 * constructor sets both, and the empty constructor leaves them null.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
	[Serializable]
	[PipeAction ("HRDeviceConnected")]

	public class HRDeviceConnected : ActionBase
	{
		public HRDeviceConnected () { }

		public HRDeviceConnected (string source, BleDeviceDisplay device)
		{
			this.Source = source;
			this.Device = device;
		}

		public BleDeviceDisplay Device { get; set; }
	}
}
