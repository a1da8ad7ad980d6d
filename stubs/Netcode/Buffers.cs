// Stand-in for Unity Netcode's message buffers (FastBufferWriter/Reader, little-endian, bounded as
// the real ones are), its delivery modes, and Unity.Collections' Allocator.
using System;
using System.Buffers.Binary;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>The bytes live in a shared object, so a copy of the struct (a using variable, a
    /// by-value argument) writes to the same buffer.</summary>
    public struct FastBufferWriter : IDisposable
    {
        sealed class Buffer { public byte[] Bytes; public int Length; }
        readonly Buffer _buffer;

        /// <summary>
        /// The allocator is ignored, the full capacity of size or maxSize (whichever is larger) is
        /// allocated at once, and Dispose frees nothing. The real writer starts at size, grows up
        /// to maxSize as it is written, and releases its native memory on Dispose.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1) { _buffer = new Buffer { Bytes = new byte[Math.Max(size, maxSize)] }; }
        public byte[] ToArray() { var copy = new byte[_buffer.Length]; Array.Copy(_buffer.Bytes, copy, copy.Length); return copy; }
        public void Dispose() { }

        void Write(ReadOnlySpan<byte> bytes)
        {
            if (_buffer.Length + bytes.Length > _buffer.Bytes.Length)
                throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(_buffer.Bytes.AsSpan(_buffer.Length));
            _buffer.Length += bytes.Length;
        }
        public void WriteValueSafe(byte value) => Write(new[] { value });
        public void WriteValueSafe(bool value) => Write(new[] { (byte)(value ? 1 : 0) });
        public void WriteValueSafe(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); Write(b); }
        public void WriteValueSafe(ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, value); Write(b); }
        public void WriteValueSafe(float value) => WriteValueSafe(BitConverter.SingleToInt32Bits(value));
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Cursor { public int Position; }
        readonly byte[] _bytes;
        readonly Cursor _cursor;

        /// <summary>
        /// The allocator is ignored and the given array is read where it is. Netcode instead copies
        /// a byte array into a buffer of its own.
        /// </summary>
        public FastBufferReader(byte[] buffer, Collections.Allocator allocator) { _bytes = buffer; _cursor = new Cursor(); }
        public void Dispose() { }

        ReadOnlySpan<byte> Read(int count)
        {
            if (_cursor.Position + count > _bytes.Length)
                throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(_bytes, _cursor.Position, count);
            _cursor.Position += count;
            return span;
        }
        public void ReadValueSafe(out byte value) => value = Read(1)[0];
        public void ReadValueSafe(out bool value) => value = Read(1)[0] != 0;
        public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Read(4));
        public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Read(8));
        public void ReadValueSafe(out float value) => value = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(Read(4)));
    }
}
