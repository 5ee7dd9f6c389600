// Stand-in for Mirror's NetworkWriter/NetworkReader: little-endian bytes, plus the Writer<T>/Reader<T> slots.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Mirror
{
    public static class Writer<T> { public static Action<NetworkWriter, T> write; }
    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public class NetworkWriter
    {
        byte[] buffer = new byte[64];
        public int Position;

        Span<byte> Take(int count)
        {
            if (Position + count > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + count));
            var span = new Span<byte>(buffer, Position, count);
            Position += count;
            return span;
        }

        public byte[] ToArray() { return new ArraySegment<byte>(buffer, 0, Position).ToArray(); }
        public ArraySegment<byte> ToArraySegment() { return new ArraySegment<byte>(buffer, 0, Position); }

        public void WriteByte(byte value) { Take(1)[0] = value; }
        public void WriteBool(bool value) { WriteByte(value ? (byte)1 : (byte)0); }
        public void WriteUShort(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value); }
        public void WriteInt(int value) { BinaryPrimitives.WriteInt32LittleEndian(Take(4), value); }
        public void WriteUInt(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value); }
        public void WriteLong(long value) { BinaryPrimitives.WriteInt64LittleEndian(Take(8), value); }
        public void WriteULong(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value); }
        public void WriteFloat(float value) { BinaryPrimitives.WriteSingleLittleEndian(Take(4), value); }
        public void WriteDouble(double value) { BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value); }
        public void WriteBytes(byte[] bytes, int offset, int count) { new ReadOnlySpan<byte>(bytes, offset, count).CopyTo(Take(count)); }

        /// <summary>Null is written as size 0, otherwise the byte count plus one.</summary>
        public void WriteBytesAndSize(byte[] bytes)
        {
            if (bytes == null) { WriteUInt(0); return; }
            WriteUInt((uint)bytes.Length + 1);
            WriteBytes(bytes, 0, bytes.Length);
        }
        public void WriteString(string value) { WriteBytesAndSize(value == null ? null : Encoding.UTF8.GetBytes(value)); }

        public void Write<T>(T value)
        {
            var write = Writer<T>.write;
            // A type with no registered writer throws here, while Mirror logs an error and writes
            // nothing.
            if (write == null) throw new InvalidOperationException("No writer for " + typeof(T));
            write(this, value);
        }
    }

    public class NetworkReader
    {
        ArraySegment<byte> buffer;
        public int Position;

        public NetworkReader(ArraySegment<byte> segment) { buffer = segment; }
        public NetworkReader(byte[] bytes) : this(new ArraySegment<byte>(bytes)) { }

        public int Remaining { get { return buffer.Count - Position; } }

        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException("NetworkReader: " + count + " bytes wanted, " + Remaining + " left");
            var span = new ReadOnlySpan<byte>(buffer.Array, buffer.Offset + Position, count);
            Position += count;
            return span;
        }

        public byte ReadByte() { return Take(1)[0]; }
        public bool ReadBool() { return ReadByte() != 0; }
        public ushort ReadUShort() { return BinaryPrimitives.ReadUInt16LittleEndian(Take(2)); }
        public int ReadInt() { return BinaryPrimitives.ReadInt32LittleEndian(Take(4)); }
        public uint ReadUInt() { return BinaryPrimitives.ReadUInt32LittleEndian(Take(4)); }
        public long ReadLong() { return BinaryPrimitives.ReadInt64LittleEndian(Take(8)); }
        public ulong ReadULong() { return BinaryPrimitives.ReadUInt64LittleEndian(Take(8)); }
        public float ReadFloat() { return BinaryPrimitives.ReadSingleLittleEndian(Take(4)); }
        public double ReadDouble() { return BinaryPrimitives.ReadDoubleLittleEndian(Take(8)); }
        public byte[] ReadBytes(int count) { return Take(count).ToArray(); }

        public byte[] ReadBytesAndSize()
        {
            uint size = ReadUInt();
            return size == 0 ? null : ReadBytes(checked((int)(size - 1)));
        }
        public string ReadString()
        {
            byte[] bytes = ReadBytesAndSize();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        public T Read<T>()
        {
            var read = Reader<T>.read;
            // A type with no registered reader throws here, while Mirror logs an error and returns
            // the type's default value.
            if (read == null) throw new InvalidOperationException("No reader for " + typeof(T));
            return read(this);
        }
    }
}
