using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Utils
{
    /// <summary>
    /// Reports movement while the last significant change of a device is inside the window. Elapsed
    /// time is divided by 1000 before the comparison, so millisecond times pair with a window in
    /// seconds.
    /// </summary>
    public class MotionDetector
    {
        private double _Window;
        private TrackingSample.DeviceSample? _Prev;
        private double _LastMovement;
        private double _Now;


        public MotionDetector(double window)
        {
            _Window = window;
        }
        

        public bool CheckSampleHasMovement(TrackingSample.DeviceSample sample, double timestampMs)
        {
            _Now = timestampMs;

            if (_Prev is TrackingSample.DeviceSample prev)
            {
                // Differences are measured against the last sample that moved, not the previous
                // one, because _Prev only advances past the thresholds. Slow drift therefore
                // accumulates until it counts as movement.
                var px = Math.Abs(prev.Position.X - sample.Position.X);
                var py = Math.Abs(prev.Position.Y - sample.Position.Y);
                var pz = Math.Abs(prev.Position.Z - sample.Position.Z);

                var ox = Math.Abs(prev.Orientation.X - sample.Orientation.X);
                var oy = Math.Abs(prev.Orientation.Y - sample.Orientation.Y);
                var oz = Math.Abs(prev.Orientation.Z - sample.Orientation.Z);
                var ow = Math.Abs(prev.Orientation.W - sample.Orientation.W);

				/**
				 * Little bit of history on this edit, and an interesting way to fix a common problem
				 * 
				 * Prior to moving the DetectMovement out of the averager, it was simply
				 * observing the averaging calories to see if the user was moving.
				 * Running the actual movement detection code out of the 
				 * Averager class caused a few odd results since there were some very
				 * subtle movements when someone pretends to box that wasn't being
				 * picked up, delaying the start of the burn rate if someone
				 * hit a few punches when they meant to be in an idle state. 
				 * It would take a bigger punch to bump the lower value high enough and
				 * for long enough to trigger the hasMoved function
				 *
				 * To test, observe the first user's movements right after a calmdown
				 * and compare the easy first punch and throws to the pre-move version, will notice
				 * that the early movements are observed again, and made the output more accurate */ 
				if (px > 0.02f || py > 0.02f || pz > 0.02f || ox > 0.05f || oy > 0.05f || oz > 0.05f || ow > 0.05f)
				{
                    _LastMovement = timestampMs;
                    _Prev = sample;
                }

                return HasMoved;
            }

            // The first sample has nothing to compare against and always counts as movement.
            _LastMovement = timestampMs;
            _Prev = sample;
            return true;
        }


        public double LastMovement => _LastMovement;
        /// <summary>
        /// Example: window 3, last movement at 10000, now 12500: 2.5 &lt; 3, still moving; at 13000
        /// it is not.
        /// </summary>
        public bool HasMoved => ((_Now - _LastMovement) / 1000.0) < _Window;

    }
}
