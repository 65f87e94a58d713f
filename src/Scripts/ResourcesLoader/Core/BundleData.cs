/*
 * Pairs an RData value with the name of a streamed scene file and serializes both as one record,
 * with RData first and then the file name.
 */
using OptimizedSerialization;

namespace BelmeZa
{
    [System.Serializable]
    public class BundleData : IOptzSerializable
    {
        public RData m_RData;
        /// <summary>
        /// Defaults to an empty string, which the parameterless and RData-only constructors keep.
        /// </summary>
        public string m_StreamedSceneFile = string.Empty;

        public BundleData()
        {

        }

        public BundleData( RData aRData )
        {
            m_RData = aRData;
        }

        public BundleData( RData aRData, string aStreamedSceneFile )
        {
            m_RData = aRData;
            m_StreamedSceneFile = aStreamedSceneFile;
        }


        /// <summary>
        /// Interface IOptzSerializable
        /// </summary>
        IOptzSerializable IOptzSerializable.ReadBinary(System.IO.BinaryReader aInput, int aVersion)
        {
            // aVersion is not consulted here. The fields are read in the same order that
            // WriteBinary writes them.
            OptzSerializerClass<RData>.Read(aInput, out m_RData);
            OptzSerializer<string>.Read(aInput, out m_StreamedSceneFile);

            return this;
        }


        /// <summary>
        /// Interface IOptzSerializable
        /// </summary>
        void IOptzSerializable.WriteBinary(System.IO.BinaryWriter aOutput)
        {
            OptzSerializerClass<RData>.Write(aOutput, m_RData);
            OptzSerializer<string>.Write(aOutput, m_StreamedSceneFile);
        }

        public int CurVersion
        {
            get
            {
                return 0;
            }
        }

    }
}
