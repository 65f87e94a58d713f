using System.IO;

namespace OptimizedSerialization
{
    /// <summary>
    /// A class that writes itself in binary, and reads back what any of its versions wrote.
    /// </summary>
    public interface IOptzSerializable
    {
        IOptzSerializable ReadBinary(BinaryReader aInput, int aVersion);
        void WriteBinary(BinaryWriter aOutput);
        int CurVersion { get; }
    }
}
