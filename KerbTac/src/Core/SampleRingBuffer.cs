using System;
using System.Collections.Generic;

namespace KerbTac.Core
{
    /// <summary>
    /// The samples of one track held in memory, oldest first, up to a fixed capacity
    /// (KerbTacSettings.RingCapacity). The recorder moves them to disk before it fills; if a sample
    /// is added to a full buffer anyway, the oldest one is overwritten, as in any ring.
    /// </summary>
    public sealed class SampleRingBuffer
    {
        private readonly VesselSample[] _items;
        private int _start;
        private int _count;

        public SampleRingBuffer(int capacity)
        {
            _items = new VesselSample[Math.Max(1, capacity)];
        }

        public int Count { get { return _count; } }

        public bool IsFull { get { return _count == _items.Length; } }

        /// <summary>Index 0 is the oldest sample held.</summary>
        public VesselSample this[int index]
        {
            get
            {
                if (index < 0 || index >= _count) throw new ArgumentOutOfRangeException("index");
                return _items[(_start + index) % _items.Length];
            }
        }

        public void Add(VesselSample sample)
        {
            if (IsFull)
            {
                _items[_start] = sample;
                _start = (_start + 1) % _items.Length;
                return;
            }
            _items[(_start + _count) % _items.Length] = sample;
            _count++;
        }

        /// <summary>
        /// Drops one held sample and keeps the order of the others, so a capped track can let go of
        /// the sample its cap policy picked.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (index < 0 || index >= _count) throw new ArgumentOutOfRangeException("index");
            for (int i = index; i < _count - 1; i++)
                _items[(_start + i) % _items.Length] = _items[(_start + i + 1) % _items.Length];
            _count--;
        }

        public void Clear()
        {
            _start = 0;
            _count = 0;
        }

        public List<VesselSample> ToList()
        {
            List<VesselSample> list = new List<VesselSample>(_count);
            for (int i = 0; i < _count; i++) list.Add(this[i]);
            return list;
        }
    }
}
