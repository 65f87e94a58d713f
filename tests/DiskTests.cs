/*
 * Tests the loader's files on disk: it reports saved bundle files whose content was changed,
 * restores them by downloading again, and removes bundles from the config and the disk. It also
 * covers a web player, where bundles become available but no file is written. Each test first
 * serves version 1 of two bundles through the LoaderTest helpers, then drives the loader's
 * coroutines to their end with Run before it asserts.
 */
using System.Collections.Generic;
using System.IO;
using AllalorTools;
using BelmeZa;
using UnityEngine;
using Xunit;

namespace ResourcesLoaderTests
{
    public class DiskTests : LoaderTest
    {
        /// <summary>
        /// Reads the coroutine's Value only after Run has driven it to its end, so the list holds
        /// the finished result.
        /// </summary>
        List<BundleInfos> CheckFileIntegrity()
        {
            Coroutine<List<BundleInfos>> check = m_Loader.CheckFileIntegrity();
            Run(check.coroutine);
            return check.Value;
        }

        [Fact]
        public void CheckFileIntegrityListsTheChangedFilesAndDownloadBundlesRepairsThem()
        {
            StartAndUpdate(HeroAndForest());
            Assert.Empty(CheckFileIntegrity());

            // Saved names swap each '/' in the path for '_', and a streamed scene is kept beside
            // its bundle with the .unity3d extension; both files are overwritten with other
            // content.
            File.WriteAllText(SavedAssets + "/characters_hero-1.assetbundle", "Villain\n");
            File.WriteAllText(SavedAssets + "/levels_forest-1.unity3d", "Desert\n");
            List<BundleInfos> changed = CheckFileIntegrity();
            // A changed scene file is reported under its bundle's .assetbundle path, so each
            // changed bundle appears once, in index order.
            Assert.Equal(new[] { "characters/hero-1.assetbundle", "levels/forest-1.assetbundle" }, changed.ConvertAll(aBundle => aBundle.m_Path));

            Run(m_Loader.DownloadBundles(changed));
            Assert.Equal("Hero\n", File.ReadAllText(SavedAssets + "/characters_hero-1.assetbundle"));
            Assert.Equal("Forest\n", File.ReadAllText(SavedAssets + "/levels_forest-1.unity3d"));
            Assert.Empty(CheckFileIntegrity());

            // A version 2 index adds a villain bundle that was never downloaded, and a bundle
            // absent from the disk does not count as changed.
            Index(2, null, m_Bundles[0], m_Bundles[1], Bundle("characters/villain-1.assetbundle", 1, "Villain\n", null, Asset("Villain")));
            Assert.Empty(CheckFileIntegrity());

            // With the served index deleted, the check fails and reports exactly one
            // CheckIntegrityFailed error.
            File.Delete(m_Server + "/Index/AssetsBundle-WindowsStandalone.bytes");
            CheckFileIntegrity();
            Assert.Equal(new List<ResourcesLoader.AssetBundleError> { ResourcesLoader.AssetBundleError.CheckIntegrityFailed }, m_Errors);
        }

        [Fact]
        public void RemovedBundlesLeaveTheConfigTheirRDataAndTheDisk()
        {
            StartAndUpdate(HeroAndForest());

            // Both overloads take the bundle path without its version suffix.
            m_Loader.RemoveBundles("characters/hero");
            m_Loader.RemoveBundles(new List<string> { "levels/forest" });
            // Saving the profile is what lets the restart below read a config without these
            // bundles.
            ProfileManager.Instance.SaveDataToFile("ResourcesLoaderData");

            Assert.Empty(Directory.GetFiles(SavedAssets));
            Assert.Null(Load(Asset("Hero")));
            Stop();
            Start().LoadConfig();
            Assert.False(m_Loader.IsBundleAvailable("characters/hero"));
            Assert.False(m_Loader.IsBundleAvailable("levels/forest"));
            Assert.False(m_Loader.AssetBundleReady);
        }

        [Fact]
        public void OnAWebPlayerBundlesBecomeAvailableAndNoFileIsWritten()
        {
            // The platform is set before Start, so the loader runs in its web player mode from the
            // beginning.
            Application.platform = RuntimePlatform.WindowsWebPlayer;
            Start().LoadConfig();
            Run(m_Loader.CheckForUpdates(HeroAndForest()));

            Run(m_Loader.DownloadBundles(m_Bundles));

            Assert.True(m_Loader.IsBundleAvailable("characters/hero", "levels/forest"));
            // The SavedAssets folder is not even created.
            Assert.False(Directory.Exists(SavedAssets));
            Assert.Equal("Hero", Load(Asset("Hero")));
        }
    }
}
