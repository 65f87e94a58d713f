/*
 * Writes and reads values in a fixed binary layout over BinaryWriter and BinaryReader. Ints and
 * bools are written as themselves, strings behind a presence flag, IOptzSerializable objects
 * behind their version number, and collections behind an element count. Each Read mirrors its
 * Write byte for byte, so a reader must use the same serializer classes and type arguments, in the
 * same order, as the writer. The collection and dictionary classes all go through OptzCollection,
 * passing per-item delegates built from the plain and class serializers. A dictionary is stored as
 * a collection of pairs, key before value, and a negative count or version stands for null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OptimizedSerialization
{
    /// <summary>
    /// Plain values: int, bool and string (null allowed).
    /// </summary>
    public static class OptzSerializer<T>
    {
        public static void Read(BinaryReader aInput, out T aValue)
        {
            object value;
            // Any T other than int, bool or string throws NotSupportedException, including long
            // and enum types.
            if (typeof(T) == typeof(int))
                value = aInput.ReadInt32();
            else if (typeof(T) == typeof(bool))
                value = aInput.ReadBoolean();
            else if (typeof(T) == typeof(string))
                value = aInput.ReadBoolean() ? aInput.ReadString() : null;
            else
                throw new NotSupportedException("OptzSerializer cannot read " + typeof(T));
            // value was boxed from the exact type T, so this unboxing cast succeeds; for string, a
            // false flag gives a null reference.
            aValue = (T)value;
        }

        /// <summary>
        /// Has the Func&lt;BinaryReader, T&gt; shape, so OptzCollection can take it as a method
        /// group for reading items.
        /// </summary>
        internal static T Read(BinaryReader aInput)
        {
            T value;
            Read(aInput, out value);
            return value;
        }

        public static void Write(BinaryWriter aOutput, T aValue)
        {
            object value = aValue;
            // For int and bool, the boxed value's runtime type decides. Strings are checked
            // through T because a null string boxes to null and would match no is test.
            if (value is int)
                aOutput.Write((int)value);
            else if (value is bool)
                aOutput.Write((bool)value);
            else if (typeof(T) == typeof(string))
            {
                // Example: "ab" writes true, a length byte 2, then the bytes for 'a' and 'b'; null
                // writes only false.
                aOutput.Write(value != null);
                if (value != null)
                    aOutput.Write((string)value);
            }
            else
                throw new NotSupportedException("OptzSerializer cannot write " + typeof(T));
        }
    }

    /// <summary>
    /// A list of plain values: its count (-1 for null), then each value.
    /// </summary>
    public static class OptzSerializer<TList, T> where TList : ICollection<T>, new()
    {
        public static void Read(BinaryReader aInput, out TList aList)
        {
            aList = OptzCollection.Read<TList, T>(aInput, OptzSerializer<T>.Read);
        }

        public static void Write(BinaryWriter aOutput, TList aList)
        {
            OptzCollection.Write(aOutput, aList, OptzSerializer<T>.Write);
        }
    }

    /// <summary>
    /// A serializable object: its CurVersion (-1 for null), then what it writes; read back through ReadBinary with that version.
    /// </summary>
    public static class OptzSerializerClass<T> where T : IOptzSerializable, new()
    {
        public static void Read(BinaryReader aInput, out T aValue)
        {
            int version = aInput.ReadInt32();
            // A negative version means null was written and nothing follows. Otherwise a fresh T
            // reads the rest, and the object ReadBinary returns, cast to T, is the result.
            aValue = version < 0 ? default(T) : (T)new T().ReadBinary(aInput, version);
        }

        internal static T Read(BinaryReader aInput)
        {
            T value;
            Read(aInput, out value);
            return value;
        }

        public static void Write(BinaryWriter aOutput, T aValue)
        {
            // For a value-type T this test is false, so -1 is written only for null references.
            if (aValue == null)
            {
                aOutput.Write(-1);
                return;
            }
            // The version goes first so Read can pass it to ReadBinary before any field is read.
            aOutput.Write(aValue.CurVersion);
            aValue.WriteBinary(aOutput);
        }
    }

    /// <summary>
    /// A list of serializable objects.
    /// </summary>
    public static class OptzSerializerClass<TList, T> where TList : ICollection<T>, new() where T : IOptzSerializable, new()
    {
        public static void Read(BinaryReader aInput, out TList aList)
        {
            aList = OptzCollection.Read<TList, T>(aInput, OptzSerializerClass<T>.Read);
        }

        public static void Write(BinaryWriter aOutput, TList aList)
        {
            OptzCollection.Write(aOutput, aList, OptzSerializerClass<T>.Write);
        }
    }

    /// <summary>
    /// A dictionary of plain keys and serializable values.
    /// </summary>
    public static class OptzSerializerClassValue<TDict, TKey, TValue> where TDict : IDictionary<TKey, TValue>, new() where TValue : IOptzSerializable, new()
    {
        public static void Read(BinaryReader aInput, out TDict aDictionary)
        {
            aDictionary = OptzCollection.ReadPairs<TDict, TKey, TValue>(aInput, OptzSerializer<TKey>.Read, OptzSerializerClass<TValue>.Read);
        }

        public static void Write(BinaryWriter aOutput, TDict aDictionary)
        {
            OptzCollection.WritePairs(aOutput, aDictionary, OptzSerializer<TKey>.Write, OptzSerializerClass<TValue>.Write);
        }
    }

    /// <summary>
    /// A dictionary of serializable keys and plain values.
    /// </summary>
    public static class OptzSerializerClassKey<TDict, TKey, TValue> where TDict : IDictionary<TKey, TValue>, new() where TKey : IOptzSerializable, new()
    {
        public static void Read(BinaryReader aInput, out TDict aDictionary)
        {
            aDictionary = OptzCollection.ReadPairs<TDict, TKey, TValue>(aInput, OptzSerializerClass<TKey>.Read, OptzSerializer<TValue>.Read);
        }

        public static void Write(BinaryWriter aOutput, TDict aDictionary)
        {
            OptzCollection.WritePairs(aOutput, aDictionary, OptzSerializerClass<TKey>.Write, OptzSerializer<TValue>.Write);
        }
    }

    /// <summary>
    /// The layout every collection shares: its count (-1 for null), then each item.
    /// </summary>
    static class OptzCollection
    {
        internal static TCollection Read<TCollection, TItem>(BinaryReader aInput, Func<BinaryReader, TItem> aReadItem) where TCollection : ICollection<TItem>, new()
        {
            int count = aInput.ReadInt32();
            // Any negative count, not just -1, reads as null and consumes no further bytes.
            if (count < 0)
                return default(TCollection);
            // Items are added one by one; for a Dictionary<TKey,TValue>, adding a pair whose key
            // is already present throws ArgumentException.
            TCollection collection = new TCollection();
            for (int i = 0; i < count; i++)
            {
                collection.Add(aReadItem(aInput));
            }
            return collection;
        }

        internal static TDict ReadPairs<TDict, TKey, TValue>(BinaryReader aInput, Func<BinaryReader, TKey> aReadKey, Func<BinaryReader, TValue> aReadValue) where TDict : IDictionary<TKey, TValue>, new()
        {
            // Each pair is read key then value, as WritePairs writes it, so a dictionary of two
            // entries is count 2, key1, value1, key2, value2.
            return Read<TDict, KeyValuePair<TKey, TValue>>(aInput, aReader => new KeyValuePair<TKey, TValue>(aReadKey(aReader), aReadValue(aReader)));
        }

        internal static void WritePairs<TKey, TValue>(BinaryWriter aOutput, IDictionary<TKey, TValue> aDictionary, Action<BinaryWriter, TKey> aWriteKey, Action<BinaryWriter, TValue> aWriteValue)
        {
            Write(aOutput, aDictionary, (aWriter, aPair) =>
            {
                aWriteKey(aWriter, aPair.Key);
                aWriteValue(aWriter, aPair.Value);
            });
        }

        internal static void Write<TItem>(BinaryWriter aOutput, ICollection<TItem> aCollection, Action<BinaryWriter, TItem> aWriteItem)
        {
            // Example: an int list {5, 7} writes 2, 5, 7 as three 4-byte ints, an empty list
            // writes only 0, and null writes only -1.
            aOutput.Write(aCollection == null ? -1 : aCollection.Count);
            if (aCollection == null)
                return;
            // Items are written in the collection's enumeration order, and reading adds them back
            // in that same order.
            foreach (TItem item in aCollection)
            {
                aWriteItem(aOutput, item);
            }
        }
    }
}
