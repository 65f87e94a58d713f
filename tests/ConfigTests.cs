/*
 * Tests that the loader's local config survives a restart and that the bundle index keeps its
 * binary form. A saved config is read back either directly or through a coroutine, and an
 * encrypted save under the older file name is taken over. With no save, nothing is ready, and
 * BundleReset forgets what was there. The index must give the same bytes when written, read and
 * written again, while bytes that are not an index read as null.
 */
using System.Collections.Generic;
using System.IO;
using AllalorTools;
using BelmeZa;
using OptimizedSerialization;
using UnityEngine;
using Xunit;

namespace ResourcesLoaderTests
{
    public class ConfigTests : LoaderTest
    {
        /// <summary>
        /// Checks the state that updating the hero and forest bundles leaves: version 1, both
        /// bundles available, and the Hero RData known by GUID, whose Load gives "Hero".
        /// </summary>
        void AssertConfigOfHeroAndForest()
        {
            Assert.True(m_Loader.LocalConfigExist);
            Assert.True(m_Loader.AssetBundleReady);
            Assert.Equal(1, m_Loader.AssetBundleVersion);
            Assert.True(m_Loader.IsBundleAvailable("characters/hero", "levels/forest"));
            Assert.True(RDataDictionary.Contains(Asset("Hero").GUID));
            Assert.Equal("Hero", Load(Asset("Hero")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LoadConfigBringsBackWhatTheLastRunSaved(bool aAsync)
        {
            StartAndUpdate(HeroAndForest());
            // Stopping before the second Start means the config can only come from the save
            // folder, not from the loader that did the update.
            Stop();

            Start();
            // Both paths, LoadConfigAsync run as a coroutine or LoadConfig, must end in the same
            // state.
            if (aAsync)
                Run(m_Loader.StartCoroutine(m_Loader.LoadConfigAsync()));
            else
                m_Loader.LoadConfig();

            AssertConfigOfHeroAndForest();
        }

        [Fact]
        public void AnOlderEncryptedSaveIsTakenOver()
        {
            StartAndUpdate(HeroAndForest());
            Stop();
            string save = m_Persistent + "/ResourcesLoaderData_Qu.svg";
            // EncryptData.Encrypt puts the IV in front of the bytes. Deleting the plain save
            // leaves only the older encrypted file for LoadConfig to find.
            File.WriteAllBytes(m_Persistent + "/ResourcesLoader_Qu.svg", EncryptData.Encrypt(File.ReadAllBytes(save)));
            File.Delete(save);

            Start().LoadConfig();

            AssertConfigOfHeroAndForest();
            // Taking the save over removes the older file and writes the plain save again.
            Assert.False(File.Exists(m_Persistent + "/ResourcesLoader_Qu.svg"));
            Assert.True(File.Exists(save));
        }

        [Fact]
        public void WithNoSaveTheConfigIsEmpty()
        {
            Start().LoadConfig();

            Assert.False(m_Loader.LocalConfigExist);
            Assert.False(m_Loader.AssetBundleReady);
        }

        [Fact]
        public void BundleResetForgetsAllBundlesAndRData()
        {
            StartAndUpdate(HeroAndForest());

            m_Loader.BundleReset();

            Assert.False(m_Loader.LocalConfigExist);
            Assert.False(m_Loader.AssetBundleReady);
            Assert.False(m_Loader.IsBundleAvailable("characters/hero"));
        }

        /// <summary>
        /// Serves both for the expected bytes and for the read-back, so the equality at 1086 checks
        /// every field.
        /// </summary>
        static byte[] Write(AssetBundleData aIndex)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                OptzSerializerClass<AssetBundleData>.Write(writer, aIndex);
            }
            return stream.ToArray();
        }

        [Fact]
        public void AnIndexWithEveryFieldReadsBackEqual()
        {
            // Null and empty names, a null RData, a null path and a null removed bundle are edge
            // values the format must carry.
            RData scene = new RData { GUID = "g", name = "Scene", TypeName = "UnityEngine.Object", ResourcesName = null, AssetBundleName = "" };
            BundleInfos streamed = new BundleInfos("a/b-2.assetbundle", 2, 30, "md5", true, 40, "scenemd5", new List<BundleData> { new BundleData(scene, "a/b-2.unity3d"), new BundleData(null) });
            streamed.Valid = true;
            AssetBundleData index = new AssetBundleData { m_MinimumAppVersion = 3, m_BundleVersion = 7, m_RemovedBundles = new List<string> { "old/one", null } };
            index.m_AssetBundleInfos.Add(streamed);
            index.m_AssetBundleInfos.Add(new BundleInfos(null, 0, 0, null, false, 0, null));
            index.ComputeSize();
            byte[] bytes = Write(index);

            AssetBundleData read = AssetBundleData.FromBytes(bytes);

            Assert.Equal(bytes, Write(read));
            // ComputeSize runs before writing; 70 is the 30 plus 40 given to the first entry.
            Assert.Equal(70, read.m_TotalSize);
            Assert.Equal(new List<string> { "old/one", null }, read.m_RemovedBundles);
            Assert.True(read.m_AssetBundleInfos[0].Valid);
            Assert.Equal(scene, read.m_AssetBundleInfos[0].m_BundleData[0].m_RData);
            Assert.Null(read.m_AssetBundleInfos[0].m_BundleData[0].m_RData.ResourcesName);
            Assert.Null(read.m_AssetBundleInfos[0].m_BundleData[1].m_RData);
            Assert.Null(read.m_AssetBundleInfos[1].m_Path);
            Assert.Empty(read.m_AssetBundleInfos[1].m_BundleData);
        }

        [Fact]
        public void BytesThatAreNotAnIndexGiveNull()
        {
            // Text such as a server's not-found page must give null, not throw.
            Assert.Null(AssetBundleData.FromBytes(System.Text.Encoding.UTF8.GetBytes("<html>404 Not Found</html>")));
        }
    }
}
