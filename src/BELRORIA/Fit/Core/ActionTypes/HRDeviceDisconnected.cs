/*
 * Serializable pipe action, tagged with its own class name, that carries a source string and one
 * BleDeviceDisplay record; the empty constructor leaves both unset.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(HRDeviceDisconnected))]
    public class HRDeviceDisconnected : ActionBase
    {
        public HRDeviceDisconnected() { }

        public HRDeviceDisconnected(string source, BleDeviceDisplay device) : this()
        {
            Source = source;
            Device = device;
        }
        public BleDeviceDisplay Device { get; set; }
    }
}
