/*
 * Combines heart-rate readings from a Bluetooth LE provider and an NSD message receiver into one
 * HeartRateAvailable event, raised with this object as sender. Both handlers are wired up in the
 * constructor and store the reading in LastHeartRateSample before raising the event, so it holds
 * whichever source reported most recently.
 */
using Microsoft.Extensions.Logging;
using System;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
  public class ExternalDeviceProvider : IExternalDeviceProvider
  {
    private ILogger _logger;
    private IBtLeHrmProvider _ble;
    private INSDReceiver _nsd;

    public event EventHandler<HrmResult> HeartRateAvailable;
    public HrmResult LastHeartRateSample { get; private set; }

    public ExternalDeviceProvider(ILogger<ExternalDeviceProvider> logger, IBtLeHrmProvider ble, INSDReceiver nds)
    {
      _logger = logger;
      _ble = ble;
      _nsd = nds;
      _nsd.MessageReceived += _nsd_MessageReceived;
      _ble.HeartRateAvailable += _ble_HeartRateAvailable;
    }

    private void _ble_HeartRateAvailable(object sender, HrmResult e)
    {
      LastHeartRateSample = e;
      HeartRateAvailable?.Invoke(this, LastHeartRateSample);
    }

    private void _nsd_MessageReceived(object sender, NSDMessage e)
    {
      // NSD messages supply only a heart rate, so just that value is copied into a new HrmResult.
      LastHeartRateSample = new HrmResult() { HeartRate = e.HeartRate };
      HeartRateAvailable?.Invoke(this, LastHeartRateSample);
    }
  }
}
