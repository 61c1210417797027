using System.Collections.Generic;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Byte buffer pool
    /// </summary>
    /// <remarks>
    /// This pools byte buffers by the size of the array.  This is is for optimally reuse of
    /// arrays as opposed to allocating on every read and then letting it be garbage collected 
    /// when done.
    /// </remarks>
    public class ByteBufferPool : System.IDisposable
    {
        /// <summary>
        /// When the CheckOut methods requests a new buffer, it is allocated in this dictionary.
        /// </summary>
        private Dictionary<int, Stack<byte[]>> _buffers;

        /// <summary>
        /// The singleton instance of the ByteBufferPool.
        /// </summary>
        private static ByteBufferPool _instance;

        /// <summary>
        /// The singleton instance of the ByteBufferPool.
        /// </summary>
        public static ByteBufferPool Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ByteBufferPool();
                }
                return (_instance);
            }
        }



        /// <summary>
        /// lock object for _buffers
        /// </summary>
        private object _buffersLock = new object();
        /// <summary>
        /// initializes an instance of a ByteBufferPool.
        /// </summary>
        public ByteBufferPool()
        {
            _buffers = new Dictionary<int, Stack<byte[]>>();

            // Stacks for 4 and 256 exist from the start, so CheckIn keeps those sizes even before
            // any CheckOut.
            AddArray(4);
            AddArray(256);
        }
        /// <summary>
        /// Checks out an array of bytes from the pool.
        /// </summary>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        public byte[] CheckOut(int length)
        {
            // Zero or negative lengths get null, and no stack is created for them.
            if (length > 0)
            {
                byte[] buffer = null;
                lock (_buffersLock)
                {
                    // Guarantees the stack for this length holds at least one array, so the Pop
                    // below has something to take; both run under the one lock, so another thread
                    // cannot take that array in between.
                    AddArray(length);
                    // Reused arrays are not cleared, so they may still hold bytes from their last
                    // use.
                    buffer = _buffers[length].Pop();
                }
                return (buffer);
            }
            return (null);
        }
        /// <summary>
        /// Returns an array to the pool.
        /// </summary>
        /// <param name="value">The value.</param>
        public void CheckIn(byte[] value)
        {
            lock (_buffersLock)
            {
                // Arrays whose length was never checked out, and is not 4 or 256, are not kept.
                if (_buffers.ContainsKey(value.Length))
                {
                    _buffers[value.Length].Push(value);
                }
            }
        }
        /// <summary>
        /// Adds an array.
        /// </summary>
        /// <param name="length">The length.</param>
        private void AddArray(int length)
        {
            Stack<byte[]> buffer;
            lock (_buffersLock)
            {

                if (_buffers.ContainsKey(length))
                {
                    buffer = _buffers[length];
                }
                else
                {
                    buffer = new Stack<byte[]>();
                    _buffers[length] = buffer;
                }
                // A new array is made only when none is waiting, so the pool grows only through
                // checked-in arrays.
                if (buffer.Count == 0)
                {
                    buffer.Push(new byte[length]);
                }
            }
        }




        /// <summary>
        /// disposes 
        /// </summary>
        public void Dispose()
        {
            if (_buffers != null)
            {
                lock (_buffersLock)
                {
                    foreach (Stack<byte[]> stack in _buffers.Values)
                    {
                        stack.Clear();
                    }

                    // After this the pool still works: CheckOut builds a new stack for each size
                    // on demand.
                    _buffers.Clear();
                }
            }
        }
    }
}
