/*
 * Heart-rate monitor provider that reports no device: it never connects or scans, returns a new
 * empty sample on each read, and declares its three events without raising any of them.
 */
using System;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class PsuedoBTLEHrmProvider : IBtLeHrmProvider
    {
        public event EventHandler<HrmResult> HeartRateAvailable;
        public event EventHandler<IBtLeDevice> DeviceDisconnected;
        public event EventHandler<IBtLeDevice> DeviceDiscovered;
        /// <summary>
        /// A fresh HrmResult is built on every read, so two reads never return the same instance.
        /// </summary>
        public HrmResult LastSample => new HrmResult();

        public bool IsConnected => false;

        public string ConnectedDeviceId => "";
        public bool IsScanning => false;

        public Task<bool> ConnectDeviceAsync(IBtLeDevice device)
        {
            return Task.FromResult(false);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        public Task<bool> StartDeviceScan()
        {
            return Task.FromResult(false);
        }

        public Task StopDeviceScan()
        {
            return Task.CompletedTask;
        }
    }
}
