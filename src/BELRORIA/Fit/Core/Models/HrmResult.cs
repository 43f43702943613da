/*
 * Pairs a heart rate with the local clock time taken at construction, which stays fixed since only
 * the rate is settable.
 */
using System;

namespace BELRORIA.Fit.Core.Models
{
    public class HrmResult
    {
        public float HeartRate { get => _HeartRate; set => _HeartRate = value; }
        public DateTime Timestamp => _Timestamp;

        public HrmResult()
        {
            _Timestamp = DateTime.Now;
        }

        private float _HeartRate;
        private readonly DateTime _Timestamp;
    }
}
