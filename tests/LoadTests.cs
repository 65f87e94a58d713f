/*
 * Tests how assets and levels are loaded after a full update. Each asset comes from its bundle, or
 * from Resources when it has no bundle name. A level comes from a bundle's streamed scene, or
 * otherwise from the SceneManager. The tests also cover how long a bundle stays open: OpenBundle
 * calls are counted against CloseBundle calls, and a loaded bundle stays open for
 * m_DefaultOpenTimer. Assertions rely on the log captured in m_Log.
 */
using System.Collections;
using System.IO;
using BelmeZa;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ResourcesLoaderTests
{
    public class LoadTests : LoaderTest
    {
        /// <summary>
        /// Part of the log line written when an asset's target is read while its bundle is closed.
        /// </summary>
        const string NOT_OPENED = "without having the assetbundle opened";

        [Fact]
        public void AnAssetLoadsFromItsBundleOrFromResources()
        {
            StartAndUpdate(HeroAndForest());
            // Resources lives under Application.dataPath, which LoaderTest points at the test's
            // own folder.
            Directory.CreateDirectory(Application.dataPath + "/Resources/Props");
            File.WriteAllText(Application.dataPath + "/Resources/Props/Lamp.json", "{}");

            Assert.Equal("Hero", Load(Asset("Hero")));
            // This RData has no AssetBundleName, so it loads "Props/Lamp" from Resources and its
            // name comes from the file, Lamp.json.
            Assert.Equal("Lamp", Load(new RData { GUID = "lamp", name = "Lamp", TypeName = "UnityEngine.Object", ResourcesName = "Props/Lamp" }));
        }

        [Fact]
        public void ALevelLoadsFromItsStreamedSceneOrGoesToTheSceneManager()
        {
            StartAndUpdate(HeroAndForest());

            Run(Asset("Forest").LoadLevel());
            Assert.Equal("Forest", SceneManager.GetActiveScene().name);
            // Loading Forest directly by name through the SceneManager gives null, so the active
            // scene above came from the bundle.
            Assert.Null(SceneManager.LoadSceneAsync("Forest"));

            // Menu has no bundle name, so the loader hands it to the SceneManager, which fails and
            // logs.
            Run(new RData { GUID = "menu", name = "Menu", TypeName = "UnityEngine.Object" }.LoadLevel());
            Assert.Contains("Scene 'Menu' couldn't be loaded", m_Log.ToString());
        }

        [Fact]
        public void ABundleClosesWithItsLastCloseBundle()
        {
            StartAndUpdate(HeroAndForest());

            Assert.NotNull(m_Loader.OpenBundle("characters/hero"));
            // Opens are counted: after two OpenBundle calls, the first CloseBundle keeps the
            // bundle open and only the second closes it.
            Assert.NotNull(m_Loader.OpenBundle("characters/hero"));
            m_Loader.CloseBundle("characters/hero");
            // A new Asset("Hero") has the same GUID as the loaded one, so it sees the same loaded
            // target.
            Assert.Equal("Hero", Asset("Hero").target.name);
            m_Loader.CloseBundle("characters/hero");
            Assert.Null(Asset("Hero").target);
            Assert.Contains(NOT_OPENED, m_Log.ToString());

            Assert.Null(m_Loader.OpenBundle("characters/villain"));
            Assert.Contains("This Bundle does not exist : characters/villain", m_Log.ToString());

            // Version 2 of forest is in the index but not downloaded, so it cannot be opened.
            Run(m_Loader.UpdateRData(Index(2, null, Bundle("levels/forest-2.assetbundle", 2, "Trees\n", "Forest\n", Asset("Trees")))));
            Assert.Null(m_Loader.OpenBundle("levels/forest"));
            Assert.Contains("The Bundle levels/forest is not yet made available", m_Log.ToString());
        }

        static IEnumerator Wait(float aSeconds)
        {
            yield return new WaitForSeconds(aSeconds);
        }

        [Fact]
        public void ALoadedBundleStaysOpenForTheDefaultOpenTimer()
        {
            StartAndUpdate(HeroAndForest());
            // At 0.3 seconds, the 1.2 second wait below is four times the timer.
            m_Loader.m_DefaultOpenTimer = 0.3f;

            Assert.Equal("Hero", Load(Asset("Hero")));
            Assert.Equal("Hero", Asset("Hero").target.name);

            Run(m_Loader.StartCoroutine(Wait(1.2f)));
            Assert.Null(Asset("Hero").target);
            Assert.Contains(NOT_OPENED, m_Log.ToString());
        }
    }
}
