// A plain stand-in for the Unity engine, not Unity's code: asset bundles (UTF-8 text, one asset or scene name a line),
// scenes, and Resources (<dataPath>/Resources/<path>.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> m_Loaded = new List<AssetBundle>();
        readonly HashSet<string> m_Names;

        internal AssetBundle(byte[] aBytes)
        {
            m_Names = new HashSet<string>(Encoding.UTF8.GetString(aBytes).Split('\n').Select(aLine => aLine.Trim()).Where(aLine => aLine.Length > 0));
            m_Loaded.Add(this);
        }

        internal static bool IsLoaded(string aName)
        {
            return m_Loaded.Any(aBundle => aBundle.m_Names.Contains(aName));
        }

        /// <summary>
        /// A new instance of aType named aName when the bundle lists it, else null.
        /// </summary>
        public Object LoadAsset(string aName, Type aType)
        {
            if (!m_Names.Contains(aName))
                return null;
            Object asset = (Object)Activator.CreateInstance(aType);
            asset.name = aName;
            return asset;
        }

        public void Unload(bool aUnloadAllLoadedObjects)
        {
            m_Loaded.Remove(this);
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Reads &lt;dataPath&gt;/Resources/&lt;path&gt;.json into a new instance of aType (its public fields), null when there is none.
        /// </summary>
        public static Object Load(string aPath, Type aType)
        {
            string file = Path.Combine(Application.dataPath, "Resources", aPath + ".json");
            if (!File.Exists(file))
                return null;
            Object asset = (Object)JsonSerializer.Deserialize(File.ReadAllText(file), aType, new JsonSerializerOptions { IncludeFields = true });
            asset.name = Path.GetFileName(aPath);
            return asset;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene m_ActiveScene;

        public static Scene GetActiveScene()
        {
            return m_ActiveScene;
        }

        /// <summary>
        /// Loads a scene that a loaded AssetBundle lists; otherwise logs an error and returns null, as the engine does.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string aSceneName)
        {
            if (!AssetBundle.IsLoaded(aSceneName))
            {
                Debug.LogError("Scene '" + aSceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            m_ActiveScene = new Scene { name = aSceneName };
            return new AsyncOperation(null);
        }
    }
}
