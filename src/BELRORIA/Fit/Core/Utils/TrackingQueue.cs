using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Utils
{
    /// <summary>
    /// Fixed-capacity ring buffer of device samples. Enqueue throws when full and Dequeue throws
    /// when empty; it never grows or returns a default.
    /// </summary>
    public class TrackingQueue
    {
        /**
		 * @brief Initialize with an existing TrackingQueue, i,e with
		 * a different length (a shorter one maxed at 10 items, but the SampleCount is 15,
		 * this removes all items from the parent queue and orders them into the new queue)
		 * @param[in] capacity the largest allowed buffer
		 * @param[in] source the parent queue whose items are moved into this one
		 * Used when reaching a configuration that requires returning a larger average that what
		 * was initially being used */ 
						 
		public TrackingQueue(int capacity, TrackingQueue source)
        {
            // A larger source would overflow the new buffer. The source is drained and left empty,
            // and its items keep their order.
            if (source.Count > capacity)
            {
                throw new Exception("Source queue is too big for buffer size!");
            }

            _capacity = capacity;
            _Buffer = new TrackingSample.DeviceSample[_capacity];

            while (source.Count > 0)
            {
                Enqueue(source.Dequeue());
            }
        }

		/// TrackingQueue normal constructor
        public TrackingQueue(int capacity)
        {
            _capacity = capacity;
            _Buffer = new TrackingSample.DeviceSample[capacity];
        }


		/**
		 * @brief Removes an item from the queue based on FIFO rules
		 * The oldest item that was enqueued gets returned first
         * 
         * Throws if the queue is empty */ 
		public TrackingSample.DeviceSample Dequeue()
        {
            if (_Populated < 1)
            {
                throw new Exception("Queue is empty!");
            }

            TrackingSample.DeviceSample ret = _Buffer[_StartOffset];

            _Populated--;
            // Offsets wrap to zero at capacity. Example: with capacity 3, after enqueuing a, b, c
            // and dequeuing a, the next Enqueue writes to slot 0.
            _StartOffset++;
            if (_StartOffset >= _capacity)
            {
                _StartOffset = 0;
            }

            return ret;
        }


		/**
		 * @brief Returns the number of items currently in the queue
		 */ 
        public int Count => _Populated;


        public void Clear()
        {
            // Only the counters are reset; old samples stay in the array until they are
            // overwritten.
            _Populated = 0;
            _StartOffset = 0;
            _NextOffset = 0;
        }


		/**
		 * @brief Add an item to the array to be queued
		 * @param[in] sample the sample returned from the core tracker
		 * Throws if the queue is already full */ 
        public void Enqueue(TrackingSample.DeviceSample sample)
        {
            if (_Populated >= _capacity)
            {
                throw new Exception("Queue is full!");
            }

            _Buffer[_NextOffset] = sample;

            _Populated++;
            _NextOffset++;
            if (_NextOffset >= _capacity)
            {
                _NextOffset = 0;
            }
        }

        private TrackingSample.DeviceSample[] _Buffer;
        private int _NextOffset;
        private int _StartOffset;
        private int _Populated;
        private int _capacity;
    }

}
