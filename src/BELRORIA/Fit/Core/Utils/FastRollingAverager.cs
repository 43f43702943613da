namespace BELRORIA.Fit.Core.Utils
{
    /// <summary>
    /// Approximates a rolling average without storing samples. Once full, each new unit of weight
    /// displaces one average-sized share of the sum, so old values fade out gradually rather than
    /// leaving exactly.
    /// </summary>
    public class FastRollingAverager : IRollingAverager
    {
        public int SampleCount { get => _SampleCount; set => _SampleCount = value; }

        public FastRollingAverager( int sampleCount)
        {
            SampleCount = sampleCount;
        }

        public float Average { get => _Average; private set => _Average = value; }
        public void Add(float val, int weight = 1)
        {
            // Example: SampleCount 10, sum 50 (average 5). Adding 8 with weight 2 removes 10 and
            // adds 16, giving a sum of 56 and an average of 5.6.
            if (_RunningWeight == SampleCount)
            {
                // the buffer is full, drop the share of the old weight that the new one replaces
                _RunningSum -= _RunningSum / _RunningWeight * weight;
            }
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
                 * Now if this happens, it just fakes the adjustment, 
                 * and let it get fixed up when the next change comes in */ 
                _RunningSum -= _RunningSum / _RunningWeight * (_RunningWeight + weight - SampleCount);
				// This leaves the running weight at exactly SampleCount, so every later Add takes
				// the full branch.
				_RunningWeight += SampleCount - _RunningWeight;
			}
            else
            {
                _RunningWeight += weight;
            }

            _RunningSum += val * weight;

            Average = _RunningSum / _RunningWeight;
        }

        private int _SampleCount;
        private float _RunningSum;


        private int _RunningWeight;


        private float _Average;
    }
}
