/*
 * Serializable pipe action, tagged with its class name, whose only payload is the inherited Source
 * string set by the second constructor.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(HRDeviceListRequested))]
    public class HRDeviceListRequested : ActionBase
    {
        public HRDeviceListRequested() { }

        public HRDeviceListRequested(string source) : this()
        {
            Source = source;
        }
    }
}
