/*
 * Wraps another ICalculationService and suppresses its output while the headset and both
 * controllers all show no movement, using one MotionDetector per device built with a 15-second
 * setting. CalculateFromSample updates the three movement flags from each sample, and those flags
 * then decide what Metrics returns and whether heart-rate events from the inner service are
 * forwarded. A single zero heart rate is raised when the devices go inactive, and the last heart
 * rate received from the inner service is raised again when movement resumes. Bio and game data
 * pass straight through to the inner service.
 */
using Microsoft.Extensions.Logging;
using System;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Models;
using System.Linq;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class CalculationInactivityFilter : ICalculationService
    {
        private ILogger _logger;
        private ICalculationService _calculationService;
        public event EventHandler<float> CalcHRChanged;

        /// <summary>
        /// One detector per device, each constructed with MOVEMENT_INACTIVITY_SECONDS;
        /// MotionDetector decides what counts as movement.
        /// </summary>
        MotionDetector _hmdMotion = new MotionDetector(MOVEMENT_INACTIVITY_SECONDS);
        MotionDetector _leftMotion = new MotionDetector(MOVEMENT_INACTIVITY_SECONDS);
        MotionDetector _rightMotion = new MotionDetector(MOVEMENT_INACTIVITY_SECONDS);

        const double MOVEMENT_INACTIVITY_SECONDS = 15;

        public CalculationInactivityFilter(ILogger<CalculationInactivityFilter> logger, ICalculationService calculationService)
        {
            _logger = logger;
            _calculationService = calculationService;
            _calculationService.CalcHRChanged += _calculationService_CalcHRChanged;
        }

        private float _lastSourceHR = 0;
        bool _wasInactive = false;
        bool _wasUsingLeftForRight = false;
        bool _wasUsingRightForLeft = false;
        /// <summary>
        /// Start as true, so Metrics passes the inner values through before the first sample
        /// arrives.
        /// </summary>
        bool hmdMoved = true, leftMoved = true, rightMoved = true;

        private void _calculationService_CalcHRChanged(object sender, float e)
        {
            // The rate is stored even while inactive, so the value re-sent on becoming active is
            // the latest one from the inner service.
            _lastSourceHR = e;
            if (!_wasInactive)
            {
                CalcHRChanged?.Invoke(sender, e);
            }
        }

        public CalcMetrics Metrics { get {
                // Movement on any one of the three devices is enough to return the inner service's
                // metrics.
                if (hmdMoved || leftMoved || rightMoved)
                {
                    return _calculationService.Metrics;
                }
                else
                {
                    return new CalcMetrics { 
                        BurnRate = 0,
                        CalMin = 0,
                        EstHeartRate = 0
                    };
                }
        } }

        public CalcResults CalculateFromSample(TrackingSample sample)
        {
            try
            {
                bool hmdValid = sample.HMD.IsValid();
                bool leftValid = sample.LeftController.IsValid();
                bool rightValid = sample.RightController.IsValid();

                // && binds tighter than ||, so exactly one detector call runs: an invalid device
                // is checked with an empty DeviceSample at the same timestamp instead of being
                // skipped.
                hmdMoved = hmdValid && _hmdMotion.CheckSampleHasMovement(sample.HMD, sample.Timestamp) || !hmdValid && _hmdMotion.CheckSampleHasMovement(new TrackingSample.DeviceSample(), sample.Timestamp);
                leftMoved = leftValid && _leftMotion.CheckSampleHasMovement(sample.LeftController, sample.Timestamp) || !leftValid && _leftMotion.CheckSampleHasMovement(new TrackingSample.DeviceSample(), sample.Timestamp);
                rightMoved = rightValid && _rightMotion.CheckSampleHasMovement(sample.RightController, sample.Timestamp) || !rightValid && _rightMotion.CheckSampleHasMovement(new TrackingSample.DeviceSample(), sample.Timestamp);

                bool forceZeroCalcs = false;
                bool forceSendHr = false;

                //check activity status for entire device
                if (!hmdMoved && !leftMoved && !rightMoved)
                {
                    //if just went from active to inactive, send zero HR
                    if (!_wasInactive)
                    {
                        _logger.LogInformation("Devices are all inactive");
                        //when we go inactive, send a zero HR
                        CalcHRChanged?.Invoke(this, 0);
                    }
                    _wasInactive = true;
                    forceZeroCalcs = true;
                }
                else
                {
                    //went from inactive to active, maybe send hr later
                    if (_wasInactive)
                    {
                        _logger.LogInformation("Devices are now active again");
                        forceSendHr = true;
                    }
                    _wasInactive = false;
                }

                // The inner service still receives every sample while inactive; only the fields
                // listed below are zeroed afterwards, and all other result fields pass through
                // unchanged.
                var rv = _calculationService.CalculateFromSample(sample);

                if (forceZeroCalcs)
                {
                    rv.Calories = 0;
                    rv.Squats = 0;
                    rv.HmdDistanceTravelled = 0;
                    rv.LeftDistanceTravelled = 0;
                    rv.RightDistanceTravelled = 0;
                }
                if (forceSendHr)//send after calculation because motion state is kept outside of calc service
                {
                    CalcHRChanged?.Invoke(this, _lastSourceHR);
                }
                return rv;
            }catch(Exception e)
            {
                _logger.LogError(e, "Exception handling sample inactivity calculation");
                // Any exception is logged and an empty CalcResults is returned, so callers never
                // see an exception from this method.
                return new CalcResults();
            }
        }

        public void SetBioData(BioData bioData)
        {
            _calculationService.SetBioData(bioData);
        }

        public void SetGameDocument(GameDocument gameDoc)
        {
            _calculationService.SetGameDocument(gameDoc);
        }
    }
}
