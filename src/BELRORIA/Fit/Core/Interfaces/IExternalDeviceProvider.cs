/*
 * Outside heart-rate source: one event per HrmResult, plus the last sample.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IExternalDeviceProvider
    {
        event EventHandler<HrmResult> HeartRateAvailable;
        HrmResult LastHeartRateSample { get; }
    }
}
