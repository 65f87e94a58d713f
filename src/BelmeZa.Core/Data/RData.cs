/*
 * RData names an asset or level by GUID, type name and resource or bundle name, and hands every
 * load to the IDataLoader held by Data, so a loader must be registered before target, Load or
 * LoadLevel is used. Load and LoadLevel start coroutines on the loader's MonoBehaviour. Each
 * coroutine first asks the loader whether the data is available and logs the loader's message as
 * an error when it is not. Load keeps, through Coroutine<T>, the last UnityEngine.Object the
 * loader's routine yields, and target returns it afterwards. Equality and hashing use GUID alone,
 * and the binary form is the five strings in field order at version 0.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using AllalorTools;
using BelmeZa.Logging;
using OptimizedSerialization;
using UnityEngine;

namespace BelmeZa
{
    /// <summary>
    /// A reference to one asset or level, loaded through the registered IDataLoader. Equal by GUID.
    /// </summary>
    [Serializable]
    public class RData : IOptzSerializable
    {
        static readonly TaggedLogger m_Logger = TaggedLogger.Get(typeof(RData).ToString());

        public string GUID;
        public string name;
        public string TypeName;
        public string ResourcesName;
        public string AssetBundleName;

        UnityEngine.Object m_Target;

        /// <summary>
        /// The type TypeName names, searched in every loaded assembly; null when there is none.
        /// </summary>
        public Type type
        {
            // Scans assemblies in the order the AppDomain returns them and takes the first match,
            // so TypeName must be a namespace-qualified name such as "UnityEngine.Object"; the
            // scan runs again on every get.
            get { return AppDomain.CurrentDomain.GetAssemblies().Select(aAssembly => aAssembly.GetType(TypeName)).FirstOrDefault(aType => aType != null); }
        }

        public bool TypeExists()
        {
            return type != null;
        }

        /// <summary>
        /// What Load() brought, else what the loader gives at once.
        /// </summary>
        public UnityEngine.Object target
        {
            // Until Load has stored an object, or when it found none, each get asks the loader
            // again.
            get { return m_Target ?? Data.Loader.GetResources(this); }
        }

        /// <summary>
        /// Loads the asset through the registered loader and keeps it for target.
        /// </summary>
        public Coroutine Load()
        {
            // A caller can yield the returned Coroutine to wait until the loaded object has been
            // stored.
            return Data.Loader.GetInstance().StartCoroutine(Load_Internal());
        }

        IEnumerator Load_Internal()
        {
            // When the data is unavailable, the routine ends without touching m_Target, so a
            // target loaded earlier stays.
            if (IsAvailable())
            {
                // Coroutine<T> passes every yield through and records the last UnityEngine.Object
                // among them. Waiting on load.coroutine makes Value final before it is stored. If
                // the loader yields no object, m_Target becomes null and target falls back to
                // GetResources.
                Coroutine<UnityEngine.Object> load = Data.Loader.GetInstance().StartCoroutine<UnityEngine.Object>(Data.Loader.LoadResources(this));
                yield return load.coroutine;
                m_Target = load.Value;
            }
        }

        /// <summary>
        /// Loads the level this RData names through the registered loader.
        /// </summary>
        public Coroutine LoadLevel()
        {
            return Data.Loader.GetInstance().StartCoroutine(LoadLevel_Internal());
        }

        IEnumerator LoadLevel_Internal()
        {
            if (IsAvailable())
            {
                // Yielding the loader's IEnumerator runs it as a nested coroutine, so this routine
                // ends when the level load does.
                yield return Data.Loader.LoadLevel(this);
            }
        }

        bool IsAvailable()
        {
            string message;
            // The loader fills message with the reason, and it is logged under the RData tag only
            // when the data is unavailable.
            bool available = Data.Loader.IsAvailable(this, out message);
            if (!available)
            {
                m_Logger.LogError(message);
            }
            return available;
        }

        public override bool Equals(object aOther)
        {
            RData other = aOther as RData;
            // Two RData with the same GUID are equal even if their names or bundles differ, and
            // two with null GUIDs are equal too.
            return other != null && other.GUID == GUID;
        }

        public override int GetHashCode()
        {
            // A null GUID hashes to 0, which matches Equals treating null GUIDs as equal.
            return GUID == null ? 0 : GUID.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2})", name, TypeName, GUID);
        }

        IOptzSerializable IOptzSerializable.ReadBinary(BinaryReader aInput, int aVersion)
        {
            // Reads the five strings in exactly the order WriteBinary writes them; changing one
            // order without the other shifts every later field.
            OptzSerializer<string>.Read(aInput, out GUID);
            OptzSerializer<string>.Read(aInput, out name);
            OptzSerializer<string>.Read(aInput, out TypeName);
            OptzSerializer<string>.Read(aInput, out ResourcesName);
            OptzSerializer<string>.Read(aInput, out AssetBundleName);
            return this;
        }

        void IOptzSerializable.WriteBinary(BinaryWriter aOutput)
        {
            OptzSerializer<string>.Write(aOutput, GUID);
            OptzSerializer<string>.Write(aOutput, name);
            OptzSerializer<string>.Write(aOutput, TypeName);
            OptzSerializer<string>.Write(aOutput, ResourcesName);
            OptzSerializer<string>.Write(aOutput, AssetBundleName);
        }

        /// <summary>
        /// OptzSerializerClass writes this number before the fields and passes it back to
        /// ReadBinary as aVersion when reading.
        /// </summary>
        public int CurVersion
        {
            get { return 0; }
        }
    }
}
