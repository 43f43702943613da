using System;
using System.Linq;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Utils
{
    /// <summary>
    /// Averages the magnitudes of the motion vectors of the last SampleCount device samples.
    /// Absolute values are summed, so opposite movements add up instead of cancelling.
    /// DistanceTravelled is totalled over the window, not averaged.
    /// </summary>
    public class SampleAverager
    {
        /* provides a method where the underyling values represented as the individual
         * vectors of a DeviceSample are averged together to create a DeviceSample that
         * represents the average of all the samples since the last update */
        public void Clear()
        {
            lock (_Lock)
            {
            // neat method to clear the data

            // invalidate the rolled average
            _RolledAverage = null;

            // clear the running sum
            _RunningSum = new TrackingSample.DeviceSample();

            // and clear the tracking queue
            _Queue.Clear();

            }
        }

        public int SampleCount { get => _SampleCount; private set => _SampleCount  = value; }

        /// <summary>
        /// True once the window holds SampleCount samples; from then on each Add replaces the
        /// oldest sample.
        /// </summary>
        public bool IsFullyPopulated => _Queue.Count == SampleCount;

        /// <summary>
        /// Growing rebuilds the queue at the new capacity and keeps the held samples in order.
        /// Shrinking drops the oldest samples and takes them out of the running sum, but keeps the
        /// larger buffer.
        /// </summary>
        public void SetSampleCount(int sampleCount)
        {
            // prevents the program from erroring
            // a queue with one item will result in a crash as the data added to the running average is taken
            // from the queue, and a single item queue is not enough to sustain the needs of the program
            if (sampleCount < 2)
            {

                throw new System.Exception("Averager count must be at least 2!");
            }


			/**
			 * Sets the amount of items the queue can meaningfully hold, clears
			 * out the queue if it exceeds the threshold */ 
			lock (_Lock)
			{
			SampleCount = sampleCount;

            if (SampleCount > _Queue.Count)
            {
                // sets a larger queue that equals the sample size, and pads the back
                _Queue = new TrackingQueue(SampleCount, _Queue);
            }
            else
            {
                TrackingSample.DeviceSample removed;

                // the queue currently contains more elements that it will allow
                // _RunningSum reduction adjusts the amount of weight the average has
                while (_Queue.Count > SampleCount)
                {
                    // Each subtraction mirrors the Math.Abs addition in Add, which keeps
                    // _RunningSum equal to the summed magnitudes of the queued samples.
                    removed = _Queue.Dequeue();

                    // remove the sample's contribution from the running sum
                    _RunningSum.LinearVelocity.X -= Math.Abs(removed.LinearVelocity.X);
                    _RunningSum.LinearVelocity.Y -= Math.Abs(removed.LinearVelocity.Y);
                    _RunningSum.LinearVelocity.Z -= Math.Abs(removed.LinearVelocity.Z);

                    _RunningSum.LinearAcceleration.X -= Math.Abs(removed.LinearAcceleration.X);
                    _RunningSum.LinearAcceleration.Y -= Math.Abs(removed.LinearAcceleration.Y);
                    _RunningSum.LinearAcceleration.Z -= Math.Abs(removed.LinearAcceleration.Z);

                    _RunningSum.AngularVelocity.X -= Math.Abs(removed.AngularVelocity.X);
                    _RunningSum.AngularVelocity.Y -= Math.Abs(removed.AngularVelocity.Y);
                    _RunningSum.AngularVelocity.Z -= Math.Abs(removed.AngularVelocity.Z); 

                    _RunningSum.AngularAcceleration.X -= Math.Abs(removed.AngularAcceleration.X);
                    _RunningSum.AngularAcceleration.Y -= Math.Abs(removed.AngularAcceleration.Y);
                    _RunningSum.AngularAcceleration.Z -= Math.Abs(removed.AngularAcceleration.Z);

                    _RunningSum.DistanceTravelled -= Math.Abs(removed.DistanceTravelled);
                }
            }

            // invalidate the previously calculated rolled average since we updated the running sum
            _RolledAverage = null;
            }
        }

        /// <summary>
        /// The minimum of 2 enforced by SetSampleCount is not applied here.
        /// </summary>
        public SampleAverager(int sampleCount)
        {
            // concurrency to protect the state
            _Lock = new object();

            // sets up to sampleCount, which represents the sample count needed to return
            // a sample that is out of averaging and into returning
            SampleCount = sampleCount;

            // parent queue with the sampleCount
            _Queue = new TrackingQueue(sampleCount);
        }


		/**
         * Returns the average of all of the samples in the queue in the form of a DeviceSample
		 * This is publicly exposed and done on-demand to save computation requirements
		**/
        public TrackingSample.DeviceSample Average
        {
            get
            {
                TrackingSample.DeviceSample ret;

                lock (_Lock)
                {
                    // The average is computed at most once per change. Add and SetSampleCount
                    // clear the cache, and the next read rebuilds it inside the lock.
                    if (!_RolledAverage.HasValue)
                    {
                        // calculate the new average
                        ret = new TrackingSample.DeviceSample();

                        // Divides by the samples actually held, so a part-filled window averages
                        // only what it has. Example: LinearVelocity.X values 1, -2 and 3 give
                        // magnitudes summing to 6 and an average of 2. With no samples each
                        // division is 0/0, which gives NaN.
                        ret.LinearVelocity = new Vector3 { X = _RunningSum.LinearVelocity.X / _Queue.Count, Y = _RunningSum.LinearVelocity.Y / _Queue.Count, Z = _RunningSum.LinearVelocity.Z / _Queue.Count };
                        ret.LinearAcceleration = new Vector3 { X = _RunningSum.LinearAcceleration.X / _Queue.Count, Y = _RunningSum.LinearAcceleration.Y / _Queue.Count, Z = _RunningSum.LinearAcceleration.Z / _Queue.Count };

                        ret.AngularVelocity = new Vector3 { X = _RunningSum.AngularVelocity.X / _Queue.Count, Y = _RunningSum.AngularVelocity.Y / _Queue.Count, Z = _RunningSum.AngularVelocity.Z / _Queue.Count };
                        ret.AngularAcceleration = new Vector3 { X = _RunningSum.AngularAcceleration.X / _Queue.Count, Y = _RunningSum.AngularAcceleration.Y / _Queue.Count, Z = _RunningSum.AngularAcceleration.Z / _Queue.Count };

                        // Kept as the window's total distance, not divided by the count.
                        ret.DistanceTravelled = _RunningSum.DistanceTravelled;

                        _RolledAverage = ret;
                    }
                    else
                    {
                        // return previously calculated rolling average
                        ret = _RolledAverage.Value;
                    }
                }

                return ret;
            }
        }


		/**
		 * oldest item gets discarded when a new value is added -bump
         * 
		 * because the X, Y, Z's old value is removed first and then the new
		 * value added next means its not a lot of work to do in the critical
		 * lock block. In future, remember the critical in this block must not be
		 * expensive because attempts to access the average will be block for the tiem te add
		 * takes to complete - bump
		*/
        public void Add(TrackingSample.DeviceSample val)
        {
            lock (_Lock)
            {
                /**
				 * Add the next item and if there are too many items
				 * clear out the oldest, and update the running average */ 

				// a sample falls out of the queue, decide which sample it is
				if (_Queue.Count == SampleCount)
                {
                    // The dequeue must come before the enqueue: the queue is full here and
                    // enqueuing first would throw. Example: X magnitudes 1, 2, 3 (sum 6); adding 4
                    // removes 1 and adds 4, giving a sum of 9 and an average of 3.
                    TrackingSample.DeviceSample removed = _Queue.Dequeue();

                    // remove the sample's contribution from the running sum
                    _RunningSum.LinearVelocity.X -= Math.Abs(removed.LinearVelocity.X);
                    _RunningSum.LinearVelocity.Y -= Math.Abs(removed.LinearVelocity.Y);
                    _RunningSum.LinearVelocity.Z -= Math.Abs(removed.LinearVelocity.Z);

                    _RunningSum.LinearAcceleration.X -= Math.Abs(removed.LinearAcceleration.X);
                    _RunningSum.LinearAcceleration.Y -= Math.Abs(removed.LinearAcceleration.Y);
                    _RunningSum.LinearAcceleration.Z -= Math.Abs(removed.LinearAcceleration.Z);

                    _RunningSum.AngularVelocity.X -= Math.Abs(removed.AngularVelocity.X);
                    _RunningSum.AngularVelocity.Y -= Math.Abs(removed.AngularVelocity.Y);
                    _RunningSum.AngularVelocity.Z -= Math.Abs(removed.AngularVelocity.Z);

                    _RunningSum.AngularAcceleration.X -= Math.Abs(removed.AngularAcceleration.X);
                    _RunningSum.AngularAcceleration.Y -= Math.Abs(removed.AngularAcceleration.Y);
                    _RunningSum.AngularAcceleration.Z -= Math.Abs(removed.AngularAcceleration.Z);

                    _RunningSum.DistanceTravelled -= Math.Abs(removed.DistanceTravelled);
                }

                // invalidate previously calculated rolling average
                _RolledAverage = null;

                // queue up the sample
                _Queue.Enqueue(val);

                // add the sample's contribution to the running sum
                _RunningSum.LinearVelocity.X += Math.Abs(val.LinearVelocity.X);
                _RunningSum.LinearVelocity.Y += Math.Abs(val.LinearVelocity.Y);
                _RunningSum.LinearVelocity.Z += Math.Abs(val.LinearVelocity.Z);

                _RunningSum.LinearAcceleration.X += Math.Abs(val.LinearAcceleration.X);
                _RunningSum.LinearAcceleration.Y += Math.Abs(val.LinearAcceleration.Y);
                _RunningSum.LinearAcceleration.Z += Math.Abs(val.LinearAcceleration.Z);

                _RunningSum.AngularVelocity.X += Math.Abs(val.AngularVelocity.X);
                _RunningSum.AngularVelocity.Y += Math.Abs(val.AngularVelocity.Y);
                _RunningSum.AngularVelocity.Z += Math.Abs(val.AngularVelocity.Z);

                _RunningSum.AngularAcceleration.X += Math.Abs(val.AngularAcceleration.X);
                _RunningSum.AngularAcceleration.Y += Math.Abs(val.AngularAcceleration.Y);
                _RunningSum.AngularAcceleration.Z += Math.Abs(val.AngularAcceleration.Z);

                _RunningSum.DistanceTravelled += Math.Abs(val.DistanceTravelled);
            }
        }

        private int _SampleCount;
        private object _Lock;
        private TrackingQueue _Queue;

        private TrackingSample.DeviceSample? _RolledAverage; //Will equal null if the average must be calculated, so it doesn't need to be done on every update

        /// <summary>
        /// DeviceSample is a value type, so the in-place updates in Add and SetSampleCount must
        /// target this field directly. Working on a local copy would leave the stored sum
        /// unchanged.
        /// </summary>
        private TrackingSample.DeviceSample _RunningSum;
    }

}
