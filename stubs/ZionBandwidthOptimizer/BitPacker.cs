// Stand-in for ZionBandwidthOptimizer.BitPacking.BitPacker: replacement, a real bit stream (least significant
// bit first) of raw and compressed values that packs to and unpacks from byte arrays.
using System;
using System.Collections.Generic;
using System.Text;
using ZionBandwidthOptimizer.Compression;

namespace ZionBandwidthOptimizer.BitPacking {
    public class BitPacker {
        public Dictionary<string, CompressorInt> ints = new Dictionary<string, CompressorInt>();
        public Dictionary<string, CompressorFloat> floats = new Dictionary<string, CompressorFloat>();

        byte[] buffer;
        readonly int growBytes, growFactor;
        int writeBit, readBit, endBit, original;

        // Inferred from the one call (8, 128, 2, 1): starting capacity in bytes, the least number of bytes and
        // the factor it grows by when full; the last argument changes nothing here.
        public BitPacker(int initialBytes, int growBytes, int growFactor, int reserved) {
            buffer = new byte[Math.Max(1, initialBytes)];
            this.growBytes = Math.Max(1, growBytes);
            this.growFactor = Math.Max(1, growFactor);
        }

        public int PackedBytes => (writeBit + 7) >> 3;
        public int OriginalBytes => original;
        public int SavedBytes => original - PackedBytes;
        public float SavedPercentage => original == 0 ? 0f : 100f * SavedBytes / original;
        public int ReadPos => readBit >> 3;
        // Fewer than 8 bits (the padding of the last byte) are left to read.
        public bool IsFinished => endBit - readBit < 8;

        // Restarts writing and reading; the bytes stay, so data written before can be read after it.
        public void Clear() {
            writeBit = readBit = original = 0;
        }

        public byte[] Pack() {
            byte[] result = new byte[PackedBytes];
            Buffer.BlockCopy(buffer, 0, result, 0, result.Length);
            if ((writeBit & 7) != 0) result[result.Length - 1] &= (byte)((1 << (writeBit & 7)) - 1);
            return result;
        }

        // Loads data as if it had just been written, to be read from the start.
        public void Unpack(byte[] data, int length) {
            Ensure(length * 8);
            Buffer.BlockCopy(data, 0, buffer, 0, length);
            writeBit = endBit = length * 8;
            readBit = original = 0;
        }

        public void SaveWritePos(ref int byteIndex, ref int bitIndex) {
            byteIndex = writeBit >> 3;
            bitIndex = writeBit & 7;
        }

        public void LoadWritePos(int byteIndex, int bitIndex) {
            writeBit = byteIndex * 8 + bitIndex;
        }

        public void SaveReadPos(out int position) { position = readBit; }
        public void LoadReadPos(int position) { readBit = position; }

        void Ensure(int bits) {
            int bytes = (bits + 7) >> 3;
            if (bytes <= buffer.Length) return;
            int size = Math.Max(bytes, Math.Max(buffer.Length * growFactor, buffer.Length + growBytes));
            Array.Resize(ref buffer, size);
        }

        void WriteBits(ulong value, int count, int originalBytes) {
            Ensure(writeBit + count);
            original += originalBytes;
            while (count > 0) {
                int i = writeBit >> 3, off = writeBit & 7, take = Math.Min(8 - off, count);
                int mask = ((1 << take) - 1) << off;
                buffer[i] = (byte)((buffer[i] & ~mask) | (((int)(value & 0xFF) << off) & mask));
                value >>= take;
                count -= take;
                writeBit += take;
            }
            if (writeBit > endBit) endBit = writeBit;
        }

        ulong ReadBits(int count) {
            if (readBit + count > endBit) throw new IndexOutOfRangeException("BitPacker: read past the end of the data");
            ulong value = 0;
            for (int shift = 0; count > 0; ) {
                int i = readBit >> 3, off = readBit & 7, take = Math.Min(8 - off, count);
                value |= (ulong)((buffer[i] >> off) & ((1 << take) - 1)) << shift;
                shift += take;
                count -= take;
                readBit += take;
            }
            return value;
        }

        public void WriteBool(bool value) => WriteBits(value ? 1UL : 0UL, 1, 1);
        public bool ReadBool() => ReadBits(1) != 0;
        public void WriteByte(byte value) => WriteBits(value, 8, 1);
        public byte ReadByte() => (byte)ReadBits(8);
        public void WriteInt(int value) => WriteBits((uint)value, 32, 4);
        public int ReadInt() => (int)(uint)ReadBits(32);
        public void WriteUInt(uint value) => WriteBits(value, 32, 4);
        public uint ReadUInt() => (uint)ReadBits(32);
        public void WriteLong(long value) => WriteBits((ulong)value, 64, 8);
        public long ReadLong() => (long)ReadBits(64);
        public void WriteFloat(float value) => WriteBits((uint)BitConverter.SingleToInt32Bits(value), 32, 4);
        public float ReadFloat() => BitConverter.Int32BitsToSingle((int)(uint)ReadBits(32));

        public void WriteInt(int value, CompressorInt c) => WriteBits(c.Compress(value), c.bits, 4);
        public int ReadInt(CompressorInt c) => c.Decompress(ReadBits(c.bits));

        // value becomes what the reader will get.
        public void WriteFloat(ref float value, CompressorFloat c) {
            ulong q = c.Compress(value);
            WriteBits(q, c.bits, 4);
            value = c.Decompress(q);
        }
        public float ReadFloat(CompressorFloat c) => c.Decompress(ReadBits(c.bits));

        // Strings: a 16-bit length, then 7 bits a character (ASCII; others become '?') or 8 bits a UTF-8 byte.
        public void WriteStringASCII(string value) {
            value ??= "";
            int n = Math.Min(value.Length, ushort.MaxValue);
            WriteBits((ulong)n, 16, 2);
            for (int i = 0; i < n; i++) WriteBits(value[i] < 128 ? value[i] : '?', 7, 1);
        }

        public string ReadStringASCII() {
            int n = (int)ReadBits(16);
            var sb = new StringBuilder(n);
            for (int i = 0; i < n; i++) sb.Append((char)ReadBits(7));
            return sb.ToString();
        }

        public void WriteStringUTF8(string value) {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            int n = Math.Min(bytes.Length, ushort.MaxValue);
            WriteBits((ulong)n, 16, 2);
            for (int i = 0; i < n; i++) WriteBits(bytes[i], 8, 1);
        }

        public string ReadStringUTF8() {
            int n = (int)ReadBits(16);
            byte[] bytes = new byte[n];
            for (int i = 0; i < n; i++) bytes[i] = (byte)ReadBits(8);
            return Encoding.UTF8.GetString(bytes);
        }

        // Writes bytes[offset..]; reads length bytes into a new array at index offset.
        public void WriteBytes(byte[] bytes, int offset) {
            for (int i = offset; i < bytes.Length; i++) WriteBits(bytes[i], 8, 1);
        }

        public byte[] ReadBytes(int offset, int length) {
            byte[] result = new byte[offset + length];
            for (int i = 0; i < length; i++) result[offset + i] = (byte)ReadBits(8);
            return result;
        }
    }
}
