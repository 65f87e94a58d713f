/*
 * Shared base for the loader tests. Each instance creates its own temporary root holding the
 * persistent save folder and the folder the server reads from. It points the static Application
 * paths at them, captures the console into m_Log and counts the loader's static events. Helpers
 * write bundle files and an index into the server folder and return the matching BundleInfos and
 * settings. Because the Application fields, the console, the static events and the loader instance
 * are process-wide, the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AllalorTools;
using BelmeZa;
using OptimizedSerialization;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResourcesLoaderTests
{
    /// <summary>
    /// Each test: a new save folder, a bundle folder served as file://, the loader started as the game starts it, and destroyed after.
    /// </summary>
    public abstract class LoaderTest : IDisposable
    {
        protected readonly string m_Persistent;
        protected readonly string m_Server;
        protected readonly StringWriter m_Log = new StringWriter();
        /// <summary>
        /// Holds each error reported by OnAssetBundleError, in the order it arrived.
        /// </summary>
        protected readonly List<ResourcesLoader.AssetBundleError> m_Errors = new List<ResourcesLoader.AssetBundleError>();
        protected ResourcesLoader m_Loader;
        /// <summary>
        /// Copied into each index that Index writes later, so it must be set before calling Index
        /// or HeroAndForest.
        /// </summary>
        protected int m_MinimumAppVersion;
        /// <summary>
        /// Set by HeroAndForest to the two version 1 bundles, in index order.
        /// </summary>
        protected List<BundleInfos> m_Bundles;
        protected int m_ChecksDone;
        protected int m_UpdatesBegun;
        protected int m_UpdatesEnded;

        protected LoaderTest()
        {
            // The "N" format gives 32 hex digits with no dashes, so each test gets a root of its
            // own and no files are shared.
            string root = Path.Combine(Path.GetTempPath(), "ResourcesLoaderTests", Guid.NewGuid().ToString("N"));
            m_Persistent = root + "/persistent";
            m_Server = root + "/server";
            Directory.CreateDirectory(m_Persistent);
            Application.persistentDataPath = m_Persistent;
            Application.dataPath = root + "/data";
            // Tests that need another platform overwrite this before they call Start.
            Application.platform = RuntimePlatform.LinuxPlayer;
            Console.SetOut(m_Log);
            // The events are static, so Dispose must unsubscribe the handlers or they would keep
            // counting in later tests.
            ResourcesLoader.OnAssetBundleError += OnError;
            ResourcesLoader.OnCheckForUpdatesDone += OnChecked;
            ResourcesLoader.OnBundleUpdateBegin += OnUpdateBegun;
            ResourcesLoader.OnBundleUpdateEnd += OnUpdateEnded;
        }

        void OnChecked()
        {
            m_ChecksDone++;
        }

        void OnUpdateBegun()
        {
            m_UpdatesBegun++;
        }

        void OnUpdateEnded()
        {
            m_UpdatesEnded++;
        }

        void OnError(ResourcesLoader.AssetBundleError aError, string aFile, string aMessage)
        {
            m_Errors.Add(aError);
        }

        public void Dispose()
        {
            ResourcesLoader.OnAssetBundleError -= OnError;
            ResourcesLoader.OnCheckForUpdatesDone -= OnChecked;
            ResourcesLoader.OnBundleUpdateBegin -= OnUpdateBegun;
            ResourcesLoader.OnBundleUpdateEnd -= OnUpdateEnded;
            // Destroys the loader, so the next test's Start works with a new instance.
            Stop();
        }

        protected ResourcesLoader Start()
        {
            // Each call stores ResourcesLoader.Instance in m_Loader; StartTests shows that this
            // registers the loader and its save slot.
            m_Loader = ResourcesLoader.Instance;
            return m_Loader;
        }

        /// <summary>
        /// Destroys the loader, as the end of a run does.
        /// </summary>
        protected void Stop()
        {
            if (m_Loader != null)
            {
                UnityEngine.Object.Destroy(m_Loader.gameObject);
                // Clearing the field makes a second Stop do nothing, which matters when a test
                // calls Stop before Dispose does.
                m_Loader = null;
            }
        }

        protected static void Run(Coroutine aRoutine)
        {
            // Fails the test when FrameLoop reports that the routine did not finish.
            Assert.True(FrameLoop.RunUntilDone(aRoutine, 20), "the routine did not end");
        }

        protected string SavedAssets
        {
            get { return m_Persistent + "/SavedAssets"; }
        }

        /// <summary>
        /// An RData of this test (its own GUID), of a type the engine has.
        /// </summary>
        protected RData Asset(string aName)
        {
            // The GUID adds the hash of this test's server path, so Asset("Hero") gives
            // "Hero-<hash>": equal within a test, different across tests.
            return new RData { GUID = aName + "-" + m_Server.GetHashCode(), name = aName, TypeName = "UnityEngine.Object", AssetBundleName = aName, ResourcesName = aName };
        }

        /// <summary>
        /// Serves a bundle at &lt;server&gt;/V&lt;version&gt;/&lt;path&gt; listing aContent, and its streamed scene listing aScene when given.
        /// </summary>
        protected BundleInfos Bundle(string aPath, int aVersion, string aContent, string aScene, params RData[] aData)
        {
            // For example, "levels/forest-1.assetbundle" at version 1 is written to
            // <server>/V1/levels/forest-1.assetbundle, and its scene to .../forest-1.unity3d.
            string file = m_Server + "/V" + aVersion + "/" + aPath;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] main = Encoding.UTF8.GetBytes(aContent);
            byte[] scene = Encoding.UTF8.GetBytes(aScene ?? string.Empty);
            File.WriteAllBytes(file, main);
            if (aScene != null)
            {
                File.WriteAllBytes(file.Replace(".assetbundle", ".unity3d"), scene);
            }
            // Without a scene, the scene size is 0 and its hash is empty. Sizes are byte counts of
            // the UTF-8 text, so "Hero\n" is 5.
            return new BundleInfos(aPath, aVersion, main.Length, MD5Hash.GetHash(main), aScene != null, aScene == null ? 0 : scene.Length,
                aScene == null ? string.Empty : MD5Hash.GetHash(scene), aData.Select(aRData => new BundleData(aRData)).ToList());
        }

        /// <summary>
        /// Serves aServed instead of the version 1 file aFile, or nothing for null.
        /// </summary>
        protected void ServeInstead(string aFile, string aServed)
        {
            // A missing file is no error for File.Delete, so the null case ends with no file
            // served.
            File.Delete(m_Server + "/V1/" + aFile);
            if (aServed != null)
            {
                File.WriteAllText(m_Server + "/V1/" + aFile, aServed);
            }
        }

        /// <summary>
        /// Serves the index of those bundles and gives the settings that point at it.
        /// </summary>
        protected AssetBundleSettings Index(int aVersion, List<string> aRemoved, params BundleInfos[] aBundles)
        {
            // A null removed list becomes an empty one.
            AssetBundleData index = new AssetBundleData { m_BundleVersion = aVersion, m_RemovedBundles = aRemoved ?? new List<string>(), m_MinimumAppVersion = m_MinimumAppVersion };
            index.m_AssetBundleInfos.AddRange(aBundles);
            Directory.CreateDirectory(m_Server + "/Index");
            // Every call writes the same file, so the newest Index replaces the one served before.
            using (BinaryWriter writer = new BinaryWriter(File.Create(m_Server + "/Index/AssetsBundle-WindowsStandalone.bytes")))
            {
                OptzSerializerClass<AssetBundleData>.Write(writer, index);
            }
            return new AssetBundleSettings { m_AssetsBundleRoot = "file://" + m_Server + "/Index/" };
        }

        /// <summary>
        /// Version 1: "hero" (the asset Hero) and "forest" (the asset Trees, and the streamed scene Forest), kept in m_Bundles.
        /// </summary>
        protected AssetBundleSettings HeroAndForest()
        {
            // Content sizes: Hero 5 bytes, Trees 6, Forest 7, for 18 in all.
            m_Bundles = new List<BundleInfos> { Bundle("characters/hero-1.assetbundle", 1, "Hero\n", null, Asset("Hero")),
                Bundle("levels/forest-1.assetbundle", 1, "Trees\n", "Forest\n", Asset("Trees"), Asset("Forest")) };
            return Index(1, null, m_Bundles.ToArray());
        }

        /// <summary>
        /// A game's first run: start, read the config, check, update all.
        /// </summary>
        protected void StartAndUpdate(AssetBundleSettings aSettings)
        {
            // Order matters: the config is read before the check, and the check runs before the
            // update.
            Start().LoadConfig();
            Run(m_Loader.CheckForUpdates(aSettings));
            Run(m_Loader.UpdateAllBundle());
        }

        protected string Load(RData aData)
        {
            Run(aData.Load());
            // Gives null when nothing was loaded, so tests can assert that an asset is absent.
            return aData.target == null ? null : aData.target.name;
        }
    }

    public class StartTests : LoaderTest
    {
        [Fact]
        public void InstanceRegistersTheLoaderAndItsSaveSlotAndDestroyUnregistersBoth()
        {
            ResourcesLoader loader = Start();

            Assert.Same(loader.gameObject, Data.Loader.GetInstance().gameObject);
            Assert.True(ProfileManager.Instance.IsRegistered("ResourcesLoaderData"));

            Stop();
            // After the loader is destroyed, Data.Loader is null again.
            Assert.Null(Data.Loader);
            Assert.False(ProfileManager.Instance.IsRegistered("ResourcesLoaderData"));
        }
    }
}
