using System;

namespace PELDATIX
{
    /// <summary>
    /// 环形缓冲区 with a fixed capacity. The caller's thread enqueues while the writer thread
    /// dequeues, so every member takes the lock.
    /// </summary>
    internal sealed class CircularBufferEx<T> : IDisposable where T : unmanaged
    {
        private readonly object _lock = new object();
        private T[] _buffer;
        private int _head;
        private int _count;

        public CircularBufferEx() : this(0)
        {
        }

        public CircularBufferEx(int capacity)
        {
            _buffer = new T[capacity];
        }

        /// <summary>
        /// 容量
        /// </summary>
        public int BufferSize
        {
            get { lock (_lock) return _buffer.Length; }
        }

        /// <summary>
        /// 已存元素个数
        /// </summary>
        public int NumOfElement
        {
            get { lock (_lock) return _count; }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _head = 0;
                _count = 0;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _buffer = new T[0];
                _head = 0;
                _count = 0;
            }
        }

        public void Enqueue(T[] data)
        {
            lock (_lock)
            {
                foreach (var value in data)
                    Put(value);
            }
        }

        /// <summary>
        /// Enqueues the elements row by row, as Buffer.BlockCopy lays them out.
        /// </summary>
        public void Enqueue(T[,] data)
        {
            lock (_lock)
            {
                foreach (var value in data)
                    Put(value);
            }
        }

        /// <summary>
        /// Enqueues count elements from unmanaged memory, starting offset elements in.
        /// </summary>
        public unsafe void Enqueue(IntPtr buffer, int offset, int count)
        {
            lock (_lock)
            {
                T* source = (T*)buffer + offset;
                for (int i = 0; i < count; i++)
                    Put(source[i]);
            }
        }

        /// <summary>
        /// Takes count elements into the start of dest and returns count, or returns -1 and takes
        /// nothing when fewer are held.
        /// </summary>
        public int Dequeue(ref T[] dest, int count)
        {
            lock (_lock)
            {
                if (_count < count)
                    return -1;
                for (int i = 0; i < count; i++)
                {
                    dest[i] = _buffer[_head];
                    _head = (_head + 1) % _buffer.Length;
                }
                _count -= count;
                return count;
            }
        }

        private void Put(T value)
        {
            if (_count == _buffer.Length)
                throw new InvalidOperationException("Circular buffer is full.");
            _buffer[(_head + _count) % _buffer.Length] = value;
            _count++;
        }
    }
}
