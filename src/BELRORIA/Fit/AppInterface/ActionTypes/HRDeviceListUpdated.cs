/*
 * Pipe action type tagged HRDeviceListUpdated, carrying a Source string and a list of
 * BleDeviceDisplay entries.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("HRDeviceListUpdated")]
public class HRDeviceListUpdated : IActionBase
{
    public HRDeviceListUpdated() {}
    
    public HRDeviceListUpdated(string source, List<BleDeviceDisplay> deviceList)
    {
        Source = source;
        // The list reference is stored as passed, not copied, so later changes the caller makes to
        // that list show through DeviceList.
        DeviceList = deviceList;
    }

    public string Source { get; set; }
    
    public List<BleDeviceDisplay> DeviceList { get; set; }
}
