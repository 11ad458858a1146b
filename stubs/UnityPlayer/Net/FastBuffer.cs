// Stand-in for Unity Netcode's FastBufferWriter / FastBufferReader: managed byte buffers that write
// and read strings as Netcode does (a 4-byte character count, then UTF-16 code units). The writer
// grows up to maxSize and throws past it.
using System;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        private sealed class Store
        {
            public byte[] Bytes;
            public int Length;
            public int MaxSize;
        }

        private readonly Store store;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            store = new Store { Bytes = new byte[Math.Max(0, size)], MaxSize = Math.Max(size, maxSize) };
        }

        internal byte[] ToArray()
        {
            byte[] copy = new byte[store.Length];
            Buffer.BlockCopy(store.Bytes, 0, copy, 0, store.Length);
            return copy;
        }

        public void WriteValueSafe(string s)
        {
            int needed = 4 + s.Length * 2;
            Reserve(needed);
            byte[] b = store.Bytes;
            int p = store.Length;
            uint count = (uint)s.Length;
            b[p++] = (byte)count;
            b[p++] = (byte)(count >> 8);
            b[p++] = (byte)(count >> 16);
            b[p++] = (byte)(count >> 24);
            foreach (char c in s)
            {
                b[p++] = (byte)c;
                b[p++] = (byte)(c >> 8);
            }
            store.Length = p;
        }

        private void Reserve(int needed)
        {
            int end = store.Length + needed;
            if (end <= store.Bytes.Length) return;
            if (end > store.MaxSize)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            int grown = Math.Min(store.MaxSize, Math.Max(end, store.Bytes.Length * 2));
            Array.Resize(ref store.Bytes, grown);
        }

        public void Dispose()
        {
            if (store == null) return;
            store.Bytes = new byte[0];
            store.Length = 0;
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Store
        {
            public byte[] Bytes;
            public int Position;
        }

        private readonly Store store;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1)
        {
            // The allocator and length arguments are ignored, so the reader always gets every byte
            // written so far. Netcode's reader takes only length bytes when a length is given.
            store = new Store { Bytes = writer.ToArray() };
        }

        internal FastBufferReader(byte[] bytes)
        {
            store = new Store { Bytes = bytes };
        }

        public void ReadValueSafe(out string s)
        {
            byte[] b = store.Bytes;
            int p = store.Position;
            if (p + 4 > b.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            int count = b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24);
            p += 4;
            if (count < 0 || (long)p + (long)count * 2 > b.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            char[] chars = new char[count];
            for (int i = 0; i < count; i++)
            {
                chars[i] = (char)(b[p] | (b[p + 1] << 8));
                p += 2;
            }
            store.Position = p;
            s = new string(chars);
        }

        public void Dispose()
        {
            if (store != null) store.Bytes = new byte[0];
        }
    }
}
