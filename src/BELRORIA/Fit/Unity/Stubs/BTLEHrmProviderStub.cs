/*
 * Implements the heart-rate-monitor provider with fixed, inert answers: no connection, no scan, an
 * empty device id and sample, and every connect or scan request finishes at once with false. Its
 * three events are declared but never raised.
 */
namespace BELRORIA.Fit.Unity.Stubs
{
    using System;
    using System.Threading.Tasks;

    using BELRORIA.Fit.Core.Models;
    using BELRORIA.Fit.Core.Interfaces;
    using BELRORIA.Fit.Core.Models;

    public class BTLEHrmProviderStub : IBtLeHrmProvider
    {
        /// <summary>
        /// A new empty result is built on every read, so no two callers share an instance.
        /// </summary>
        public HrmResult LastSample => new();

        public bool IsConnected => false;

        public string ConnectedDeviceId => "";

        public bool IsScanning => false;

        public event EventHandler<HrmResult>? HeartRateAvailable;
        public event EventHandler<IBtLeDevice>? DeviceDisconnected;
        public event EventHandler<IBtLeDevice>? DeviceDiscovered;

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
