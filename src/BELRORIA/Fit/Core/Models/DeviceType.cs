/*
 * The three tracked devices, used as keys for per-device samples.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum DeviceType
    {
        HMD,
        LeftController,
        RightController
    }
}
