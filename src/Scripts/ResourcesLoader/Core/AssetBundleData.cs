/*
 * Describes a downloadable bundle set and converts it to and from a binary form: a list of
 * BundleInfos entries plus the total size, minimum app version, bundle version and the names of
 * removed bundles. FromBytes wraps a byte array in a stream and hands it to FromStream, which
 * reads through the serializer and returns null on any exception. ReadBinary must consume the
 * fields in exactly the order WriteBinary emits them.
 */
using System.IO;
using System.Collections.Generic;
using OptimizedSerialization;

namespace BelmeZa
{
    [System.Serializable]
    public class AssetBundleData : IOptzSerializable
    {
        public System.Collections.Generic.List<BundleInfos> m_AssetBundleInfos = new System.Collections.Generic.List<BundleInfos>();

        public int m_MinimumAppVersion;
        public int m_TotalSize;
        public int m_BundleVersion;

        public System.Collections.Generic.List<string> m_RemovedBundles = new List<string>();


        public AssetBundleData()
        {

        }

        /// <summary>
        /// Sums each entry's bundle size and streamed scene size. For entries of 100+0 and 50+20
        /// the result is 170. It resets to zero first so that repeated calls don't accumulate.
        /// </summary>
        public void ComputeSize()
        {
            m_TotalSize = 0;
            for (int i = 0; i < m_AssetBundleInfos.Count; ++i)
            {
                m_TotalSize += m_AssetBundleInfos[i].m_Size + m_AssetBundleInfos[i].m_StreamedSceneSize;
            }
        }

        /// <summary>
        /// Interface IOptzSerializable
        /// </summary>
        IOptzSerializable IOptzSerializable.ReadBinary(System.IO.BinaryReader aInput, int aVersion)
        {
            OptzSerializer<int>.Read(aInput, out m_TotalSize);
            OptzSerializerClass<List<BundleInfos>, BundleInfos>.Read(aInput, out m_AssetBundleInfos);
            OptzSerializer<int>.Read(aInput, out m_MinimumAppVersion);
            OptzSerializer<int>.Read(aInput, out m_BundleVersion);

            // Data written at version 0 has no removed-bundle list, so the list is emptied rather
            // than left holding whatever it had before.
            if ( aVersion >= 1 )
            {
                OptzSerializer<List<string>, string>.Read(aInput, out m_RemovedBundles);
            }
            else
            {
                m_RemovedBundles.Clear();
            }

            return this;
        }


        /// <summary>
        /// Interface IOptzSerializable
        /// </summary>
        void IOptzSerializable.WriteBinary(System.IO.BinaryWriter aOutput)
        {
            OptzSerializer<int>.Write(aOutput, m_TotalSize);
            OptzSerializerClass<List<BundleInfos>, BundleInfos>.Write(aOutput, m_AssetBundleInfos);
            OptzSerializer<int>.Write(aOutput, m_MinimumAppVersion);
            OptzSerializer<int>.Write(aOutput, m_BundleVersion);
            // Always written, which matches the version 1 layout that CurVersion reports.
            OptzSerializer<List<string>, string>.Write(aOutput, m_RemovedBundles);
        }


        public int CurVersion
        {
            get
            {
                return 1;
            }
        }

        public static AssetBundleData FromBytes(byte[] a_Data)
        {
            AssetBundleData lAssetBundleData;
            using (MemoryStream lMemoryStream = new MemoryStream(a_Data))
            {
                using(BinaryReader lReader = new BinaryReader(lMemoryStream)) 
                {
                    lAssetBundleData = FromStream(lReader);
                }
            }
            return lAssetBundleData;
        }

        public static AssetBundleData FromStream( BinaryReader aStream )
        {
            AssetBundleData lAssetBundleData = null;
            try
            {
                // Any read failure, including truncated or malformed input, becomes a null result
                // for the caller.
                OptzSerializerClass<AssetBundleData>.Read( aStream, out lAssetBundleData );
            }
            catch(System.Exception)
            {
                return null;
            }
            return lAssetBundleData;
        }


    }
}
