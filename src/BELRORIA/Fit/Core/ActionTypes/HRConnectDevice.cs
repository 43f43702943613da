/*
 * Action that names a device by its string DeviceID and records the sender's Source. The
 * two-argument constructor assigns both, and the empty one assigns neither.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
	[Serializable]
	[PipeAction ("HRConnectDevice")]

	public class HRConnectDevice : ActionBase
	{
		public HRConnectDevice () { }

		public HRConnectDevice (string source, string deviceID)
		{
			this.Source = source;
			this.DeviceID = deviceID;
		}

		public string DeviceID { get; set; }
	}
}
