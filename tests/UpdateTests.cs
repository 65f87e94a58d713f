/*
 * Tests the update cycle. CheckForUpdates reads the served index and sets UpdateSize to the bytes
 * still to fetch. UpdateAllBundle then downloads into SavedAssets, makes the bundles available and
 * keeps the new version. Further tests cover the errors reported through OnAssetBundleError,
 * failed or altered downloads, the parallel download limit, include patterns, and an index that
 * changes or removes bundles. The counts of checks and of update begin and end events come from
 * LoaderTest's handlers.
 */
using System.Collections.Generic;
using System.IO;
using BelmeZa;
using UnityEngine;
using Xunit;

namespace ResourcesLoaderTests
{
    public class UpdateTests : LoaderTest
    {
        void Check(AssetBundleSettings aSettings)
        {
            Run(m_Loader.CheckForUpdates(aSettings));
        }

        [Fact]
        public void CheckForUpdatesInItsThreeFormsReportsTheSizeOfWhatIsNew()
        {
            // The settings asset in Resources gives the same index root as HeroAndForest, for use
            // by the form of CheckForUpdates that takes no arguments.
            string root = HeroAndForest().m_AssetsBundleRoot;
            Directory.CreateDirectory(Application.dataPath + "/Resources/Settings");
            File.WriteAllText(Application.dataPath + "/Resources/Settings/Bundles.json", "{ \"m_AssetsBundleRoot\": \"" + root + "\" }");
            RData settings = new RData { GUID = "settings", name = "Bundles", TypeName = "BelmeZa.AssetBundleSettings", ResourcesName = "Settings/Bundles" };

            Start().m_DefaultSettings = settings;
            m_Loader.LoadConfig();
            Run(m_Loader.CheckForUpdates());
            // Hero "Hero\n" is 5 bytes, forest's bundle "Trees\n" 6 and its scene "Forest\n" 7.
            Assert.Equal(5 + 6 + 7, m_Loader.UpdateSize);

            Run(m_Loader.CheckForUpdates(settings));
            Assert.Equal(18, m_Loader.UpdateSize);

            Check(new AssetBundleSettings { m_AssetsBundleRoot = root });
            Assert.Equal(18, m_Loader.UpdateSize);
            // Each of the three forms raised OnCheckForUpdatesDone once.
            Assert.Equal(3, m_ChecksDone);

            // UpdateRData with null settings raises the same event, bringing the count to 4.
            Run(m_Loader.UpdateRData((AssetBundleSettings)null));
            Assert.Equal(4, m_ChecksDone);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void UpdateAllBundleDownloadsKeepsAndMarksTheBundles(int aParallelDownloads)
        {
            AssetBundleSettings settings = HeroAndForest();
            // Set on the instance that StartAndUpdate goes on to use, before any download starts.
            Start().m_ParallelDownloadNb = aParallelDownloads;

            StartAndUpdate(settings);

            Assert.Equal("Hero\n", File.ReadAllText(SavedAssets + "/characters_hero-1.assetbundle"));
            Assert.Equal("Trees\n", File.ReadAllText(SavedAssets + "/levels_forest-1.assetbundle"));
            Assert.Equal("Forest\n", File.ReadAllText(SavedAssets + "/levels_forest-1.unity3d"));
            // The Temp folder under SavedAssets exists but holds no file after the update.
            Assert.Empty(Directory.GetFiles(SavedAssets + "/Temp"));
            Assert.True(m_Loader.IsBundleAvailable("characters/hero", "levels/forest"));
            Assert.Equal(1, m_Loader.AssetBundleVersion);
            Assert.Equal(1f, m_Loader.DownloadProgress);
            // One begin and one end event for the whole update, whatever the parallel count.
            Assert.Equal((1, 1), (m_UpdatesBegun, m_UpdatesEnded));

            Check(settings);
            // Checking the same index again finds nothing new.
            Assert.Equal(0, m_Loader.UpdateSize);
        }

        [Fact]
        public void ErrorsReachOnAssetBundleErrorAndTheCheckEndsEveryTime()
        {
            AssetBundleSettings settings = HeroAndForest();
            Start();
            // Checking before LoadConfig gives ConfigurationLoading, the first error in the list
            // below.
            Check(settings);
            m_Loader.LoadConfig();
            // An index folder that does not exist and an unreachable host each give
            // DownloadFailed.
            Check(new AssetBundleSettings { m_AssetsBundleRoot = "file://" + m_Server + "/Nowhere/" });
            Check(new AssetBundleSettings { m_AssetsBundleRoot = "http://127.0.0.1:9/Index/" });
            // Pointing the index name at a bundle file gives a download that is not an index, so
            // it fails with ParsingBinaryFailed.
            Check(new AssetBundleSettings { m_AssetsBundleRoot = settings.m_AssetsBundleRoot, m_AssetsBundleName = "../V1/characters/hero-1.assetbundle" });
            // Set before HeroAndForest, so the new index asks for app version 2 and the check
            // reports DeprecatedApplication.
            m_MinimumAppVersion = 2;
            Check(HeroAndForest());

            Assert.Equal(new List<ResourcesLoader.AssetBundleError> { ResourcesLoader.AssetBundleError.ConfigurationLoading, ResourcesLoader.AssetBundleError.DownloadFailed,
                ResourcesLoader.AssetBundleError.DownloadFailed, ResourcesLoader.AssetBundleError.ParsingBinaryFailed, ResourcesLoader.AssetBundleError.DeprecatedApplication }, m_Errors);
            // All five checks end with the done event, failed ones included.
            Assert.Equal(5, m_ChecksDone);
        }

        [Theory]
        [InlineData("levels/forest-1.unity3d", null)]
        [InlineData("levels/forest-1.unity3d", "Desert\n")]
        [InlineData("characters/hero-1.assetbundle", "Villain\n")]
        public void ABundleMissingOrChangedOnTheServerFailsAndStaysUnavailable(string aFile, string aServed)
        {
            AssetBundleSettings settings = HeroAndForest();
            ServeInstead(aFile, aServed);

            StartAndUpdate(settings);

            Assert.Contains(ResourcesLoader.AssetBundleError.DownloadFailed, m_Errors);
            // Hero stays unavailable even when only a forest file was altered.
            Assert.False(m_Loader.IsBundleAvailable("characters/hero"));
            Assert.False(m_Loader.IsBundleAvailable("levels/forest"));
        }

        [Fact]
        public void AnUpdateQueuedAfterAFailedDownloadLeavesTheFailure()
        {
            AssetBundleSettings settings = HeroAndForest();
            ServeInstead("levels/forest-1.unity3d", null);
            Start().LoadConfig();
            Check(settings);

            Coroutine first = m_Loader.UpdateAllBundle();
            // Runs single frames until the first failure is reported, so the second update is
            // queued while the first is still running.
            while (m_Errors.Count == 0)
            {
                FrameLoop.RunFrame();
            }
            Run(m_Loader.UpdateAllBundle());

            // The first update must be run to its end as well; forest stays unavailable after
            // both.
            Run(first);
            Assert.False(m_Loader.IsBundleAvailable("levels/forest"));
        }

        [Fact]
        public void AStreamedSceneDoesNotLiftTheParallelDownloadLimit()
        {
            AssetBundleSettings settings = Index(1, null, Bundle("levels/forest-1.assetbundle", 1, "Trees\n", "Forest\n", Asset("Trees")),
                Bundle("characters/hero-1.assetbundle", 1, "Hero\n", null, Asset("Hero")), Bundle("characters/villain-1.assetbundle", 1, "Villain\n", null, Asset("Villain")));

            StartAndUpdate(settings);

            int ongoing = 0;
            int most = 0;
            foreach (string line in m_Log.ToString().Split('\n'))
            {
                // Each logged start adds one running download and each completion line takes one
                // away, so most ends as the highest number of downloads at once.
                ongoing += line.Contains("Starting download of file") ? 1 : line.Contains("m_WWWRequest.isDone") ? -1 : 0;
                most = System.Math.Max(most, ongoing);
            }
            // The streamed scene starts with its bundle, the next bundle then waits for both.
            Assert.Equal(2, most);
            Assert.True(m_Loader.IsBundleAvailable("levels/forest", "characters/hero", "characters/villain"));
        }

        [Fact]
        public void IncludePatternsSelectTheBundles()
        {
            AssetBundleSettings settings = HeroAndForest();
            // The pattern "^characters/" keeps hero only, so the update size is its 5 bytes.
            settings.m_IncludedAssetbundles.Add("^characters/");

            StartAndUpdate(settings);

            Assert.Equal(5, m_Loader.UpdateSize);
            Assert.True(m_Loader.IsBundleAvailable("characters/hero"));
            Assert.False(m_Loader.IsBundleAvailable("levels/forest"));
        }

        [Fact]
        public void ANewIndexUpdatesOnlyTheChangedBundlesAndRemovesTheRemovedOnes()
        {
            StartAndUpdate(HeroAndForest());
            BundleInfos forest = m_Bundles[1];
            // Hero version 2 is "Hero\nCape\n", 10 bytes. Forest is the same BundleInfos as
            // before, so it adds nothing to the update.
            AssetBundleSettings settings = Index(2, null, Bundle("characters/hero-2.assetbundle", 2, "Hero\nCape\n", null, Asset("Hero")), forest);

            Check(settings);
            Assert.Equal(10, m_Loader.UpdateSize);
            Run(m_Loader.UpdateAllBundle());

            Assert.Equal("Hero\nCape\n", File.ReadAllText(SavedAssets + "/characters_hero-2.assetbundle"));
            Assert.Equal(2, m_Loader.AssetBundleVersion);
            Assert.True(m_Loader.IsBundleAvailable("characters/hero", "levels/forest"));

            // Version 3 lists forest as removed, so the update deletes both of its saved files.
            Check(Index(3, new List<string> { "levels/forest" }, forest));
            Run(m_Loader.UpdateAllBundle());

            Assert.False(m_Loader.IsBundleAvailable("levels/forest"));
            Assert.False(File.Exists(SavedAssets + "/levels_forest-1.assetbundle"));
            Assert.False(File.Exists(SavedAssets + "/levels_forest-1.unity3d"));
        }
    }
}
