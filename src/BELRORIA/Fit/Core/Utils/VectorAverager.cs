/*
 * Keeps a running average of the last SampleCount vectors. Each sample is held in a queue and
 * added to a running sum, so each Add or Remove updates the average without summing the whole
 * window. A weight above 1 enqueues that many copies of the sample, so it counts as several
 * samples.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;
namespace BELRORIA.Fit.Core.Utils
{
    public class VectorAverager
    {
        public int SampleCount { get; set; }
        private Queue<Vector3> _sampleQueue = new Queue<Vector3>();
        private Vector3 _sum;
        private int _count;
        private Vector3 _average;
        public VectorAverager(int sampleCount)
        {
            SampleCount = sampleCount;
        }

        public Vector3 Average { get { return _average; } }
        public void Add(Vector3 sample, int weight = 1)
        {
            // Window full: drop the weight oldest entries so the count stays at SampleCount.
            if (_count == SampleCount)
            {
                for (int i = 0; i < weight; i++)
                {
                    var removed = _sampleQueue.Dequeue();
                    _sum.X -= removed.X;
                    _sum.Y -= removed.Y;
                    _sum.Z -= removed.Z;
                }
            }
            else if (_count + weight > SampleCount)
            {
                // Example: SampleCount 3, _count 2 and weight 2 give 4, so one oldest entry is
                // dropped and _count becomes 3 before two copies of the new sample are added.
                for (int i = 0; i < _count + weight - SampleCount; i++)
                {
                    var removed = _sampleQueue.Dequeue();
                    _sum.X -= removed.X;
                    _sum.Y -= removed.Y;
                    _sum.Z -= removed.Z;
                }
                _count += SampleCount - _count;
            }
            else
            {
                _count += weight;
            }
            _sum.X += sample.X * weight;
            _sum.Y += sample.Y * weight;
            _sum.Z += sample.Z * weight;
            for (int i = 0; i < weight; i++)
            {
                _sampleQueue.Enqueue(sample);
            }
            _average.X = _sum.X / _count;
            _average.Y = _sum.Y / _count;
            _average.Z = _sum.Z / _count;
        }
        /// <summary>
        /// Drops the oldest queued entry and recomputes the average from the lowered count.
        /// </summary>
        public void Remove()
        {
            if (_sampleQueue.Count > 0)
            {
                var removed = _sampleQueue.Dequeue();
                _sum.X -= removed.X;
                _sum.Y -= removed.Y;
                _sum.Z -= removed.Z;

                _count--;

                _average.X = _sum.X / _count;
                _average.Y = _sum.Y / _count;
                _average.Z = _sum.Z / _count;
            }
        }
    }
}
