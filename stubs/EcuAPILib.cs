// Stand-in for the vendor's EcuAPILib COM library: a memory image that file bytes are loaded into
// at given addresses and read back from; bytes never loaded read as 0xFF, as erased flash does.
using System;
using System.Collections.Generic;
using System.IO;

namespace EcuAPILib
{
    public interface IMemory
    {
        void Clear();
        void LoadFromFile(string path, uint start, uint length, uint offset, bool first, bool second);
        object ReadData(uint start, uint length, bool flag);
    }

    public class CoMemory : IMemory
    {
        private readonly List<KeyValuePair<uint, byte[]>> blocks = new List<KeyValuePair<uint, byte[]>>();

        public void Clear()
        {
            blocks.Clear();
        }

        public void LoadFromFile(string path, uint start, uint length, uint offset, bool first, bool second)
        {
            byte[] block = new byte[length];
            using (FileStream file = File.OpenRead(path))
            {
                file.Seek(offset, SeekOrigin.Begin);
                if (file.Read(block, 0, block.Length) != block.Length)
                {
                    throw new EndOfStreamException(path);
                }
            }
            blocks.Add(new KeyValuePair<uint, byte[]>(start, block));
        }

        public object ReadData(uint start, uint length, bool flag)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0xFF;
            }
            foreach (KeyValuePair<uint, byte[]> block in blocks)
            {
                long from = Math.Max(start, block.Key);
                long to = Math.Min((long)start + length, (long)block.Key + block.Value.Length);
                if (from < to)
                {
                    Array.Copy(block.Value, from - block.Key, data, from - start, to - from);
                }
            }
            return data;
        }
    }

    public class CoMemoryClass : CoMemory
    {
    }
}
