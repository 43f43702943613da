/*
 * Serializable pipe action, tagged with its class name, that carries a source string and a list of
 * BleDeviceDisplay records; the list reference is stored as passed, not copied.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(HRDeviceListUpdated))]
    public class HRDeviceListUpdated : ActionBase
    {
        public HRDeviceListUpdated() { }

        public HRDeviceListUpdated(string source, List<BleDeviceDisplay> deviceList) : this()
        {
            Source = source;
            DeviceList = deviceList;
        }

        public List<BleDeviceDisplay> DeviceList { get; set; }
    }
}
