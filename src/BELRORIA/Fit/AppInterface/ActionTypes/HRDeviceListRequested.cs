/*
 * Pipe action type tagged HRDeviceListRequested by its [PipeAction] attribute; its only data is
 * the Source string.
 */
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("HRDeviceListRequested")]
public class HRDeviceListRequested : IActionBase
{
    public HRDeviceListRequested() {}
    
    public HRDeviceListRequested(string source)
    {
        Source = source;
    }

    public string Source { get; set; }
}
