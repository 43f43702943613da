using System.Collections.Generic;
using System.Linq;

namespace BELRORIA.Fit.Core.Utils
{
    /**
	 * @brief Provides a weighted rolling average over a fixed number of samples
	**/
	
    public interface IRollingAverager
    {
        int SampleCount { get; set; }
        void Add(float val, int weight = 1);
        float Average { get; }
    }

    /// <summary>
    /// Exact rolling average. Each value is queued once per unit of weight, so the queue length
    /// equals _RunningWeight and _RunningSum is the total of the queued values.
    /// </summary>
    public class RollingAverager : IRollingAverager
    {

        /// <summary>
        /// Changing this does not trim or pad the queue; the next Add clamps the held weight to the
        /// new count.
        /// </summary>
        public int SampleCount { get => _SampleCount; set => _SampleCount = value; }


		/**
		 * Preferred if setting up with a baseline, i.e for calories and burnrate
		 * calling the constructor with non-null default and defined spec value
		 * will enqueue and set up the baseline, saving computation time and errors
		 * @param[in] sampleCount sample count the averager holds
		 * @param[in] initialValue default value to setup for start of use, leave non-null to use
		 * Used if your average returns a production of actual configured values, leave alone if you just need an average */

		public RollingAverager(int sampleCount, float? initialValue = null)
        {
            _Sequence = new Queue<float>();
            SampleCount = sampleCount;

            // Prefilling starts the averager full at the default, so early samples move the
            // average gradually instead of dominating it.
            if (initialValue is float initial)
            {
                for(int i = 0; i < sampleCount; i++)
                {
                    _Sequence.Enqueue(initial);
                }
                _RunningWeight = sampleCount;
                _RunningSum = initial * sampleCount;
            }            
        }

		/**
		 * Output Average
		**/
        public float Average 
        { 
            get => _Average;

            private set
            {
                _Average = value;
            }
        }


        /**
         * Add the value to be averaged into the array and sets the public average
         * @param[in] val the instant value from the tracking sample
		 * @param[in] weight the weighted baseline
		**/
        public void Add(float val, int weight = 1)
        {
            // When full, one oldest value leaves per unit of new weight so the length stays at
            // SampleCount. A weight above SampleCount empties the queue and Queue.Dequeue throws
            // InvalidOperationException.
            if (_RunningWeight == SampleCount)
            {
                // the buffer is full, remove as many of the oldest values as the new weight adds
                for (int i = 0; i < weight; i++)
                {
                    _RunningSum -= _Sequence.Dequeue();
                }
            }
            //Checks that the weighting is too high
            else if (_RunningWeight + weight > SampleCount)
            {
                /**
                 * NOTE:
                 * This protection was added after seeing the averager
                 * get into a broken state after resume. This only seemed
                 * to happen with the hand position averagers, but no
                 * reason why it couldn't affect the other ones that do return, 
                 * i.e Velocity
                 * 
                 * When attempting to prepare and add up to the next full amount, this was causing the running weight to be 
                 * broken -i.e 49, due to the whole weight would have exceeded 
                 * causing the subsequent logic that fills out the new spot to 
                 * get messed up, leading to situations where it would append 
                 * too much weight to the buffer
                 * Now if this happens, it removes the oldest values that would overflow
                 * the buffer and clamps the running weight to the sample count */

                // Remove the oldest values from the running sum
                for (int i = 0; i < _RunningWeight + weight - SampleCount; i++)
                {
                    _RunningSum -= _Sequence.Dequeue();
                }

                // Example: SampleCount 50 holding 49 values, adding weight 3 drops the 2 oldest,
                // leaving 47 plus 3 new. This branch also trims the excess after SampleCount has
                // been lowered, e.g. 60 held, count 50, weight 1 drops 11.
                _RunningWeight += SampleCount - _RunningWeight;
            }
            else
            {
                _RunningWeight += weight; // adjusts the weight accordingly
            }

            _RunningSum += val * weight; //Adds the weight to the average

            for (int i = 0; i < weight; i++)
            {
                _Sequence.Enqueue(val);  // Stores the new sample incase we need to do a running shift
            }

            _Average = _RunningSum / _RunningWeight;
        }


        /**
         * Removes the oldest value, if there is one, and reweights the new average
         * 
         * The Class that uses this, Reduces the value, then calls this code
         * if it wants to remove the weight */ 
        public void Remove()
        {
            // Nothing happens when the queue is empty. Otherwise only the oldest single unit of
            // weight is removed, not a whole weighted entry.
            if (_Sequence.Count > 0)
            {
                _RunningSum -= _Sequence.Dequeue();
                _RunningWeight--;

                _Average = _RunningSum / _RunningWeight;
            }
        }

        private int _SampleCount;
        private float _RunningSum;
        private int _RunningWeight;
        private Queue<float> _Sequence;
        private float _Average;

    }

}
