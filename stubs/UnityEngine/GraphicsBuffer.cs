// The engine's plain stand-in: GraphicsBuffer, a block of bytes (a mesh's vertex or index data) read back with GetData.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        private byte[] _bytes;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.target = target;
            this.count = count;
            this.stride = stride;
            _bytes = new byte[Math.Max(0, count) * Math.Max(0, stride)];
        }

        internal GraphicsBuffer(Target target, int count, int stride, byte[] bytes)
        {
            this.target = target;
            this.count = count;
            this.stride = stride;
            _bytes = bytes;
        }

        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2,
            CopySource = 4,
            CopyDestination = 8,
            Structured = 16,
            Raw = 32,
            Append = 64,
            Counter = 128,
            IndirectArguments = 256,
            Constant = 512
        }

        public Target target { get; }

        public int count { get; }

        public int stride { get; }

        public string name { get; set; }

        public bool IsValid() => _bytes != null;

        public void GetData(Array data)
        {
            if (_bytes == null)
            {
                throw new ObjectDisposedException(nameof(GraphicsBuffer));
            }
            CopyOut(data, 0, 0, data.Length);
        }

        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            CopyOut(data, managedBufferStartIndex, computeBufferStartIndex, count);
        }

        private void CopyOut(Array data, int managedStart, int bufferStart, int elementCount)
        {
            int elementSize = Marshal.SizeOf(data.GetType().GetElementType());
            int sourceOffset = bufferStart * stride;
            // Ranges are not checked: a read running past the end of the bytes is cut short and
            // one starting past it copies nothing, where Unity throws on bad start or count
            // arguments.
            int length = Math.Min(elementCount * elementSize, _bytes.Length - sourceOffset);
            if (length > 0)
            {
                Buffer.BlockCopy(_bytes, sourceOffset, data, managedStart * elementSize, length);
            }
        }

        public void SetData(Array data)
        {
            int elementSize = Marshal.SizeOf(data.GetType().GetElementType());
            // Data longer than the buffer is cut to fit rather than rejected.
            Buffer.BlockCopy(data, 0, _bytes, 0, Math.Min(data.Length * elementSize, _bytes.Length));
        }

        public void Release()
        {
            _bytes = null;
        }

        public void Dispose() => Release();
    }
}
