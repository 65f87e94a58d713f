/*
 * Tests the two download steps. UpdateRData makes the assets of an index known and saves that
 * config without downloading any bundle. LoadBundle and DownloadBundles then fetch only what they
 * are asked for. A batch given to DownloadBundles is made available as a whole or not at all: if
 * one file on the server is missing or differs from the index, the intact bundles stay unavailable
 * too.
 */
using System.Collections.Generic;
using System.IO;
using BelmeZa;
using Xunit;

namespace ResourcesLoaderTests
{
    public class DownloadTests : LoaderTest
    {
        /// <summary>
        /// Asks through Data.Loader rather than m_Loader and drops the message that comes with the
        /// answer.
        /// </summary>
        bool IsAvailable(string aName)
        {
            string message;
            return Data.Loader.IsAvailable(Asset(aName), out message);
        }

        [Fact]
        public void UpdateRDataMakesTheIndexKnownNotDownloadedAndSaved()
        {
            Start().LoadConfig();
            Run(m_Loader.UpdateRData(HeroAndForest()));

            Assert.True(m_Loader.LocalConfigExist);
            Assert.False(m_Loader.IsBundleAvailable("characters/hero"));
            Assert.False(IsAvailable("Trees"));
            Assert.Null(Load(Asset("Hero")));
            // Loading an asset whose bundle is known but not downloaded leaves its target null and
            // writes this to the log.
            Assert.Contains("is not yet available", m_Log.ToString());

            // Version 2 lists only hero and removes forest. The restart below must give the same
            // answers from the saved config.
            Run(m_Loader.UpdateRData(Index(2, new List<string> { "levels/forest" }, m_Bundles[0])));
            Assert.True(IsAvailable("Trees"));

            Stop();
            Start().LoadConfig();
            Assert.True(m_Loader.LocalConfigExist);
            Assert.False(IsAvailable("Hero"));
            Assert.True(IsAvailable("Trees"));
        }

        [Fact]
        public void LoadBundleDownloadsOnlyTheBundlesOfThoseRData()
        {
            Start().LoadConfig();
            Run(m_Loader.UpdateRData(HeroAndForest()));

            // Only the bundle holding the asked RData is downloaded; forest stays unavailable
            // until Trees is asked for.
            Run(m_Loader.LoadBundle(Asset("Hero")));
            Assert.True(m_Loader.IsBundleAvailable("characters/hero"));
            Assert.False(m_Loader.IsBundleAvailable("levels/forest"));
            Assert.Equal("Hero", Load(Asset("Hero")));

            Run(m_Loader.LoadBundle(Asset("Trees")));
            Assert.True(m_Loader.IsBundleAvailable("levels/forest"));
            Assert.Equal("Trees", Load(Asset("Trees")));
        }

        void CheckHeroAndForest()
        {
            Start().LoadConfig();
            Run(m_Loader.CheckForUpdates(HeroAndForest()));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DownloadBundlesMakesTheListAvailable(bool aWithProgress)
        {
            CheckHeroAndForest();
            ResourcesLoader.BundleDownloadProgress progress = new ResourcesLoader.BundleDownloadProgress();
            int updates = 0;
            // Counts each Update event raised by the progress object during the download.
            progress.Update += () => updates++;

            // Both overloads are run so that the version without a progress object is also shown
            // to finish.
            Run(aWithProgress ? m_Loader.DownloadBundles(m_Bundles, progress) : m_Loader.DownloadBundles(m_Bundles));

            Assert.True(m_Loader.IsBundleAvailable("characters/hero", "levels/forest"));
            Assert.Equal("Forest\n", File.ReadAllText(SavedAssets + "/levels_forest-1.unity3d"));
            Assert.Equal("Trees", Load(Asset("Trees")));
            if (aWithProgress)
            {
                // Two bundles, one with a streamed scene, raise at least three updates, and the
                // ratio ends at exactly 1.
                Assert.True(updates >= 3);
                Assert.Equal(1f, progress.Ratio);
            }
        }

        [Theory]
        [InlineData("levels/forest-1.unity3d", null)]
        [InlineData("levels/forest-1.unity3d", "Desert\n")]
        [InlineData("characters/hero-1.assetbundle", "Villain\n")]
        public void DownloadBundlesWithABundleMissingOrChangedOnTheServerFinalizesNone(string aFile, string aServed)
        {
            CheckHeroAndForest();
            // Deletes or replaces one version 1 file, so the served file no longer matches the
            // size and hash listed in the index.
            ServeInstead(aFile, aServed);

            Run(m_Loader.DownloadBundles(m_Bundles));

            // The whole batch reports exactly one DownloadFailed error.
            Assert.Equal(new List<ResourcesLoader.AssetBundleError> { ResourcesLoader.AssetBundleError.DownloadFailed }, m_Errors);
            // Hero stays unavailable even in the cases where only a forest file was altered.
            Assert.False(m_Loader.IsBundleAvailable("characters/hero"));
        }
    }
}
