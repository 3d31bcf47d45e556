// Stand-in for Unity's Unity.Collections and Unity.Jobs packages: only the members that the
// Ixvonex scripts call, on managed memory.
using System.Collections.Generic;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent
    }

    public class NativeList<T>
    {
        List<T> items;

        public NativeList(int initialCapacity, Allocator allocator)
        {
            items = new List<T>(initialCapacity);
        }

        public int Length => items.Count;

        public T this[int index] => items[index];

        public void Add(T value)
        {
            items.Add(value);
        }

        /// <summary>Removes the item at index by moving the last item into its place.</summary>
        public void RemoveAtSwapBack(int index)
        {
            items[index] = items[items.Count - 1];
            items.RemoveAt(items.Count - 1);
        }

        public void Dispose()
        {
            items.Clear();
        }
    }

    /// <summary>A string that goes on the wire as UTF-8, at most 4093 bytes in Unity.</summary>
    public struct FixedString4096Bytes
    {
        public byte[] bytes;

        public static implicit operator FixedString4096Bytes(string text)
        {
            return new FixedString4096Bytes { bytes = Encoding.UTF8.GetBytes(text) };
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(bytes);
        }
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }
}
