using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using AllalorTools;
using UnityEngine;

namespace BelmeZa
{
    /// <summary>
    /// Saves and loads the modules that register with it, each in its own file &lt;Persistent&gt;/&lt;name&gt;_Qu.svg: the module's version, then its data.
    /// </summary>
    [AllalorManager]
    public class ProfileManager : MonoSingleton<ProfileManager>
    {
        public delegate IEnumerator LoadDelegate(BinaryReader aInput, int aVersion, uint aMaxIterations);
        public delegate void SaveDelegate(BinaryWriter aOutput);

        class Module
        {
            public LoadDelegate m_Load;
            public uint m_MaxIterations;
            public SaveDelegate m_Save;
            public Action m_Reset;
            public int m_Version;
        }

        Dictionary<string, Module> m_Modules;

        protected override void Init()
        {
            m_Modules = new Dictionary<string, Module>();
        }

        /// <summary>
        /// The save folder.
        /// </summary>
        public string Persistent
        {
            get { return Application.persistentDataPath; }
        }

        public void Register(string aName, LoadDelegate aLoad, uint aMaxIterations, SaveDelegate aSave, Action aReset, int aVersion)
        {
            m_Modules[aName] = new Module { m_Load = aLoad, m_MaxIterations = aMaxIterations, m_Save = aSave, m_Reset = aReset, m_Version = aVersion };
        }

        public void Unregister(string aName)
        {
            m_Modules.Remove(aName);
        }

        public bool IsRegistered(string aName)
        {
            return m_Modules.ContainsKey(aName);
        }

        public void SaveDataToFile(string aName)
        {
            Module module = m_Modules[aName];
            Directory.CreateDirectory(Persistent);
            using (BinaryWriter writer = new BinaryWriter(File.Create(GetFilePath(aName))))
            {
                writer.Write(module.m_Version);
                module.m_Save(writer);
            }
        }

        /// <summary>
        /// Reads the module's file and runs its load to the end, or resets the module when there is no file.
        /// </summary>
        public void LoadDataFromFile(string aName)
        {
            IEnumerator load = CoroutineExtensions.Flatten(LoadDataFromFileAsync(aName));
            while (load.MoveNext())
            {
                // runs the load to its end at once
            }
        }

        public IEnumerator LoadDataFromFileAsync(string aName)
        {
            Module module = m_Modules[aName];
            if (!File.Exists(GetFilePath(aName)))
            {
                module.m_Reset();
                yield break;
            }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(GetFilePath(aName))))
            {
                yield return module.m_Load(reader, reader.ReadInt32(), module.m_MaxIterations);
            }
        }

        string GetFilePath(string aName)
        {
            return Persistent + "/" + aName + "_Qu.svg";
        }
    }
}
