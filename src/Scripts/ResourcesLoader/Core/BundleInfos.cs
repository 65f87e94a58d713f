/*
 * Describes one bundle: its path, version, size and MD5, an optional linked streamed scene with
 * its own size and MD5, a validity flag, and the BundleData records it contains. The list
 * constructor delegates to the field constructor and then copies the given list through
 * SetBundleDataList, which drops nulls. Binary reading and writing walk the fields in one fixed
 * order that includes the validity flag, so both methods must change together.
 */
using System.Collections.Generic;
using System.Text;
using OptimizedSerialization;

namespace BelmeZa
{
    [System.Serializable]
    public class BundleInfos : IOptzSerializable
    {
        public List<BundleData> m_BundleData = new List<BundleData>();
        public string m_Path;
        public int m_Version;
        public int m_Size;
        public string m_MD5;
        public bool m_LinkedToStreamedScene;
        public int m_StreamedSceneSize;
        public string m_SceneMD5;
        /// <summary>
        /// Not exposed as a public field but still serialized, so validity survives a write and
        /// read round trip.
        /// </summary>
        bool m_IsValid;

        public BundleInfos()
        {

        }

        public BundleInfos(string a_Path, int a_Version, int a_Size, string a_MD5, bool a_LinkedToStreamedScene, int a_StreamedSceneSize, string a_SceneMD5)
        {
            m_Path = a_Path;
            m_Version = a_Version;
            m_Size = a_Size;
            m_MD5 = a_MD5;
            m_LinkedToStreamedScene = a_LinkedToStreamedScene;
            m_StreamedSceneSize = a_StreamedSceneSize;
            m_SceneMD5 = a_SceneMD5;
            // Starts empty so that SetBundleDataList can clear and refill it.
            m_BundleData = new List<BundleData>();
        }

        public BundleInfos(string a_Path, int a_Version, int a_Size, string a_MD5, bool a_LinkedToStreamedScene, int a_StreamedSceneSize, string a_SceneMD5, List<BundleData> a_BundleDataList)
            : this(a_Path, a_Version, a_Size, a_MD5, a_LinkedToStreamedScene, a_StreamedSceneSize, a_SceneMD5)
        {
            SetBundleDataList(a_BundleDataList);
        }

        /// <summary>
        /// Replaces the contents rather than the list instance, so other holders of m_BundleData
        /// see the new entries. Null elements are left out.
        /// </summary>
        public void SetBundleDataList(List<BundleData> aBundleDataList)
        {
            m_BundleData.Clear();
            foreach (BundleData lBundleData in aBundleDataList)
            {
                if (lBundleData != null)
                {
                    m_BundleData.Add(lBundleData);
                }
            }
        }

        /// <summary>
        /// Drops the last dash-separated segment of m_Path. For "ui-main-3" the split gives three
        /// parts, the loop appends "ui-", and then the second-to-last part is added, giving
        /// "ui-main". The method expects at least one dash, because otherwise there is no
        /// second-to-last part.
        /// </summary>
        public string GetKeyName()
        {
            string lAssetKey = m_Path;
            string[] lStates = lAssetKey.Split(new string[] { "-" }, System.StringSplitOptions.None);
            StringBuilder lStringBuilder = new StringBuilder();
            for (int i = 0; i < lStates.Length - 2; ++i)
            {
                lStringBuilder.Append(lStates[i]);
                lStringBuilder.Append("-");
            }
            lStringBuilder.Append(lStates[lStates.Length-2]);
            
            return lStringBuilder.ToString();
        }

        public bool Valid
        {
            get
            {
                return m_IsValid;
            }
            set
            {
                m_IsValid = value;
            }
        }

        /// <summary>
        /// Interface IOptzSerializable
        /// </summary>
        IOptzSerializable IOptzSerializable.ReadBinary(System.IO.BinaryReader aInput, int aVersion)
        {
            OptzSerializer<string>.Read(aInput, out m_Path);
            OptzSerializer<int>.Read(aInput, out m_Version);
            OptzSerializer<int>.Read(aInput, out m_Size);
            OptzSerializer<string>.Read(aInput, out m_MD5);
            OptzSerializer<bool>.Read(aInput, out m_LinkedToStreamedScene);
            // In the stream, the validity flag sits between the scene link flag and the scene
            // size.
            OptzSerializer<bool>.Read(aInput, out m_IsValid);
            OptzSerializer<int>.Read(aInput, out m_StreamedSceneSize);
            OptzSerializer<string>.Read(aInput, out m_SceneMD5);

            // The nested BundleData list comes last, after all the scalar fields.
            OptzSerializerClass<List<BundleData>, BundleData>.Read(aInput, out m_BundleData);

            return this;
        }


        /// <summary>
        /// Interface IOptzSerializable
        /// </summary>
        void IOptzSerializable.WriteBinary(System.IO.BinaryWriter aOutput)
        {
            OptzSerializer<string>.Write(aOutput, m_Path);
            OptzSerializer<int>.Write(aOutput, m_Version);
            OptzSerializer<int>.Write(aOutput, m_Size);
            OptzSerializer<string>.Write(aOutput, m_MD5);
            OptzSerializer<bool>.Write(aOutput, m_LinkedToStreamedScene);
            OptzSerializer<bool>.Write(aOutput, m_IsValid);
            OptzSerializer<int>.Write(aOutput, m_StreamedSceneSize);
            OptzSerializer<string>.Write(aOutput, m_SceneMD5);

            OptzSerializerClass<List<BundleData>, BundleData>.Write(aOutput, m_BundleData);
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
