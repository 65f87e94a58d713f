using System;
using System.IO;
using BelmeZa;
using BelmeZa.Logging;
using UnityEngine;

namespace ResourcesLoaderExample
{
    /// <summary>
    /// Does the engine's part (the save folder, the frames) and a game's first calls:
    /// read the local config, check for updates, update all bundles, load one asset.
    /// Arguments: [bundle root URL, by default examples/Bundles/Index/ as file://] [save folder, by default a new temp folder]
    /// </summary>
    public static class Program
    {
        static readonly string[] m_ShippedBundles = { "characters/hero", "levels/forest" };

        public static void Main(string[] aArgs)
        {
            string bundles = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../Bundles"));
            string root = aArgs.Length > 0 ? aArgs[0] : "file://" + bundles + "/Index/";
            Application.persistentDataPath = aArgs.Length > 1 ? aArgs[1] : Directory.CreateTempSubdirectory("ResourcesLoader").FullName;
            Application.dataPath = AppContext.BaseDirectory;
            Directory.CreateDirectory(Application.persistentDataPath);
            Console.WriteLine("Save folder: " + Application.persistentDataPath);

            TaggedLogger.Get(typeof(ResourcesLoader).ToString()).m_FilterLogType = LogType.Warning;
            ResourcesLoader.OnAssetBundleError += (aError, aFile, aMessage) => Console.WriteLine("OnAssetBundleError: " + aError + " " + aFile + " " + aMessage);

            ResourcesLoader loader = ResourcesLoader.Instance;
            loader.LoadConfig();

            AssetBundleSettings settings = new AssetBundleSettings { m_AssetsBundleRoot = root };
            FrameLoop.RunUntilDone(loader.CheckForUpdates(settings));
            Console.WriteLine("Update size: " + loader.UpdateSize);

            FrameLoop.RunUntilDone(loader.UpdateAllBundle());
            Console.WriteLine("Bundle version: " + loader.AssetBundleVersion);
            foreach (string key in m_ShippedBundles)
            {
                Console.WriteLine(key + " available: " + loader.IsBundleAvailable(key));
            }

            RData hero = new RData { GUID = "6f1c2a9e-hero", name = "Hero", TypeName = "UnityEngine.Object", AssetBundleName = "Hero" };
            FrameLoop.RunUntilDone(hero.Load());
            Console.WriteLine("Loaded asset: " + (hero.target == null ? "none" : hero.target.name));

            UnityEngine.Object.Destroy(loader.gameObject);
        }
    }
}
