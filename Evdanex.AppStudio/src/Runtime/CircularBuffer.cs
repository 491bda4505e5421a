/*
 * Recycles fixed-size arrays between a writer and a reader through two queues. The writer takes an
 * empty array, fills it and enqueues it as filled. The reader dequeues filled arrays and hands
 * them back with EnqueueReadBuffer for reuse. Count reports only the filled arrays.
 */
using System.Collections.Generic;

namespace Evdanex.AppStudio.Runtime {
    public class CircularBuffer<T> {
        private readonly int _singleBufferSize;
        private readonly Queue<T[]> _emptyBuffers = new Queue<T[]>();
        private readonly Queue<T[]> _filledBuffers = new Queue<T[]>();

        public CircularBuffer(int singleBufferSize) {
            _singleBufferSize = singleBufferSize;
        }

        public int Count {
            get {
                lock (_filledBuffers) {
                    return _filledBuffers.Count;
                }
            }
        }

        /// <summary>
        /// Reuses a returned array when one exists, and otherwise allocates one of the size given
        /// at construction. Reused arrays still hold their old contents.
        /// </summary>
        public T[] GetWriteBuffer() {
            lock (_emptyBuffers) {
                if (_emptyBuffers.Count > 0) {
                    return _emptyBuffers.Dequeue();
                }
                return new T[_singleBufferSize];
            }
        }

        public void EnqueueWriteBuffer(T[] buffer) {
            if (buffer == null) {
                return;
            }
            lock (_filledBuffers) {
                _filledBuffers.Enqueue(buffer);
            }
        }

        /// <summary>
        /// Queue.Dequeue throws InvalidOperationException when no filled array is waiting, so check
        /// Count first.
        /// </summary>
        public T[] GetReadBuffer() {
            lock (_filledBuffers) {
                return _filledBuffers.Dequeue();
            }
        }

        /// <summary>
        /// Puts the given arrays ahead of the waiting ones, keeping the list's order. With filled
        /// [C, D], inserting [A, B] leaves [A, B, C, D].
        /// </summary>
        public void InsertReadBuffers(List<T[]> buffers) {
            if (buffers.Count == 0) {
                return;
            }
            lock (_filledBuffers) {
                List<T[]> newBuffers = new List<T[]>(buffers);
                newBuffers.AddRange(_filledBuffers);

                _filledBuffers.Clear();
                foreach (var buf in newBuffers) {
                    _filledBuffers.Enqueue(buf);
                }
            }
        }

        public void EnqueueReadBuffer(T[] buffer) {
            if (buffer == null) {
                return;
            }
            lock (_emptyBuffers) {
                _emptyBuffers.Enqueue(buffer);
            }
        }

        /// <summary>
        /// Locks the filled queue before the empty one. Any new method that needs both locks should
        /// take them in this order. Filled arrays move to the empty pool rather than being dropped.
        /// </summary>
        public void Clear() {
            lock (_filledBuffers) {
                lock (_emptyBuffers) {
                    foreach (var item in _filledBuffers) {
                        _emptyBuffers.Enqueue(item);
                    }
                    _filledBuffers.Clear();
                }
            }
        }
    }
}
