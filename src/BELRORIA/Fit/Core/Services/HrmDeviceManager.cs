/*
 * Tracks recently seen BLE devices, one entry per Identifier, each stamped with the time it was
 * added, and drops entries older than 30 seconds. AddDevice and the Devices getter both call
 * PurgeOld, which also schedules itself again through SetTimeout while entries remain. The list is
 * kept sorted oldest first, and DeviceListChanged fires when its contents change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
  public class HrmDeviceManager
  {
    private class HrmDeviceWrapper
    {
      public IBtLeDevice Device { get; set; }
      public DateTime DiscoveredTime { get; set; } = DateTime.Now;
    }
    public event EventHandler DeviceListChanged;

    public List<IBtLeDevice> Devices
    {
      get
      {
        lock (_mutex)
        {
          PurgeOld();
          return _knownDevices.Select(x => x.Device).ToList();
        }

      }
    }

    /// <summary>
    /// Guards _knownDevices; C# lock is reentrant on the same thread, so PurgeOld can take it again
    /// when called from AddDevice or Devices.
    /// </summary>
    private object _mutex = new object();
    private const int MAX_DEVICE_AGE_SECONDS = 30;
    private List<HrmDeviceWrapper> _knownDevices = new List<HrmDeviceWrapper>();
    private SetTimeout _deviceTimeout = new SetTimeout();

    public void AddDevice(IBtLeDevice device)
    {

      lock (_mutex)
      {
        // Replacing any entry with the same Identifier refreshes its discovery time, so a device
        // that is still advertising is not expired.
        _knownDevices.RemoveAll(x => x.Device.Identifier == device.Identifier);
        _knownDevices.Add(new HrmDeviceWrapper() { Device = device });

        // When PurgeOld removed anything, it has already sorted the list and raised
        // DeviceListChanged, so this branch avoids raising it twice.
        if (!PurgeOld())
        {
          _knownDevices.Sort((a, b) => a.DiscoveredTime.CompareTo(b.DiscoveredTime));
          DeviceListChanged?.Invoke(this, new EventArgs());
        }
      }
    }
    private bool PurgeOld()
    {
      lock (_mutex)
      {
        bool didRemove = false;
        if (_knownDevices.Count > 0)
        {
          List<HrmDeviceWrapper> removeNodes = new List<HrmDeviceWrapper>();
          foreach (var device in _knownDevices)
          {
            if ((DateTime.Now - device.DiscoveredTime).TotalSeconds > MAX_DEVICE_AGE_SECONDS)
            {
              removeNodes.Add(device);
            }
          }
          didRemove = removeNodes.Any();
          // Entries are removed after the loop because changing a List during foreach throws.
          removeNodes.ForEach(x => _knownDevices.Remove(x));
          if (_knownDevices.Count > 0)
          {

            int purgeMS = (int)Math.Round(_knownDevices.Min(x => (x.DiscoveredTime - DateTime.Now).TotalMilliseconds), MidpointRounding.AwayFromZero);
            if (purgeMS > 0)
            {
              _deviceTimeout.Set(() => PurgeOld(), purgeMS);
            }
            else
            {
              _deviceTimeout.Set(() => PurgeOld(), 10000);
            }
          }

          if (didRemove)
          {
            _knownDevices.Sort((a, b) => a.DiscoveredTime.CompareTo(b.DiscoveredTime));
            DeviceListChanged?.Invoke(this, new EventArgs());
          }
        }
        return didRemove;
      }
    }
  }
}
