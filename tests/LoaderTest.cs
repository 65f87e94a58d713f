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
        protected readonly List<ResourcesLoader.AssetBundleError> m_Errors = new List<ResourcesLoader.AssetBundleError>();
        protected ResourcesLoader m_Loader;

        protected LoaderTest()
        {
            string root = Path.Combine(Path.GetTempPath(), "ResourcesLoaderTests", Guid.NewGuid().ToString("N"));
            m_Persistent = root + "/persistent";
            m_Server = root + "/server";
            Directory.CreateDirectory(m_Persistent);
            Application.persistentDataPath = m_Persistent;
            Application.dataPath = root + "/data";
            Application.platform = RuntimePlatform.LinuxPlayer;
            Console.SetOut(m_Log);
            ResourcesLoader.OnAssetBundleError += OnError;
        }

        void OnError(ResourcesLoader.AssetBundleError aError, string aFile, string aMessage)
        {
            m_Errors.Add(aError);
        }

        public void Dispose()
        {
            ResourcesLoader.OnAssetBundleError -= OnError;
            Stop();
        }

        protected ResourcesLoader Start()
        {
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
                m_Loader = null;
            }
        }

        protected static void Run(Coroutine aRoutine)
        {
            Assert.True(FrameLoop.RunUntilDone(aRoutine, 20), "the routine did not end");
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
            Assert.Null(Data.Loader);
            Assert.False(ProfileManager.Instance.IsRegistered("ResourcesLoaderData"));
        }
    }
}
