/*
 * Identifier and name pair for showing a BLE device.
 */
namespace BELRORIA.Fit.Core.Models
{
    public class BleDeviceDisplay
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
    }
}
