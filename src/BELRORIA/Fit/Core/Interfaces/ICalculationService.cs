/*
 * Turns a TrackingSample into CalcResults, configured by bio data and the game document, and
 * raises CalcHRChanged with a float.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ICalculationService
    {
        event EventHandler<float> CalcHRChanged;
        CalcMetrics Metrics { get; }
        CalcResults CalculateFromSample(TrackingSample sample);
        void SetBioData(BioData bioData);
        void SetGameDocument(GameDocument gameDoc);
    }
}
