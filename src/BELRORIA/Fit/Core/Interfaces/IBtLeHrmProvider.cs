/*
 * Declares a device source that scans for IBtLeDevice instances and connects to them. It raises
 * HeartRateAvailable, discovery and disconnect events and keeps the last HrmResult available.
 */
using System;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IBtLeHrmProvider
    {
        event EventHandler<HrmResult> HeartRateAvailable;
        event EventHandler<IBtLeDevice> DeviceDisconnected;
        event EventHandler<IBtLeDevice> DeviceDiscovered;
        HrmResult LastSample { get; }
        bool IsConnected { get; }
        string ConnectedDeviceId { get; }
        bool IsScanning { get; }
        Task<bool> ConnectDeviceAsync(IBtLeDevice device);
        Task DisconnectAsync();
        Task<bool> StartDeviceScan();
        Task StopDeviceScan();
    }
}
