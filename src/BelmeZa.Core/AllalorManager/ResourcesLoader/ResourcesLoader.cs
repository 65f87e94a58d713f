/*
 * Downloads, checks, stores and opens Unity asset bundles, and decides for each RData whether it
 * loads from a bundle or from Resources. LoadConfig reads the saved bundle table through
 * ProfileManager. CheckForUpdates and UpdateRData fetch the remote index and pass it to
 * ReadNewConfig, which either queues changed bundles in m_OldUpdateWayContent or writes their
 * infos straight into the table. UpdateAllBundle, LoadBundle and DownloadBundles download bundles
 * into a temp folder, and FinalizeUpdate then moves them to the saved folder, marks them valid and
 * saves. m_BundlesInfo (bundle key to info) and m_ResourcesInfos (RData to bundle key) are the
 * shared state that InternalLoader reads on every load. Opened bundles are reference counted in
 * m_OpenedBundles, and a per-key timer can keep them loaded a little longer.
 */
using OptimizedSerialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelmeZa;
using BelmeZa.Logging;
using AllalorTools;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BelmeZa
{
    /// <summary>
    /// Classe qui s'occupe de la gestion des assets bundles ( Download, Loading) via les méthodes et enum.
    /// </summary>
    [AllalorManager]
    public class ResourcesLoader : MonoSingleton<ResourcesLoader>
    {
        /// <summary>
        /// Suffix added to a bundle key to name the m_BundlesInfo entry of the separate .unity3d
        /// bundle that holds its streamed scene: key "levels/a" gets a second entry
        /// "levels/a_StreamedScene". LoadBundle strips the suffix again to reach the main entry.
        /// </summary>
        private const string STREAMED_SCENE_TAG = "_StreamedScene";
        /// <summary>
        /// Name under which ProfileManager registers, loads and saves the bundle tables. It is also
        /// the base of the file name that DecryptSavedFile writes.
        /// </summary>
        private const string DATA_FILE_NAME = "ResourcesLoaderData";
        /// <summary>
        /// Version passed to ProfileManager with the save callbacks. BundleSave writes the version
        /// 1 layout, and BundleLoadAsync also accepts version 0 data, which has no last-read path.
        /// </summary>
        private const int SERIALIZE_VERSION = 1;

        /// <summary>
        /// Static logger tagged with the full class name, so every instance logs under one tag.
        /// </summary>
        private static TaggedLogger m_Logger = TaggedLogger.Get(typeof(ResourcesLoader).ToString());
        
        /// <summary>
        /// Error kinds passed as the first argument of OnAssetBundleError through
        /// LogAssetBundleError.
        /// </summary>
        public enum AssetBundleError
        {
            DownloadFailed,
            ParsingBinaryFailed,
            NotEnoughDiskSpace,
            WritingAssetBundleFailed,
            OpenAssetBundleFailed,
            DeprecatedApplication,
            Md5NotMatching,
            AddingError,
            ConfigurationLoading,
            CheckIntegrityFailed,
        }

        /// <summary>
        /// Seconds CheckForUpdates_Internal waits for the index request before reporting a
        /// DownloadFailed timeout. The wait is summed from Time.deltaTime, so it follows scaled
        /// game time and counts from the start of the request, not from the last received byte.
        /// </summary>
        public float m_DownloadInnactivityTimeout = 20;

        /// <summary>
        /// Cap on queued downloads in UpdateAllBundle_Internal, which waits while
        /// m_ParallelDownloads.Count is at or above this value. With 1, each bundle must be
        /// finished and removed by CheckParallelDownload before the next is queued. Values below 1
        /// keep that wait going until m_UpdateFailed is set.
        /// </summary>
        public int m_ParallelDownloadNb = 1;

        /// <summary>
        /// In-flight downloads: UpdateAllBundle_Internal adds entries, and CheckParallelDownload
        /// removes each one once its request is done or has errored.
        /// </summary>
        private List<ParallelDownload> m_ParallelDownloads = new List<ParallelDownload>();

        /// <summary>
        /// Links one request to the temp file it will be written to, to the bundle info whose MD5
        /// and size check and count it, and to the update content whose m_DownloadProgress it
        /// increases.
        /// </summary>
        private class ParallelDownload
        {
            public UnityWebRequest m_WWWRequest;
            public string m_FullPath;
            public BundleInfos m_BundleInfos;
            public AssetbundleUpdateContent m_AssetbundleUpdate;
        }

        /// <summary>
        /// Set by CheckParallelDownload on the first errored or MD5-mismatching download and reset
        /// at the start of each update run. While set, the download loops stop waiting,
        /// FinalizeUpdate is skipped and CheckParallelDownload exits.
        /// </summary>
        bool m_UpdateFailed;
        /// <summary>
        /// RData whose target, cast to AssetBundleSettings, becomes the current settings when
        /// CheckForUpdates or UpdateRData run without settings.
        /// </summary>
        public RData m_DefaultSettings;

        /// <summary>
        /// The current .settings are the Settings you want to actively update/open
        /// </summary>
        protected AssetBundleSettings m_CurrentSettings;

        /// <summary>
        /// Bundle set version, saved and loaded with the profile data and replaced by
        /// m_BundleVersionToUpdate when a queued update finalizes.
        /// </summary>
        protected int m_BundleVersion;        
        /// <summary>
        /// Seconds a bundle opened by LoadDataFromBundle stays in m_OpenedBundlesTimer. Until that
        /// runs out, CloseBundle leaves it loaded even at zero requests.
        /// </summary>
        public float m_DefaultOpenTimer = 10;
        /// <summary>
        /// Final bundle folder, set in InitFileWriter. GetAssetBundleDiskPosition and
        /// CheckFileIntegrity_Internal build file paths from it.
        /// </summary>
        protected string m_DirectoryOutput   = string.Empty;
        /// <summary>
        /// Temp folder that downloads are written to before FinalizeUpdate moves them into
        /// m_DirectoryOutput.
        /// </summary>
        protected string m_DirectoryTmpOutput = string.Empty;        
        /// <summary>
        /// Root URL of the last index that parsed. When it equals the current root and
        /// m_ForceConfigDownload is false, CheckForUpdates_Internal skips the network request. It
        /// is saved with the profile data.
        /// </summary>
        protected string m_LastBundleReadPath = string.Empty;

        /// <summary>
        /// Reverse index from bundle key to the RData the saved table had for it, rebuilt by
        /// BundleLoadAsync. UpdateResourcesInfos uses it to find RData a bundle no longer holds and
        /// drop them. FinalizeUpdate sets it to null, and after that no stale RData are dropped
        /// until the next load rebuilds it.
        /// </summary>
        Dictionary<string, List<RData>> m_ExistingResourcesLookup;

        /// <summary>
        /// key is the path relative to root
        /// </summary>
        Dictionary<string, BundleInfos> m_BundlesInfo = new Dictionary<string, BundleInfos>();

        /// <summary>
        /// key is the RData
        /// </summary>
        Dictionary<RData, string> m_ResourcesInfos = new Dictionary<RData, string>();
        
        /// <summary>
        /// Index request of CheckForUpdates_Internal, kept in a field and disposed at the end of
        /// its success path.
        /// </summary>
        UnityWebRequest m_Request;

        /// <summary>
        /// Bundle have to be present in the dictionary to be open, albeit they may be null
        /// </summary>
        readonly Dictionary<string, OpenedBundle> m_OpenedBundles = new Dictionary<string, OpenedBundle>();
        /// <summary>
        /// Remaining seconds per bundle key. CloseBundle does not unload a key that is in here,
        /// CloseBundleForTime counts these values down, and TryCloseBundle unloads the bundle when
        /// its time is up.
        /// </summary>
        readonly Dictionary<string, float> m_OpenedBundlesTimer = new Dictionary<string, float>();

        /// <summary>
        /// If set to false, we will stop checking after reading Local Config
        /// </summary>
        public bool m_ForceConfigDownload = true;

        /// <summary>
        /// Set only by LoadConfig and LoadConfigAsync. CheckForUpdates_Internal refuses to contact
        /// the server until it is true, so that the remote index is not merged into empty tables.
        /// </summary>
        bool m_ConfigLoaded;

        /// <summary>
        /// Component added next to this one in Init and registered with Data. Through it, RData
        /// loads are routed here.
        /// </summary>
        InternalLoader m_Loader;

        /// <summary>
        /// Store all asset bundle data that need update
        /// </summary>
        AssetbundleUpdateContent m_OldUpdateWayContent;

        //proper directory
        protected IAssetBundleWriter m_FileWriter;

        /// <summary>
        /// Handle of the update run that holds the download slot. While it is not null, other
        /// queued runs keep waiting. It is set back to null when the run ends, on success, failure
        /// or lack of disk space.
        /// </summary>
        Coroutine m_CurentDownloadCoroutine;

        /// <summary>
        /// Pairs a started update coroutine with the id it was given, so each run can tell when it
        /// has reached the head of m_PendingRoutines.
        /// </summary>
        class PendingRoutine
        {
            public readonly Coroutine m_Routine;
            public readonly int m_RoutineId;

            public PendingRoutine(int aHash, Coroutine aRoutine)
            {
                m_RoutineId = aHash;
                m_Routine = aRoutine;
            }
        }

        /// <summary>
        /// First-in, first-out queue of update runs. Each run waits until its own entry is at the
        /// head and no run is current, so runs execute one at a time in the order they were
        /// started.
        /// </summary>
        readonly Queue<PendingRoutine> m_PendingRoutines = new Queue<PendingRoutine>();

        /// <summary>
        /// Me could maintain a list of multiple BundleDownloadProgress objects and track them from ResourcesLoader for more complexe download orders
        /// But this will do the job for now...
        /// </summary>
        public class BundleDownloadProgress
        {
            /// <summary>
            /// Raised by SetProgression after each progress change, so a UI can read Ratio.
            /// </summary>
            public event Action Update;

            public int TotalDownload { get; private set; } // in octets
            public int CurrentProgress { get; private set; }  // in octets

            /// <summary>
            /// Information getter property
            /// </summary>
            public float Ratio
            {
                // Bytes done over bytes expected: 500 of 2000 gives 0.25. With a total of zero it
                // returns 1, so an empty download reads as complete.
                get
                {
                    if (TotalDownload != 0)
                        return CurrentProgress / ((float)TotalDownload);
                    else
                        return 1.0f;
                }
            }

            public BundleDownloadProgress()
            {
                TotalDownload = 0;
                CurrentProgress = 0;
            }

            /// <summary>
            /// Internal init, will be overwritten by ResourcesLoaders
            /// </summary>
            /// <param name="aBundleList"></param>
            internal void Init(ICollection<BundleInfos> aBundleList)
            {
                // A null or empty list sets both counters to zero, so Ratio then reports 1.
                if (aBundleList == null || aBundleList.Count == 0)
                {
                    TotalDownload = 0;
                    CurrentProgress = 0;
                    return;
                }

                // Each bundle adds its size, plus its scene size when a streamed scene is linked.
                // Sizes 1000 and 4000 with a linked scene add 5000.
                foreach (BundleInfos bundle in aBundleList)
                {
                    TotalDownload += bundle.m_Size + (bundle.m_LinkedToStreamedScene ? bundle.m_StreamedSceneSize : 0);
                }

                CurrentProgress = 0;
            }

            /// <summary>
            /// Internal progression setter, will be overwritten by ResourcesLoader
            /// </summary>
            /// <param name="aBytes"></param>
            internal void SetProgression(int aBytes)
            {
                // Takes an absolute byte count, not an increment. DownloadBundles_Internal passes
                // the bytes done before the current file plus that file's fraction.
                CurrentProgress = aBytes;
                if (Update != null)
                {
                    Update();
                }
            }
        }
        
        /// <summary>
        /// Arguments are the error kind, the file or URL concerned and a message.
        /// LogAssetBundleError logs instead when no handler is attached.
        /// </summary>
        public static event Action<AssetBundleError, string, string> OnAssetBundleError;
        /// <summary>
        /// Raised on each exit path of CheckForUpdates_Internal, including a missing config,
        /// timeouts, request errors and a skipped download, so a listener cannot tell success from
        /// failure by this event alone.
        /// </summary>
        public static event Action OnCheckForUpdatesDone;
        /// <summary>
        /// Raised once an update run reaches the head of the queue, before the disk space check.
        /// </summary>
        public static event Action OnBundleUpdateBegin;
        /// <summary>
        /// Raised at the end of every update run that began, even one stopped by a failed download
        /// or by lack of disk space.
        /// </summary>
        public static event Action OnBundleUpdateEnd;
        /// <summary>
        /// Raised by PreLoadAllBundle_Internal after it has rebuilt m_ResourcesInfos.
        /// </summary>
        public static event Action OnBundleLoadEnd;

        /// <summary>
        /// Reports an asset bundle error to the OnAssetBundleError listeners, or logs it when nobody is listening.
        /// </summary>
        /// <param name="aErrorType">The kind of error.</param>
        /// <param name="aFile">The file or url concerned.</param>
        /// <param name="aMessage">The error message.</param>
        internal void LogAssetBundleError(AssetBundleError aErrorType, string aFile, string aMessage)
        {
            // With no handler attached, the error is logged so that it is not lost.
            if (OnAssetBundleError != null)
                OnAssetBundleError(aErrorType, aFile, aMessage);
            else
                m_Logger.LogError("An Asset bundle failed with error [" + aErrorType + "](" + aFile + ") and message [" + aMessage + "], but nobody is listening for OnAssetBundleError.");
        }

        /// <summary>
        /// The InternalLoader is created and bound before Data gets it, and the file writer and
        /// folders are set before ProfileManager gets the load, save and reset callbacks, so a
        /// profile load that follows can already build disk paths.
        /// </summary>
        protected override void Init()
        {
            //Add a new resource loader for Bundle details
            m_Loader = gameObject.AddComponent<InternalLoader>();
            m_Loader.Init(this);

            m_ExistingResourcesLookup = new Dictionary<string, List<RData>>();
            Data.RegisterDataLoader(m_Loader);

            InitFileWriter();

            ProfileManager.InstanceQuick.Register(DATA_FILE_NAME, BundleLoadAsync, 100, BundleSave, BundleReset, SERIALIZE_VERSION);
        }

        /// <summary>
        /// Unregisters from ProfileManager and Data before the base teardown, so that neither calls
        /// back into a destroyed instance.
        /// </summary>
        protected void OnDestroy()
        {
            ProfileManager.InstanceQuick.Unregister(DATA_FILE_NAME);
            Data.UnRegisterDataLoader(m_Loader);
            base.OnDestroy();
        }

        /// <summary>
        /// The IDataLoader that Data uses. Every call first looks up the RData in m_ResourcesInfos:
        /// RData found there go through bundle methods, and all others go to Resources.Load or
        /// SceneManager.
        /// </summary>
        internal class InternalLoader : MonoBehaviour, IDataLoader
        {
            ResourcesLoader m_ResourcesLoader;
            public void Init(ResourcesLoader aLoader)
            {
                m_ResourcesLoader = aLoader;
            }

            public MonoBehaviour GetInstance()
            {
                return this;
            }

            /// <summary>
            /// For a bundled RData, runs LoadDataFromBundle as a typed coroutine, waits for it,
            /// then yields the loaded object as the final value the caller reads. Otherwise it
            /// yields the result of Resources.Load directly.
            /// </summary>
            public IEnumerator LoadResources(RData aData)
            {
                if (m_ResourcesLoader.m_ResourcesInfos.ContainsKey(aData))
                {
                    Coroutine<UnityEngine.Object> loadResourcesFromBundle = this.StartCoroutine<UnityEngine.Object>(m_ResourcesLoader.LoadDataFromBundle(aData));
                    yield return loadResourcesFromBundle.coroutine;
                    yield return loadResourcesFromBundle.Value;
                }
                else
                    yield return Resources.Load(aData.ResourcesName, aData.type);
            }

            /// <summary>
            /// Bundled scenes go through LoadStreamedLevel, which opens the matching _StreamedScene
            /// bundle first. Scenes that are not bundled load by RData name from the build.
            /// </summary>
            public IEnumerator LoadLevel(RData aData)
            {
                if (m_ResourcesLoader.m_ResourcesInfos.ContainsKey(aData))
                {
                    yield return this.StartCoroutineAdvanced(m_ResourcesLoader.LoadStreamedLevel(aData));
                }
                else
                    yield return SceneManager.LoadSceneAsync(aData.name);
            }

            /// <summary>
            /// Synchronous load. For a bundled RData, it only returns an object when the bundle is
            /// already open and its WWW is done (see GetDataFromBundle).
            /// </summary>
            public UnityEngine.Object GetResources(RData aData)
            {
                if (m_ResourcesLoader.m_ResourcesInfos.ContainsKey(aData))
                    return m_ResourcesLoader.GetDataFromBundle(aData);
                return Resources.Load(aData.ResourcesName, aData.type);
            }

            /// <summary>
            /// RData absent from m_ResourcesInfos count as available because Resources serves them.
            /// Bundled RData are available only when their bundle entry is Valid. The lookup of
            /// m_BundlesInfo assumes that the mapped key exists, and a Dictionary indexer throws
            /// KeyNotFoundException when it does not.
            /// </summary>
            public bool IsAvailable(RData aData, out string aErrorMessage)
            {
                bool inBundle = m_ResourcesLoader.m_ResourcesInfos.ContainsKey(aData);
                if (!inBundle)
                {
                    aErrorMessage = null;
                    return true;
                }

                bool valid = m_ResourcesLoader.m_BundlesInfo[m_ResourcesLoader.m_ResourcesInfos[aData]].Valid;
                if (valid)
                {
                    aErrorMessage = null;
                    return true;
                }

                aErrorMessage = string.Format("The Data {0} is not yet available, did you check for updates and download the Assetbundle {1} ?", aData, m_ResourcesLoader.m_ResourcesInfos[aData]);
                return false;
            }
        }

        /// <summary>
        /// Obtains the asset for the specified id. If the asset has not yet been downloaded than it will return immediately.
        /// </summary>
        /// <param name="aData">The identifier for the asset.</param>
        private IEnumerator LoadDataFromBundle(RData aData)
        {
            WWW www = OpenBundleForTime(m_ResourcesInfos[aData], m_DefaultOpenTimer);

            if (www != null)
            {
                yield return www;

                // The asset load is yielded last so that the typed Coroutine wrapper in
                // InternalLoader.LoadResources takes it as the value. On a WWW error nothing is
                // yielded and the value stays unset.
                if (string.IsNullOrEmpty(www.error) && www.isDone)
                {
                    yield return www.assetBundle.LoadAsset(aData.AssetBundleName, aData.type);
                }
            }
            // Balances the OpenBundle call above. On a null WWW, no entry was added, and
            // CloseBundle ignores the key.
            CloseBundle(m_ResourcesInfos[aData]);
        }

        /// <summary>
        /// Obtains the asset for the specified id. If the asset has not yet been downloaded than it will return immediately.
        /// </summary>
        /// <param name="aData">The identifier for the asset.</param>
        private UnityEngine.Object GetDataFromBundle(RData aData)
        {
            // Works only when someone already holds the bundle open. OpenBundle then only
            // increases its request count, and the CloseBundle calls below undo that, so the
            // caller's own open request still keeps it loaded.
            if (m_OpenedBundles.ContainsKey(m_ResourcesInfos[aData]))
            {
                WWW www = OpenBundle(m_ResourcesInfos[aData], m_BundlesInfo[m_ResourcesInfos[aData]].m_Version);
                // No waiting happens here: a WWW that is still downloading counts as failure and
                // falls through to the error log.
                if (www.isDone && string.IsNullOrEmpty(www.error))
                {
                    UnityEngine.Object toReturn = www.assetBundle.LoadAsset(aData.AssetBundleName, aData.type);
                    CloseBundle(m_ResourcesInfos[aData]);
                    return toReturn;
                }
                CloseBundle(m_ResourcesInfos[aData]);
            }
            
            // Reached when the bundle was not open or its WWW was not finished or had errored. The
            // method then returns null.
            m_Logger.LogError("You are trying to .target a resources in an AssetBundle without having the assetbundle opened before or the resources in the caching system.\n" +
                                      "Try to use .Load() on your RData before the .target or keep your assetbundle open with ResourcesLoader.Instance.OpenBundle()\n" +
                                      "Resource : " + aData + "\nassetbundle : " + m_ResourcesInfos[aData]);
            return null;
        }

        /// <summary>
        /// m_BundlesInfo data are empty or are loaded
        /// This check does NOT verify the validity/version of what is loaded
        /// </summary>
        public bool LocalConfigExist
        {
            get { return m_BundlesInfo.Count > 0; }
        }

        /// <summary>
        /// At least one asset bundle is set and ready
        /// This check does NOT verify the validity/version of what is loaded
        /// </summary>
        public bool AssetBundleReady
        {
            get { return m_ResourcesInfos.Count > 0; }
        }

        /// <summary>
        /// Bytes of all queued bundles as summed by AddBundleToUpdate, scene size included. It is 0
        /// when nothing was queued.
        /// </summary>
        public int UpdateSize
        {
            get
            {
                if (m_OldUpdateWayContent == null)
                    return 0;
                return m_OldUpdateWayContent.m_UpdateSize;
            }
        }

        /// <summary>
        /// Fraction of queued bytes already downloaded: 3000 of 12000 gives 0.25.
        /// CheckParallelDownload raises the numerator, and UpdateAllBundle resets it to 0.
        /// </summary>
        public float DownloadProgress
        {
            get
            {
                if (m_OldUpdateWayContent == null)
                    return 0;
                return m_OldUpdateWayContent.m_DownloadProgress / (float)m_OldUpdateWayContent.m_UpdateSize;
            }
        }

        public int AssetBundleVersion
        {
            get
            {
                return m_BundleVersion;
            }
        }

        /// <summary>
        /// ProfileManager reset callback. It replaces both tables with empty ones and leaves
        /// m_BundleVersion and the reverse index as they are.
        /// </summary>
        public void BundleReset()
        {
            m_BundlesInfo = new Dictionary<string, BundleInfos>();
            m_ResourcesInfos = new Dictionary<RData, string>();
        }

        /// <summary>
        /// Write order: version, last-read root, bundle table, resource table. BundleLoadAsync must
        /// read in the same order, so any new field must be added to both at the same place, with
        /// SERIALIZE_VERSION raised.
        /// </summary>
        void BundleSave(BinaryWriter aOutStrm)
        {
            OptimizedSerialization.OptzSerializer<int>.Write(aOutStrm, m_BundleVersion);
            OptimizedSerialization.OptzSerializer<string>.Write(aOutStrm, m_LastBundleReadPath);

            OptimizedSerialization.OptzSerializerClassValue<Dictionary<string, BundleInfos>, string, BundleInfos>.Write(aOutStrm, m_BundlesInfo);
            OptimizedSerialization.OptzSerializerClassKey<Dictionary<RData, string>, RData, string>.Write(aOutStrm, m_ResourcesInfos);
        }

        /// <summary>
        /// ProfileManager load callback. aVersion picks the layout, and aMaxIterations limits how
        /// many RData are registered before it yields a frame.
        /// </summary>
        IEnumerator BundleLoadAsync(BinaryReader aInStrm, int aVersion, uint aMaxIterations)
        {
            // Version 0 data has only the bundle version, so m_LastBundleReadPath keeps its value.
            // For versions other than 0 and 1, neither field is read and the tables are read at
            // once.
            if (aVersion == 0)
            {
                OptimizedSerialization.OptzSerializer<int>.Read(aInStrm, out m_BundleVersion);
            }
            else if (aVersion == 1)
            {
                OptimizedSerialization.OptzSerializer<int>.Read(aInStrm, out m_BundleVersion);
                OptimizedSerialization.OptzSerializer<string>.Read(aInStrm, out m_LastBundleReadPath);
            }

            m_BundlesInfo = new Dictionary<string, BundleInfos>();
            OptimizedSerialization.OptzSerializerClassValue<Dictionary<string, BundleInfos>, string, BundleInfos>.Read(aInStrm, out m_BundlesInfo);
            yield return null;

            m_ResourcesInfos = new Dictionary<RData, string>();
            OptimizedSerialization.OptzSerializerClassKey<Dictionary<RData, string>, RData, string>.Read(aInStrm, out m_ResourcesInfos);

            // Rebuilds the reverse index from the loaded table: {r1:"A", r2:"A", r3:"B"} gives
            // {"A":[r1,r2], "B":[r3]}. UpdateResourcesInfos uses it to detect RData a bundle has
            // lost.
            m_ExistingResourcesLookup = new Dictionary<string, List<RData>>();
            foreach (var pair in m_ResourcesInfos)
            {
                List<RData> lookUp;

                if (!m_ExistingResourcesLookup.TryGetValue(pair.Value, out lookUp))
                {
                    lookUp = new List<RData>();
                    m_ExistingResourcesLookup[pair.Value] = lookUp;
                }

                lookUp.Add(pair.Key);
            }

            yield return null;

            HashSet<string> notfoundtypes = null;
            int iterCount = 0;

            foreach (RData assetRData in m_ResourcesInfos.Keys)
            {
                // The count is compared before it is increased. With aMaxIterations 100, the first
                // pause comes before entry 102 and the later ones every 102 entries.
                if (iterCount++ > aMaxIterations)
                {
                    iterCount = 0;
                    yield return null;
                }

                // RData whose type cannot be resolved stay in m_ResourcesInfos but are not
                // registered in RDataDictionary. Their type names are gathered for one log line.
                if (!assetRData.TypeExists())
                {
                    if (notfoundtypes == null)
                    {
                        notfoundtypes = new HashSet<string>();
                    }
                    notfoundtypes.Add(assetRData.TypeName);
                }
                else
                {
                    RDataDictionary.AddValue(assetRData.GUID, new RDataValue(assetRData));
                }
            }

            // Built only when Log level is enabled. The HashSet lists each missing type once,
            // however many RData share it.
            if (m_Logger.CanLog(LogType.Log) && notfoundtypes != null)
            {
                StringBuilder builder = new StringBuilder();
                foreach (string typeName in notfoundtypes)
                {
                    builder.AppendLine(typeName);
                }
                m_Logger.LogFormat(LogType.Log, "Some types wasn't found but was ignored from AssetBundle loading:\n{0}", builder);
            }
        }

        /// <summary>
        /// Well any platform but WEB
        /// </summary>
        protected virtual void InitFileWriter()
        {
            // On a web player the web writer is used, and later code skips local MD5 checks and
            // disk writes on that platform.
            if(Application.isWebPlayer)
            {
                m_FileWriter = new AssetBundleWebWriter();
            }
            else
            {
                m_FileWriter = new AssetBundleWriter();
            }

            // The temp folder is a subfolder of the final one: persistentDataPath "/data" gives
            // "/data/SavedAssets" and "/data/SavedAssets/Temp". An override must set both fields,
            // since the path builders depend on them.
            m_DirectoryOutput = string.Format("{0}/SavedAssets", Application.persistentDataPath);
            m_DirectoryTmpOutput = string.Format("{0}/SavedAssets/Temp", Application.persistentDataPath);
        }

        /// <summary>
        /// Have to call LoadConfig if you want to check for updates after this
        /// Have to call LoadConfig before CheckForUpdates or you will corrupt your local configuration !
        /// This will be exectued from a static context
        /// This will simply read the local config
        /// This will NOT check for network updates nor update Rdata that need updating without checking for updates
        /// </summary>
        public void LoadConfig()
        {
            // Runs before the profile read so that a converted file is already in place when
            // ProfileManager reads DATA_FILE_NAME. The flag is set only after the read, which
            // unlocks CheckForUpdates_Internal.
            DecryptSavedFile();
            ProfileManager.InstanceQuick.LoadDataFromFile(DATA_FILE_NAME); // Read Local data only
            m_ConfigLoaded = true;
        }

        /// <summary>
        /// Have to call LoadConfig if you want to check for updates after this
        /// Have to call LoadConfig before CheckForUpdates or you will corrupt your local configuration !
        /// This will be exectued from a static context
        /// This will simply read the local config
        /// This will NOT check for network updates nor update Rdata that need updating without checking for updates
        /// </summary>
        public IEnumerator LoadConfigAsync()
        {
            DecryptSavedFile();
            // The flag is set only after the async read has finished, so a check started earlier
            // still reports ConfigurationLoading.
            yield return ProfileManager.InstanceQuick.LoadDataFromFileAsync(DATA_FILE_NAME); // Read Local data only
            m_ConfigLoaded = true;
        }

        private void DecryptSavedFile()
        {
            // The source name comes from the runtime type name, and the target name from
            // DATA_FILE_NAME: ResourcesLoader_Qu.svg is read and ResourcesLoaderData_Qu.svg is
            // written. A subclass therefore reads a differently named source.
            FileInfo file = new FileInfo(ProfileManager.Instance.Persistent + "/" + GetType().Name + "_Qu.svg");
            if (file.Exists)
            {
                byte[] result;
                using (Stream readStream = AllalorTools.IO.File.OpenRead(file.FullName))
                {
                    result = EncryptData.Decrypt(readStream);
                }
                // When decryption returns null, nothing is written. The source file is still
                // deleted below, so it is processed at most once.
                if (result != null)
                {
                    FileInfo newFile = new FileInfo(ProfileManager.Instance.Persistent + "/" + DATA_FILE_NAME + "_Qu.svg");
                    AllalorTools.IO.File.CreateAndWriteAllBytes(newFile.FullName, result);
                }
                file.Delete();
                GC.Collect();
            }
        }

        /// <summary>
        /// Will check update on assetbundles relative to the given RData ( do NOT update RData that need refreshed )
        /// Have to call LoadConfig before this
        /// Adding an empty aSettings will use the current .settings
        /// You can pass an empty string to update all assetbundles
        /// </summary>
        public Coroutine CheckForUpdates(RData aSettings)
        {
            // When the RData target is not AssetBundleSettings, "as" gives null, and
            // CheckForUpdates() then falls back to m_DefaultSettings.
            return CheckForUpdates(aSettings.target as AssetBundleSettings);
        }

        /// <summary>
        /// Will check update on assetbundles relative to the given RData ( do NOT update RData that need refreshed )
        /// Have to call LoadConfig before this
        /// Adding an empty aSettings will use the current .settings
        /// You can pass an empty string to update all assetbundles
        /// </summary>
        public Coroutine CheckForUpdates(AssetBundleSettings aSettings)
        {
            // The settings stay current after this call. OpenBundle on web, the download URLs and
            // CheckFileIntegrity read them later.
            m_CurrentSettings = aSettings;

            return CheckForUpdates();
        }

        /// <summary>
        /// Will check update on assetbundles relative to the given RData ( do NOT update RData that need refreshed )
        /// Have to call LoadConfig before this
        /// Adding an empty aSettings will use the current .settings
        /// You can pass an empty string to update all assetbundles
        /// </summary>
        public Coroutine CheckForUpdates()
        {
            if (m_CurrentSettings == null)
            {
                m_CurrentSettings = m_DefaultSettings.target as AssetBundleSettings;
            }

            // Passes false, and CheckForUpdates_Internal turns that into queue mode for
            // ReadNewConfig: changed bundles go into m_OldUpdateWayContent and m_BundlesInfo is
            // left as it is until an update run finalizes.
            return StartCoroutine(CheckForUpdates_Internal(false));
        }

        /// <summary>
        /// Will check update on all known assetbundles
        /// Have to call LoadConfig before this
        /// You can pass an empty string to update all assetbundles
        /// </summary>
        public Coroutine UpdateAllBundle()
        {
            // Returns null when no CheckForUpdates has queued content yet (LoadBundle can also
            // create it). Callers must expect a null Coroutine.
            if (m_OldUpdateWayContent == null)
            {
                return null;
            }

            //Hacky reset to 0 since there could be some download done while we are in checkForUpdates
            //and we cannot rely on this value when entering UpdateAllBundle
            m_OldUpdateWayContent.m_DownloadProgress = 0;
            // The same content object is reused. Bundles that are already valid with a matching
            // MD5 are skipped inside the run, so calling this again downloads only what is still
            // missing.
            return StartUpdateAllBundle_Internal(m_OldUpdateWayContent);
        }

        /// <summary>
        /// Will check and update data relative to aSettings, if the param is null or empty it will use the default set settings
        /// Have to call LoadConfig before this
        /// Adding an empty aSettings will use the current .settings
        /// You can pass an empty string to update all assetbundles
        /// </summary>
        public Coroutine UpdateRData(RData aSettings)
        {
            // A non-AssetBundleSettings target gives null, and UpdateRData() then uses
            // m_DefaultSettings.
            return UpdateRData(aSettings.target as AssetBundleSettings);
        }

        /// <summary>
        /// Will check and update data relative to aSettings, if the param is null or empty it will use the default set settings
        /// Have to call LoadConfig before this
        /// Adding an empty aSettings will use the current .settings
        /// You can pass an empty string to update all assetbundles
        /// </summary>
        public Coroutine UpdateRData(AssetBundleSettings aSettings)
        {
            m_CurrentSettings = aSettings;

            return UpdateRData();
        }

        /// <summary>
        /// Will check and update data relative to aSettings, if the param is null or empty it will use the default set settings
        /// Have to call LoadConfig before this
        /// Adding an empty aSettings will use the current .settings
        /// You can pass an empty string to update all assetbundles
        /// </summary>
        public Coroutine UpdateRData()
        {
            if (m_CurrentSettings == null)
            {
                m_CurrentSettings = m_DefaultSettings.target as AssetBundleSettings;
            }

            // Passes true, which makes ReadNewConfig write bundle infos and RData mappings
            // directly and save. No file is downloaded: new or newer bundles are left invalid
            // until LoadBundle or DownloadBundles fetches them.
            return StartCoroutine(CheckForUpdates_Internal(true));
        }

        IEnumerator CheckForUpdates_Internal(bool aUpdateRDataEntry)
        {
            // The order is: missing config gives an error, a forced download or a changed root
            // gives a fetch, and otherwise nothing is done. OnCheckForUpdatesDone fires in every
            // branch.
            if (!m_ConfigLoaded)
            {
                LogAssetBundleError(AssetBundleError.ConfigurationLoading, "", "You have to call LoadConfig before any server access or your local configuration will be corrupted !");
                if (OnCheckForUpdatesDone != null)
                    OnCheckForUpdatesDone();
            }
            else if (m_ForceConfigDownload || m_LastBundleReadPath != m_CurrentSettings.m_AssetsBundleRoot)
            {
                //Get indexing file
                string targetUrl = m_CurrentSettings.m_AssetsBundleRoot + m_CurrentSettings.m_AssetsBundleName;
                m_Request = UnityWebRequest.Get(targetUrl);
   
                AsyncOperation requestOperation = m_Request.Send();

                // Counts total elapsed scaled time since the send, not idle time, so a slow but
                // steady index download past m_DownloadInnactivityTimeout seconds is also
                // cancelled.
                float timer = 0;
                while (!requestOperation.isDone)
                {
                    timer += Time.deltaTime;
                    if (timer >= m_DownloadInnactivityTimeout)
                    {
                        LogAssetBundleError(AssetBundleError.DownloadFailed, targetUrl, "Request has timed out. Timeout : " + timer);
                        if (OnCheckForUpdatesDone != null)
                            OnCheckForUpdatesDone();

                        yield break;
                    }

                    yield return null;
                }

                if (requestOperation.isDone)
                {
                    // Errors are checked in the order: transport error, then not done or an error
                    // text, then progress below 1. Each logs DownloadFailed and raises
                    // OnCheckForUpdatesDone before leaving.
                    if (m_Request.isError)
                    {
                        LogAssetBundleError(AssetBundleError.DownloadFailed, targetUrl, "Request has error : " + m_Request.error);
                        if (OnCheckForUpdatesDone != null)
                            OnCheckForUpdatesDone();
                        yield break;
                    }

                    if (!m_Request.isDone || !string.IsNullOrEmpty(m_Request.error))
                    {
                        LogAssetBundleError(AssetBundleError.DownloadFailed, targetUrl, "Request.isDone == false, error = " + m_Request.error);
                        if (OnCheckForUpdatesDone != null)
                            OnCheckForUpdatesDone();
                        yield break;
                    }
                }

                if (requestOperation.progress < 1)
                {
                    LogAssetBundleError(AssetBundleError.DownloadFailed, targetUrl, "operation.progress is less than 1.0f, is actually " + requestOperation.progress);
                    if (OnCheckForUpdatesDone != null)
                        OnCheckForUpdatesDone();
                    yield break;
                }

                // Null data is logged but does not leave early: control goes on to Dispose and the
                // done event.
                if (m_Request.downloadHandler.data == null)
                {
                    LogAssetBundleError(AssetBundleError.DownloadFailed, targetUrl, "Invalid data received, got zero byte");
                }
                else
                {
                    var result = AssetBundleData.FromBytes(m_Request.downloadHandler.data);
                    if (result != null)
                    {
                        // The root is stored before ReadNewConfig, so it is kept even if the index
                        // is rejected for app version. With m_ForceConfigDownload false, the next
                        // check with the same root then skips the request.
                        m_LastBundleReadPath = m_CurrentSettings.m_AssetsBundleRoot;
                        // The flag is inverted here: CheckForUpdates (false) makes ReadNewConfig
                        // queue, and UpdateRData (true) makes it write infos directly and save.
                        yield return ReadNewConfig(result, !aUpdateRDataEntry);
                        //Caller shouldn't use this method directly, they should use UpdateAllBundle ideally, this only read the Config and update the Rdata
                    }
                    else
                    {
                        LogAssetBundleError(AssetBundleError.ParsingBinaryFailed, targetUrl, "Error parsing binary file");
                    }
                }

                m_Request.Dispose();

                if (OnCheckForUpdatesDone != null)
                    OnCheckForUpdatesDone();
            }
            else
            {
                if (OnCheckForUpdatesDone != null)
                    OnCheckForUpdatesDone();
            }
        }

        Coroutine StartUpdateAllBundle_Internal(AssetbundleUpdateContent aAssetbundleUpdate)
        {
            // The id lets the run find its own entry in m_PendingRoutines. The entry is queued
            // right after the start, and the run does not proceed until that entry is at the head.
            int id = Time.realtimeSinceStartup.GetHashCode();
            var routine = this.StartCoroutineAdvanced(UpdateAllBundle_Internal(id, aAssetbundleUpdate));
            m_PendingRoutines.Enqueue(new PendingRoutine(id, routine));
            return routine;
        }

        IEnumerator UpdateAllBundle_Internal(int aHash, AssetbundleUpdateContent aAssetbundleUpdate)
        {
            // Proceeds only when no run holds the slot, the queue is not empty and its head
            // carries this run's id. It then dequeues itself and becomes the current run.
            while (m_CurentDownloadCoroutine != null || m_PendingRoutines.Count <= 0 || m_PendingRoutines.Peek().m_RoutineId != aHash)
            {
                yield return null;
            }

            m_UpdateFailed = false;

            var pendingRoutine = m_PendingRoutines.Dequeue();
            m_CurentDownloadCoroutine = pendingRoutine.m_Routine;

            if (OnBundleUpdateBegin != null)
                OnBundleUpdateBegin();

            // Check available space on disk
            if (!CurrentDevice.HasStorageFreeSpace(aAssetbundleUpdate.m_UpdateSize))
            {
                LogAssetBundleError(AssetBundleError.NotEnoughDiskSpace, aAssetbundleUpdate.m_BundleVersionToUpdate.ToString(), "Unable to download an update because there is not enough available space on disk.");
                if (OnBundleUpdateEnd != null)
                    OnBundleUpdateEnd();

                StopCoroutine(m_CurentDownloadCoroutine);
                m_CurentDownloadCoroutine = null;
                yield break;
            }

            // Starts the poller that turns finished requests into temp files. It runs until
            // m_UpdateFailed is set.
            StartCoroutine(CheckParallelDownload());

            foreach (KeyValuePair<string, BundleInfos> bundleInfo in aAssetbundleUpdate.m_BundlesInfoToUpdate)
            {
                // A bundle with no MD5, or one already valid with the same MD5, is skipped unless
                // it has a streamed scene whose _StreamedScene entry is missing or invalid. In
                // that case the main bundle is downloaded again with its scene.
                if (string.IsNullOrEmpty(bundleInfo.Value.m_MD5) || (m_BundlesInfo.ContainsKey(bundleInfo.Key) && m_BundlesInfo[bundleInfo.Key].Valid && m_BundlesInfo[bundleInfo.Key].m_MD5 == bundleInfo.Value.m_MD5))
                {
                    if (!bundleInfo.Value.m_LinkedToStreamedScene)
                    {
                        continue;
                    }
                    if (m_BundlesInfo.ContainsKey(bundleInfo.Key + STREAMED_SCENE_TAG) && m_BundlesInfo[bundleInfo.Key + STREAMED_SCENE_TAG].Valid)
                    {
                        continue;
                    }
                }
                string fullPath = GetAssetBundleTempDiskPosition(bundleInfo.Value.m_Path);
                // A temp file left by an earlier run that already matches the MD5 is not
                // downloaded again. FinalizeUpdate moves it later. This continue also skips the
                // scene step below for that bundle.
                if (!Application.isWebPlayer && AllalorTools.IO.File.Exists(fullPath) && MD5Hash.CompareHashToFile(bundleInfo.Value.m_MD5, fullPath))
                {
                    continue;
                }

                // Drops the last two path segments of the root and appends the version folder.
                // Root "a/b/c/" gives "a/b", then "a/b/V5/x.assetbundle". Root "a/b/c" without the
                // trailing '/' gives "a/V5/x.assetbundle".
                string addressUrl = m_CurrentSettings.m_AssetsBundleRoot.Substring(0, m_CurrentSettings.m_AssetsBundleRoot.LastIndexOf("/", StringComparison.Ordinal));
                addressUrl = addressUrl.Substring(0, addressUrl.LastIndexOf("/", StringComparison.Ordinal));
                addressUrl = addressUrl + "/" + "V" + bundleInfo.Value.m_Version + "/" + bundleInfo.Value.m_Path;

                ParallelDownload parallelDownload = new ParallelDownload();

                parallelDownload.m_WWWRequest = CreateUnityWebRequest(addressUrl, fullPath);
                parallelDownload.m_FullPath = fullPath;
                parallelDownload.m_BundleInfos = bundleInfo.Value;
                parallelDownload.m_AssetbundleUpdate = aAssetbundleUpdate;
                m_ParallelDownloads.Add(parallelDownload);

                // Holds the loop until CheckParallelDownload has freed a slot, or until a failure
                // ends the wait.
                while (!m_UpdateFailed && m_ParallelDownloads.Count >= m_ParallelDownloadNb)
                {
                    m_Logger.LogFormat(LogType.Log, "ResourcesLoader::UpdateAllBundle_Internal {0} Parallel Download(s) Ungoing.", m_ParallelDownloadNb);
                    yield return null;
                }

                if (m_UpdateFailed)
                {
                    // On failure, every pending request is disposed and the list is cleared, so no
                    // partial file is written after the error.
                    foreach (ParallelDownload pd in m_ParallelDownloads)
                    {
                        pd.m_WWWRequest.Dispose();
                    }
                    m_ParallelDownloads.Clear();
                    StopCoroutine(CheckParallelDownload());
                }

                // Manage Scene in seperate asset bundle
                if (bundleInfo.Value.m_LinkedToStreamedScene)
                {
                    // The scene file sits next to the main temp file, with .unity3d in place of
                    // .assetbundle. Its URL goes up one level with "../" from the root: "a/b/c/"
                    // gives "a/b/c/../V5/x.unity3d".
                    fullPath = GetAssetBundleTempDiskPosition(bundleInfo.Value.m_Path).Replace(".assetbundle", ".unity3d");

                    addressUrl = m_CurrentSettings.m_AssetsBundleRoot + "../" + "V" + bundleInfo.Value.m_Version + "/" + bundleInfo.Value.m_Path.Replace(".assetbundle", ".unity3d");

                    if (!Application.isWebPlayer && AllalorTools.IO.File.Exists(fullPath) && MD5Hash.CompareHashToFile(bundleInfo.Value.m_MD5, fullPath))
                    {
                        continue;
                    }
                    // Scene downloads are added without waiting for a free slot, so with streamed
                    // scenes the list can hold more than m_ParallelDownloadNb requests.
                    ParallelDownload streamedDownload = new ParallelDownload();
                    streamedDownload.m_WWWRequest = CreateUnityWebRequest(addressUrl, fullPath);
                    streamedDownload.m_FullPath = fullPath;
                    streamedDownload.m_BundleInfos = bundleInfo.Value;
                    streamedDownload.m_AssetbundleUpdate = aAssetbundleUpdate;
                    m_ParallelDownloads.Add(streamedDownload);
                }
            }

            // Waits until the poller has written or rejected every request, unless a failure stops
            // the wait early.
            while (!m_UpdateFailed && m_ParallelDownloads.Count > 0)
            {
                yield return null;
            }

            if (!m_UpdateFailed)
            {
                // Files are moved and tables changed only when every download of this run
                // succeeded. A failed run leaves the good files in the temp folder, where the MD5
                // check above can reuse them.
                FinalizeUpdate(aAssetbundleUpdate);
            }

            if (OnBundleUpdateEnd != null)
                OnBundleUpdateEnd();

            // Frees the download slot so that the next queued run can start.
            StopCoroutine(m_CurentDownloadCoroutine);
            m_CurentDownloadCoroutine = null;
        }

        /// <summary>
        /// One batch of work. m_BundlesInfoToUpdate is keyed by bundle key and holds the new infos,
        /// m_UpdateSize and m_DownloadProgress are in bytes, and the remove list and target version
        /// are applied by FinalizeUpdate.
        /// </summary>
        class AssetbundleUpdateContent
        {
            public readonly Dictionary<string, BundleInfos> m_BundlesInfoToUpdate = new Dictionary<string, BundleInfos>();
            public int m_BundleVersionToUpdate;
            public List<string> m_BundlesInfoToRemove = new List<string>();
            public int m_DownloadProgress;
            public int m_UpdateSize;
        }

        IEnumerator CheckParallelDownload()
        {
            while (!m_UpdateFailed)
            {
                string error = "";
                string address = null;

                m_Logger.Log("ResourcesLoader::CheckParallelDownload started!");
                // Scans backwards so that RemoveAt does not shift entries not yet visited.
                for (int i = m_ParallelDownloads.Count - 1; i >= 0; i--)
                {
                    ParallelDownload pd = m_ParallelDownloads[i];

                    if (pd.m_WWWRequest.isDone || pd.m_WWWRequest.isError)
                    {
                        m_Logger.Log("ResourcesLoader::m_WWWRequest.isDone : " + pd.m_WWWRequest.url + ", error = " + pd.m_WWWRequest.error);
                        m_ParallelDownloads.RemoveAt(i);

                        // The extension chooses the values to check against: a ".unity3d" temp
                        // path uses m_SceneMD5 and m_StreamedSceneSize, and any other path uses
                        // m_MD5 and m_Size. An empty MD5 skips the hash check.
                        string md5 = pd.m_FullPath.EndsWith(".unity3d") ? pd.m_BundleInfos.m_SceneMD5 : pd.m_BundleInfos.m_MD5;
                        if (pd.m_WWWRequest.isError || (!string.IsNullOrEmpty(md5) && MD5Hash.GetHash(pd.m_WWWRequest.downloadHandler.data) != md5))
                        {
                            error = pd.m_WWWRequest.isError ? pd.m_WWWRequest.error : "The download's MD5 is not " + md5;
                            address = pd.m_WWWRequest.url;
                            m_UpdateFailed = true;
                        }
                        else
                        {
                            // Good bytes go straight to the temp path, and the bundle's byte count
                            // is added to the run's progress.
                            File.WriteAllBytes(pd.m_FullPath, pd.m_WWWRequest.downloadHandler.data);
                            pd.m_AssetbundleUpdate.m_DownloadProgress += pd.m_FullPath.EndsWith(".unity3d") ? pd.m_BundleInfos.m_StreamedSceneSize : pd.m_BundleInfos.m_Size;
                        }
                        pd.m_WWWRequest.Dispose();
                    }
                }

                // Only the last failing URL and message of this scan are reported, once per frame.
                // Setting m_UpdateFailed also ends this loop after the yield.
                if (m_UpdateFailed)
                {
                    LogAssetBundleError(AssetBundleError.DownloadFailed, address, error);
                }
                yield return null;
            }
        }

        UnityWebRequest CreateUnityWebRequest(string aBundleUrl, string aFullPath)
        {
            string directory = Path.GetDirectoryName(aFullPath);
            UnityWebRequest request = UnityWebRequest.Get(aBundleUrl);
            // The temp folder is created before the download ends, so the write in
            // CheckParallelDownload does not fail for a missing directory.
            Directory.CreateDirectory(directory);
            m_Logger.LogFormat(LogType.Log, "Starting download of file: {0}", aBundleUrl);
            // The request is sent at once, so the download begins when it is queued. The throttle
            // in UpdateAllBundle_Internal only delays the next one.
            request.Send();
            return request;
        }

        IEnumerator ReadNewConfig(AssetBundleData aNewConfig, bool aAddToUpdate)
        {
            // An index whose minimum app version is above the running app is rejected as a whole:
            // minimum 12 with app 11 logs DeprecatedApplication and changes nothing.
            if (aNewConfig.m_MinimumAppVersion <= m_CurrentSettings.mAppVersion )
            {
                if (aAddToUpdate)
                {
                    // A new queue replaces any earlier one, so bundles queued by a previous
                    // CheckForUpdates and not yet downloaded are dropped unless they are listed
                    // again.
                    m_OldUpdateWayContent = new AssetbundleUpdateContent
                                            {
                                                m_UpdateSize = 0,
                                                m_BundleVersionToUpdate = (aNewConfig.m_BundleVersion),
                                                m_BundlesInfoToRemove = aNewConfig.m_RemovedBundles
                                            };
                }

                int count = 0;
                for (int i = 0; i < aNewConfig.m_AssetBundleInfos.Count; i++)
                {
                    var bundleInfo = aNewConfig.m_AssetBundleInfos[i];
                    string key = bundleInfo.GetKeyName();

                    // A bundle is handled only if the include filters accept its key and
                    // ShouldWeUpdateThisBundle finds it new or changed.
                    bool notIgnored = ShouldWeGetThisBundle(key);

                    if(notIgnored && ShouldWeUpdateThisBundle(key, bundleInfo))
                    {
                        if (aAddToUpdate)
                            AddBundleToUpdate(key, bundleInfo);
                        else
                            UpdateBundleInfos(key, bundleInfo);
                    }

                    //Yield every so often to not hang the caller too long
                    if (count++ % 3000 == 0)
                    {
                        yield return null;
                    }
                }

                if (!aAddToUpdate)
                {
                    // In direct mode, removals and the save happen now. In queue mode,
                    // FinalizeUpdate applies m_BundlesInfoToRemove after the downloads.
                    RemoveBundles(aNewConfig.m_RemovedBundles);

                    ProfileManager.InstanceQuick.SaveDataToFile(DATA_FILE_NAME);
                }
            }
            else
            {
                LogAssetBundleError(AssetBundleError.DeprecatedApplication, m_CurrentSettings.m_AssetsBundleRoot + "/" + m_CurrentSettings.m_AssetsBundleName, "Minimum app version is " + aNewConfig.m_MinimumAppVersion + " while current app is at version " + m_CurrentSettings.mAppVersion);
            }
        }

        /// <summary>
        /// For each key: the final files are deleted if the key is known, the entry is dropped, and
        /// every RData mapped to it is unmapped. The RData are collected first, because a
        /// Dictionary cannot be changed while it is enumerated. Unknown keys are ignored.
        /// </summary>
        public void RemoveBundles(List<string> aResourcesInfosToUpdate)
        {
            foreach (var toRemove in aResourcesInfosToUpdate)
            {
                if (m_BundlesInfo.ContainsKey(toRemove))
                    RemoveBundleFromDisk(m_BundlesInfo[toRemove].m_Path);
                m_BundlesInfo.Remove(toRemove);

                if (m_ResourcesInfos.ContainsValue(toRemove))
                {
                    List<RData> toRemoveList = new List<RData>();
                    foreach (var pair in m_ResourcesInfos)
                    {
                        if (pair.Value == toRemove)
                        {
                            toRemoveList.Add(pair.Key);
                        }
                    }
                    foreach (RData valueToRemove in toRemoveList)
                    {
                        m_ResourcesInfos.Remove(valueToRemove);
                    }
                }
            }
        }

        public void RemoveBundles(params string [] aResourcesInfosToUpdate)
        {
            // Copies the params array into a list for the main overload.
            RemoveBundles(new List<string>(aResourcesInfosToUpdate));
        }

        protected virtual void RemoveBundleFromDisk(string aBundlePath)
        {
            // Deletes both the .assetbundle file and its .unity3d scene twin from the final
            // folder.
            m_FileWriter.Delete(GetAssetBundleDiskPosition(aBundlePath));
            m_FileWriter.Delete(GetAssetBundleDiskPosition(aBundlePath).Replace(".assetbundle", ".unity3d"));
        }

        void UpdateBundleInfos(string aBundleKey, BundleInfos aBundleInfo)
        {
            UpdateResourcesInfos(aBundleKey, aBundleInfo);

            //Yes, this is ugly as fuuuuuu
            //A stream scene comes built-in in the same bundle. But when it's time to load it (and unload it) we want to separate it because
            //it can weight several hundreds of Mo and it would add too much lag to load and unload the entire thing.
            //So when available we consider that a separated AssetBundle is to be used simply with the .unity3d extension instead of the .assetbundle.
            if (aBundleInfo.m_LinkedToStreamedScene)
            {
                // The scene entry is rebuilt from the main info each time: same version, path with
                // .unity3d, scene size and scene MD5.
                BundleInfos streamedBundleInfo = new BundleInfos(aBundleInfo.m_Path.Replace(".assetbundle", ".unity3d"), aBundleInfo.m_Version, aBundleInfo.m_StreamedSceneSize, aBundleInfo.m_SceneMD5, false, 0, string.Empty);
                if (m_BundlesInfo.ContainsKey(aBundleKey + STREAMED_SCENE_TAG))
                {
                    m_BundlesInfo[aBundleKey + STREAMED_SCENE_TAG] = streamedBundleInfo;
                }
                else
                {
                    m_BundlesInfo.Add(aBundleKey + STREAMED_SCENE_TAG, streamedBundleInfo);
                }
            }

            if (m_BundlesInfo.ContainsKey(aBundleKey))
            {
                // A bundle whose stored version is older than the incoming one is marked invalid,
                // so IsAvailable fails until it is downloaded. Local v3 with remote v4 gives
                // invalid. An equal or newer local version keeps the incoming object's own Valid
                // value.
                if (m_BundlesInfo[aBundleKey].m_Version < aBundleInfo.m_Version)
                {
                    aBundleInfo.Valid = false;
                }
                m_BundlesInfo[aBundleKey] = aBundleInfo;
            }
            else
            {
                // A bundle never seen before is always added as invalid, since no file exists for
                // it yet.
                aBundleInfo.Valid = false;
                m_BundlesInfo.Add(aBundleKey, aBundleInfo);
            }
        }

        private void UpdateResourcesInfos(string aBundleKey, BundleInfos aBundleInfo)
        {
            List<RData> lookUp;

            // Starts from the RData the bundle had when the table was loaded. Without the reverse
            // index, or without an entry for this key, nothing can be found stale.
            if (m_ExistingResourcesLookup == null || !m_ExistingResourcesLookup.TryGetValue(aBundleKey, out lookUp))
            {
                lookUp = new List<RData>();
            }

            List<string> notfoundtypes = null;
            // Old [r1,r2] with new [r2,r3]: r3 is added, r2 is mapped again and struck off the
            // list, and r1 is left in it and unmapped below.
            foreach (BundleData data in aBundleInfo.m_BundleData)
            {
                if (!m_ResourcesInfos.ContainsKey(data.m_RData))
                {
                    m_ResourcesInfos.Add(data.m_RData, aBundleKey);

                    if (!data.m_RData.TypeExists())
                    {
                        if (notfoundtypes == null)
                        {
                            notfoundtypes = new List<string>();
                        }
                        notfoundtypes.Add(data.m_RData.TypeName);
                        continue;
                    }
                    else
                    {
                        // Only RData that are new to m_ResourcesInfos are registered in
                        // RDataDictionary. RData already mapped just change bundle.
                        RDataAddResult addResult = RDataDictionary.AddValue(data.m_RData.GUID, new RDataValue(data.m_RData));
                        if (addResult == RDataAddResult.kError)
                        {
                            LogAssetBundleError(AssetBundleError.AddingError, m_CurrentSettings.m_AssetsBundleRoot + "/" + m_CurrentSettings.m_AssetsBundleName,
                                string.Format("An error occured while adding value {0} to the RDataDictionary.", data.m_RData));
                        }
                    }
                }
                else
                {
                    m_ResourcesInfos[data.m_RData] = aBundleKey;
                }

                if (lookUp.Contains(data.m_RData))
                    lookUp.Remove(data.m_RData);
            }

            if (notfoundtypes != null)
            {
                m_Logger.LogFormat(LogType.Log, "Some types wasn't found but was ignored from AssetBundle loading:\n{0}", string.Join("\n", notfoundtypes.ToArray()));
            }

            // What is left in the list are RData the bundle no longer holds, so they are unmapped
            // from this bundle.
            foreach (RData resource in lookUp)
            {
                m_ResourcesInfos.Remove(resource);
            }
        }

        void AddBundleToUpdate(string aBundleKey, BundleInfos aBundleInfo)
        {
            // A key already queued is logged and not added again, so UpdateSize does not count it
            // twice.
            if (!m_OldUpdateWayContent.m_BundlesInfoToUpdate.ContainsKey(aBundleKey))
            {
                m_OldUpdateWayContent.m_BundlesInfoToUpdate.Add(aBundleKey, aBundleInfo);
                // Scene size is added whether or not a scene is linked, so it counts only when the
                // index gives a non-zero scene size: 1000 plus 0.
                m_OldUpdateWayContent.m_UpdateSize += aBundleInfo.m_Size + aBundleInfo.m_StreamedSceneSize;
            }
            else
                m_Logger.LogError("Attempting to add twice AssetBundle with name '" + aBundleKey + "'");
        }

        protected virtual string GetAssetBundleDiskPosition(string aBundlePath)
        {
            // Flattens the bundle path into one file name: "ui/icons/a.assetbundle" becomes
            // "{m_DirectoryOutput}/ui_icons_a.assetbundle".
            return string.Format("{0}/{1}", m_DirectoryOutput, aBundlePath.Replace("/", "_"));
        }

        protected virtual string GetAssetBundleTempDiskPosition(string aBundlePath)
        {
            // Same flattening inside the temp folder, so a temp file and its final file share one
            // name.
            return string.Format("{0}/{1}", m_DirectoryTmpOutput, aBundlePath.Replace("/", "_"));
        }

        private bool ShouldWeGetThisBundle(string aBundleKey)
        {
            //If at least one include exist ...
            if (m_CurrentSettings.m_IncludedAssetbundles.Count > 0)
            {
                for (int i = 0; i < m_CurrentSettings.m_IncludedAssetbundles.Count; i++)
                {
                    Regex include = m_CurrentSettings.GetRegexByIndex(i);
                    if (include != null && include.IsMatch(aBundleKey))
                        return true;
                }
                return false;
            }
            return true;
        }

        private bool ShouldWeUpdateThisBundle(string aBundleKey, BundleInfos aBundleInfo)
        {
            // Missing or invalid local bundles always need an update.
            if (!IsBundleAvailable(aBundleKey))
                return true;

            if (m_BundlesInfo[aBundleKey].m_Version < aBundleInfo.m_Version)
                return true;

            if (!Application.isWebPlayer)
            {
                // Off the web player, with equal versions and a remote MD5, the MD5 comparison
                // alone decides, and the scene check below is not reached. A local version newer
                // than the remote one also goes on to the scene check.
                if (m_BundlesInfo[aBundleKey].m_Version == aBundleInfo.m_Version && !string.IsNullOrEmpty(aBundleInfo.m_MD5))
                {
                    return m_BundlesInfo[aBundleKey].m_MD5 != aBundleInfo.m_MD5;
                }
            }

            // SceneManagement
            if (aBundleInfo.m_LinkedToStreamedScene)
            {
                // The scene is checked under its own key. A linked scene with no entry needs an
                // update, and off the web player the decision rests on the scene MD5.
                aBundleKey = aBundleKey + STREAMED_SCENE_TAG;
                if (!m_BundlesInfo.ContainsKey(aBundleKey))
                    return true;

                if (!Application.isWebPlayer)
                {
                    return aBundleInfo.m_SceneMD5 != m_BundlesInfo[aBundleKey].m_SceneMD5;
                }
            }
            return false;
        }

        public Coroutine LoadBundle(params RData[] aData)
        {
            // Copies the params array into a list for the main overload.
            return LoadBundle(new List<RData>(aData));
        }

        public Coroutine LoadBundle(List<RData> aData)
        {
            // Reuses the queue left by CheckForUpdates when there is one, so the run below also
            // downloads everything already queued.
            if (m_OldUpdateWayContent == null)
            {
                m_OldUpdateWayContent = new AssetbundleUpdateContent();
            }

            foreach (RData aAssetData in aData)
            {
                // RData not served by a bundle are ignored.
                if (m_ResourcesInfos.ContainsKey(aAssetData))
                {
                    // Get Bundle Name
                    string key = m_ResourcesInfos[aAssetData];
                    // Manage Scene in seperate asset bundle
                    if (key.EndsWith(STREAMED_SCENE_TAG))
                    {
                        // The scene key is turned back into its main key, because the queue and
                        // the download logic work on main entries and add the scene part
                        // themselves.
                        key = key.Remove(key.Length - STREAMED_SCENE_TAG.Length);
                    }
                    // The mapped key must have an entry in m_BundlesInfo, or the indexer throws.
                    BundleInfos info = m_BundlesInfo[key];

                    // If it is valid, Add to m_Url
                    if (!info.Valid && !m_OldUpdateWayContent.m_BundlesInfoToUpdate.ContainsKey(key))
                    {
                        AddBundleToUpdate(key, info);
                    }
                }
            }
            // A run is started even when nothing was added, and it then goes through
            // FinalizeUpdate with the queue as it is.
            return StartUpdateAllBundle_Internal(m_OldUpdateWayContent);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="aDownload">The bytes recuperated by the www.bytes</param>
        /// <param name="aUrl">For logging purpose only</param>
        /// <param name="aTemporaryPath">The path where to save the asset</param>
        /// <returns>Returns if the operation went successful</returns>
        protected virtual bool SaveWwwOnDisk(byte[] aDownload, string aUrl, string aTemporaryPath)
        {
            bool success = true;
            try
            {
                // Any exception from the writer becomes a WritingAssetBundleFailed report and a
                // false result, so callers only check the return value.
                m_FileWriter.WriteOnDisk(aTemporaryPath, aDownload);
            }
            catch (Exception ex)
            {
                LogAssetBundleError(AssetBundleError.WritingAssetBundleFailed, aUrl, ex.Message);
                success = false;
            }

            return success;
        }

        private bool SaveBundleOnDisk(WWW aDownload, string aTemporaryPath)
        {
            // On the web player nothing is written to disk, and the save counts as a success.
            if(Application.isWebPlayer)
            {
                return true;
            }
            else
            {
                return SaveWwwOnDisk(aDownload.bytes, aDownload.url, aTemporaryPath);
            }
        }

        void FinalizeUpdate(AssetbundleUpdateContent aUpdateContent)
        {
            foreach(KeyValuePair<string, BundleInfos> bundleInfo in aUpdateContent.m_BundlesInfoToUpdate)
            {
                // Same test as the skip in UpdateAllBundle_Internal, so bundles that were skipped
                // there are not moved or changed here.
                if (!m_BundlesInfo.ContainsKey(bundleInfo.Key) || m_BundlesInfo[bundleInfo.Key].Valid == false || m_BundlesInfo[bundleInfo.Key].m_MD5 != bundleInfo.Value.m_MD5)
                {
                    UpdateResourcesInfos(bundleInfo.Key, bundleInfo.Value);

                    // Bundles without an MD5 are never downloaded, so there is no temp file to
                    // move.
                    if (!string.IsNullOrEmpty(bundleInfo.Value.m_MD5))
                    {
                        m_FileWriter.Move(GetAssetBundleTempDiskPosition(bundleInfo.Value.m_Path), GetAssetBundleDiskPosition(bundleInfo.Value.m_Path));
                    }

                    //Yes, this is ugly as fuuuuuu
                    //A stream scene comes built-in in the same bundle. But when it's time to load it (and unload it) we want to separate it because
                    //it can weight several hundreds of Mo and it would add too much lag to load and unload the entire thing.
                    //So when available we consider that a separated AssetBundle is to be used simply with the .unity3d extension instead of the .assetbundle.
                    if (bundleInfo.Value.m_LinkedToStreamedScene)
                    {
                        // The scene file is moved and its entry marked valid in the same step as
                        // the main bundle, so both become available together.
                        m_FileWriter.Move(GetAssetBundleTempDiskPosition(bundleInfo.Value.m_Path).Replace(".assetbundle", ".unity3d"), GetAssetBundleDiskPosition(bundleInfo.Value.m_Path).Replace(".assetbundle", ".unity3d"));

                        BundleInfos streamedBundleInfo = new BundleInfos(bundleInfo.Value.m_Path.Replace(".assetbundle", ".unity3d"), bundleInfo.Value.m_Version, bundleInfo.Value.m_StreamedSceneSize, bundleInfo.Value.m_SceneMD5, false, 0, string.Empty);
                        if (m_BundlesInfo.ContainsKey(bundleInfo.Key + STREAMED_SCENE_TAG))
                        {
                            //Replacing in case of partial update (automatic streaming for example)
                            m_BundlesInfo[bundleInfo.Key + STREAMED_SCENE_TAG] = streamedBundleInfo;
                        }
                        else
                        {
                            m_BundlesInfo.Add(bundleInfo.Key + STREAMED_SCENE_TAG, streamedBundleInfo);
                        }
                        m_BundlesInfo[bundleInfo.Key + STREAMED_SCENE_TAG].Valid = true;
                    }

                    if (m_BundlesInfo.ContainsKey(bundleInfo.Key))
                    {
                        //Replacing in case of partial update (automatic streaming for example)
                        m_BundlesInfo[bundleInfo.Key] = bundleInfo.Value;
                    }
                    else
                    {
                        m_BundlesInfo.Add(bundleInfo.Key, bundleInfo.Value);
                    }

                    // Marking the entry valid is what lets IsAvailable, OpenBundle and
                    // IsBundleAvailable accept this bundle.
                    m_BundlesInfo[bundleInfo.Key].Valid = true;
                }
            }

            // Removals and the version change happen after all moves and before the save, so the
            // saved table matches the files on disk.
            RemoveBundles(aUpdateContent.m_BundlesInfoToRemove);
            m_BundleVersion = aUpdateContent.m_BundleVersionToUpdate;
            
            ProfileManager.InstanceQuick.SaveDataToFile(DATA_FILE_NAME);

            //Security
            if (m_ExistingResourcesLookup != null)
            {
                // After an update, the reverse index from the load no longer matches, so it is
                // dropped. Later UpdateResourcesInfos calls then start from an empty list.
                m_ExistingResourcesLookup.Clear();
                m_ExistingResourcesLookup = null;
            }
        }

        IEnumerator PreLoadAllBundle_Internal()
        {
            // Rebuilds the RData map from the bundle data stored in every entry. When an RData is
            // in two bundles, the first bundle met keeps it and the clash is logged.
            m_ResourcesInfos.Clear();
            foreach (KeyValuePair<string, BundleInfos> bundlePair in m_BundlesInfo)
            {
                foreach (BundleData bundleData in bundlePair.Value.m_BundleData)
                {
                    if (m_ResourcesInfos.ContainsKey(bundleData.m_RData))
                    {
                        if (bundlePair.Key != m_ResourcesInfos[bundleData.m_RData])
                        {
                            m_Logger.LogError("A RData exist in two assetbundle : " + bundleData.m_RData + "\nAsset 1 : " + m_ResourcesInfos[bundleData.m_RData] + "\nAsset 2 : " + bundlePair.Key);
                        }
                    }
                    else
                    {
                        m_ResourcesInfos.Add(bundleData.m_RData, bundlePair.Key);
                    }
                }
            }
            
            if (OnBundleLoadEnd != null)
                OnBundleLoadEnd();

            // The work is done in one step. The method is a coroutine only so that it can be
            // started like the other loaders.
            yield break;
        }

        /// <summary>
        /// Open an AssetBundle - Add to Open list - Very important!!! If it's already opened - Increase request
        /// </summary>
        /// <param name="aBundleKey">BundleKey.</param>
        public WWW OpenBundle(string aBundleKey)
        {
            int version = 0; 
            // Unknown keys are logged and return null. Otherwise the stored version is used.
            if (m_BundlesInfo.ContainsKey(aBundleKey))
            {
                version = m_BundlesInfo[aBundleKey].m_Version;
            }
            else
            {
                m_Logger.LogError("This Bundle does not exist : " + aBundleKey);
                return null;
            }
            return OpenBundle(aBundleKey, version);
        }

        /// <summary>
        /// Open an AssetBundle - Add to Open list - Very important!!! If it's already opened - Increase request
        /// </summary>
        /// <param name="aBundleKey">BundleKey.</param>
        /// <param name="aVersion">Bundle's Version.</param>
        private WWW OpenBundle(string aBundleKey, int aVersion)
        {
            if (m_OpenedBundles.ContainsKey(aBundleKey))
            {
                m_OpenedBundles[aBundleKey].m_Request++;
            }
            else
            {
                // Only Valid bundles are opened. An invalid one returns null and adds no entry.
                if (m_BundlesInfo[aBundleKey].Valid)
                {
                    WWW www;
                    if (!Application.isWebPlayer)
                    {
                        // Off the web player, the bundle is read from the final folder through a
                        // file URL, and the version serves as the cache version for
                        // LoadFromCacheOrDownload.
                        www = WWW.LoadFromCacheOrDownload("file:///" + GetAssetBundleDiskPosition(m_BundlesInfo[aBundleKey].m_Path), aVersion);
                    }
                    else
                    {
                        // On the web player, the bundle is fetched from the server using the same
                        // "../V{version}/" layout as the downloads.
                        www = WWW.LoadFromCacheOrDownload(m_CurrentSettings.m_AssetsBundleRoot + "../" + "V" + aVersion + "/" + m_BundlesInfo[aBundleKey].m_Path, aVersion);
                    }
                    m_OpenedBundles.Add(aBundleKey, new OpenedBundle(www));
                }
                else
                {
                    m_Logger.LogError("The Bundle " + aBundleKey + " is not yet made available. Was it downloaded");
                    return null;
                }
            }
            
            return m_OpenedBundles[aBundleKey].m_Bundle;
        }

        /// <summary>
        /// Close an AssetBundle - Remove in Open list - Very important!!! If we close an UnloadBundle open - Result unexcepted!
        /// </summary>
        /// <param name="aBundleKey">BundleKey.</param>
        public void CloseBundle(string aBundleKey)
        {
            if (m_OpenedBundles.ContainsKey(aBundleKey))
            {
                OpenedBundle bundle = m_OpenedBundles[aBundleKey];
                // Open twice and closed twice, the bundle unloads on the second close. The count
                // is clamped to 0 so that extra closes cannot push it below zero.
                if (--bundle.m_Request <= 0)
                {
                    m_OpenedBundles[aBundleKey].m_Request = 0;

                    // A bundle with a running timer stays loaded at zero requests. TryCloseBundle
                    // unloads it when the timer expires.
                    if(!m_OpenedBundlesTimer.ContainsKey(aBundleKey))
                    {
                        m_OpenedBundles[aBundleKey].CloseBundle();
                        m_OpenedBundles.Remove(aBundleKey);
                    }
                }
            }
        }

        private void TryCloseBundle(string aBundleKey)
        {
            // Called when a timer expires. The entry is still present, because CloseBundle does
            // not remove timed bundles. If requests are still open, the bundle stays loaded and
            // CloseBundle unloads it later.
            if (m_OpenedBundles[aBundleKey].m_Request <= 0)
            {
                m_OpenedBundles[aBundleKey].CloseBundle();
                m_OpenedBundles.Remove(aBundleKey);
            }
        }

        private WWW OpenBundleForTime(string aBundleKey, float aTimeToClose)
        {
            // Goes through the normal OpenBundle, so the timer adds to the reference count and
            // does not replace it.
            WWW www = OpenBundle(aBundleKey, m_BundlesInfo[aBundleKey].m_Version);

            if (www != null)
            {
                if (m_OpenedBundlesTimer.ContainsKey(aBundleKey))
                {
                    // The longer wait wins: a bundle with 3 s left asked for 10 s gets 10 s, and
                    // asked for 2 s keeps 3 s.
                    if (aTimeToClose > m_OpenedBundlesTimer[aBundleKey])
                    {
                        m_OpenedBundlesTimer[aBundleKey] = aTimeToClose;
                    }
                }
                else
                {
                    m_OpenedBundlesTimer.Add(aBundleKey, aTimeToClose);
                    // A table that has just gone from empty to one entry means the countdown
                    // coroutine has ended, since it exits when the table is empty, so a new one is
                    // started.
                    if (m_OpenedBundlesTimer.Count == 1)
                    {
                        StartCoroutine(CloseBundleForTime());
                    }
                }
            }
            return www;
        }

        private IEnumerator CloseBundleForTime()
        {
            while (m_OpenedBundlesTimer.Count > 0)
            {
                // Measures real time across the wait, because WaitForSeconds follows scaled time,
                // so the timers count down in real seconds even when the game is slowed or paused.
                float deltatime = Time.realtimeSinceStartup;
                yield return new WaitForSeconds(0.5F);
                deltatime = Time.realtimeSinceStartup - deltatime;
                // Iterates over a copy of the keys, because expired keys are removed inside the
                // loop.
                foreach (string key in new List<string>(m_OpenedBundlesTimer.Keys))
                {
                    m_OpenedBundlesTimer[key] = m_OpenedBundlesTimer[key] - deltatime;
                    // If time is up close opened bundle
                    if (m_OpenedBundlesTimer[key] <= 0)
                    {
                        m_OpenedBundlesTimer.Remove(key);

                        //Delayed closure
                        TryCloseBundle(key);
                    }
                }
            }
        }

        IEnumerator LoadStreamedLevel(RData aStreamedName)
        {
            // Streamed scenes live in the _StreamedScene entry, yet the version passed is the main
            // bundle's, so both must carry the same version.
            string key = m_ResourcesInfos[aStreamedName] + STREAMED_SCENE_TAG;

            WWW bundle = OpenBundle(key, m_BundlesInfo[m_ResourcesInfos[aStreamedName]].m_Version);
            yield return bundle;

            if (string.IsNullOrEmpty(bundle.error) && bundle.isDone)
            {
                // Reading assetBundle loads the bundle, which lets SceneManager.LoadSceneAsync
                // find the scene by its RData name.
                AssetBundle loadedBundle = bundle.assetBundle;
                yield return SceneManager.LoadSceneAsync(aStreamedName.name);
                // The bundle is closed only after the scene has loaded. On an error it is not
                // closed.
                CloseBundle(key);
            }
            else
            {
                m_Logger.LogError("LoadStreamedLevel : Unable to load the corresponding streamed scene : " + bundle.error);
            }
        }

        /// <summary>
        /// Check if the specified one is available or not.
        /// </summary>
        /// <param name="aBundles">The bundle keys to check</param>
        public bool IsBundleAvailable(params string [] aBundles)
        {
            // Copies the params array into a list for the main overload.
            return IsBundleAvailable(new List<string>(aBundles));
        }

        /// <summary>
        /// Check if the specified one is available or not.
        /// </summary>
        /// <param name="aBundles">The bundle keys to check</param>
        public bool IsBundleAvailable(List<string> aBundles)
        {
            // Every key must exist and be Valid. An empty list returns true.
            foreach (var bundle in aBundles)
            {
                if (!m_BundlesInfo.ContainsKey(bundle))
                    return false;
                if (!m_BundlesInfo[bundle].Valid)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Check if the bundles downloaded are corrupted.
        /// </summary>
        /// <returns>The list of bundles corrupted</returns>
        public Coroutine<List<BundleInfos>> CheckFileIntegrity()
        {
            // The returned coroutine's value is the list of bundles whose files on disk fail their
            // MD5, and it is empty when the index cannot be fetched.
            List<BundleInfos> corruptedBundles = new List<BundleInfos>();
            return this.StartCoroutine<List<BundleInfos>>(CheckFileIntegrity_Internal(corruptedBundles));
        }

        IEnumerator CheckFileIntegrity_Internal(ICollection<BundleInfos> aList)
        {
            // Downloads the current index again so that the files are compared against the
            // server's hashes, not the saved ones.
            string targetUrl = m_CurrentSettings.m_AssetsBundleRoot + m_CurrentSettings.m_AssetsBundleName;
            using (WWW request = new WWW(targetUrl))
            {
                yield return request;

                if (string.IsNullOrEmpty(request.error) && request.bytes != null)
                {
                    var result = AssetBundleData.FromBytes(request.bytes);
                    foreach (var bundleInfo in result.m_AssetBundleInfos)
                    {
                        string key = bundleInfo.GetKeyName();

                        bool notIgnored = ShouldWeGetThisBundle(key);
                        if (notIgnored)
                        {
                            if (!Application.isWebPlayer)
                            {
                                // A main file is checked only when the local version equals the
                                // remote one and the remote MD5 is set, so bundles with a
                                // different version are not reported.
                                if (m_BundlesInfo.ContainsKey(key) && m_BundlesInfo[key].m_Version == bundleInfo.m_Version && !string.IsNullOrEmpty(bundleInfo.m_MD5))
                                {
                                    string bundlePath = m_DirectoryOutput + "/" + bundleInfo.m_Path.Replace("/", "_");
                                    if (!MD5Hash.CompareHashToFile(bundleInfo.m_MD5, bundlePath))
                                    {
                                        aList.Add(bundleInfo);
                                    }
                                }
                            }

                            // SceneManagement
                            if (bundleInfo.m_LinkedToStreamedScene && !Application.isWebPlayer)
                            {
                                string scenePath = m_DirectoryOutput + "/" + bundleInfo.m_Path.Replace("/", "_").Replace(".assetbundle", ".unity3d");
                                if (!MD5Hash.CompareHashToFile(bundleInfo.m_SceneMD5, scenePath))
                                {
                                    aList.Add(bundleInfo);
                                }
                            }
                        }
                    }
                }
                else
                {
                    LogAssetBundleError(AssetBundleError.CheckIntegrityFailed, request.url, request.error);
                }
            }

            yield return aList;
        }

        public Coroutine DownloadBundles(List<BundleInfos> aBundleList, BundleDownloadProgress aProgression)
        {
            // Totals are computed from the list before downloading starts, so Ratio begins at 0
            // for a non-empty list.
            aProgression.Init(aBundleList);
            return StartCoroutine(DownloadBundles_Internal(aBundleList, aProgression));
        }

        // Simple wrapper without progression reporting. Useful for download on demand this if you're tracking progression yourself.
        public Coroutine DownloadBundles(List<BundleInfos> aBundleList)
        {
            // Passes a fresh progress object that nobody reads, so no progress events reach the
            // caller.
            return StartCoroutine(DownloadBundles_Internal(aBundleList, new BundleDownloadProgress()));
        }

        IEnumerator DownloadBundles_Internal(List<BundleInfos> aBundleList, BundleDownloadProgress aProgression)
        {
            // Downloads one bundle after another, stops at the first failure, and finalizes only
            // when every bundle succeeded.
            if (aBundleList != null && aBundleList.Count > 0)
            {
                bool failed = false;
                foreach (BundleInfos bundle in aBundleList)
                {
                    string key = bundle.GetKeyName();

                    string disposition = GetAssetBundleTempDiskPosition(bundle.m_Path);
                    WWW download = null;
                    // A temp file from an earlier attempt that matches the MD5 is read back
                    // through a file URL and not downloaded again.
                    if (!Application.isWebPlayer && AllalorTools.IO.File.Exists(disposition) && MD5Hash.CompareHashToFile(bundle.m_MD5, disposition))
                    {
                        download = new WWW("file:///" + disposition);
                    }

                    // Bundles with no MD5 and no temp file get no download, but they are still
                    // finalized later, without a file move.
                    if(download == null && !string.IsNullOrEmpty(bundle.m_MD5))
                    {
                        string adressUrl = m_CurrentSettings.m_AssetsBundleRoot;
                        adressUrl = adressUrl.Substring(0, adressUrl.LastIndexOf("/", StringComparison.Ordinal));
                        // Same two-segment trimming as UpdateAllBundle_Internal: root "a/b/c/"
                        // gives "a/b/V5/path".
                        adressUrl = adressUrl.Substring(0, adressUrl.LastIndexOf("/", StringComparison.Ordinal));
                        if (Application.isWebPlayer)
                        {
                            download = WWW.LoadFromCacheOrDownload(adressUrl + "/" + "V" + bundle.m_Version + "/" + bundle.m_Path, bundle.m_Version);
                        }
                        else
                        {
                            download = new WWW(adressUrl + "/" + "V" + bundle.m_Version + "/" + bundle.m_Path);
                        }
                    }

                    int previousProgress = aProgression.CurrentProgress;
                    if (download != null)
                    {
                        while (!download.isDone && string.IsNullOrEmpty(download.error))
                        {
                            // Progress is the bytes done before this file plus its fraction of the
                            // size: previous 1000, size 2000 and progress 0.35 give 1700.
                            aProgression.SetProgression(Mathf.CeilToInt(previousProgress + download.progress * bundle.m_Size));
                            yield return null;
                        }

                        // The file's full size is counted even when it failed, so the total still
                        // reaches the expected end.
                        aProgression.SetProgression(Mathf.CeilToInt(previousProgress + bundle.m_Size));

                        if (!string.IsNullOrEmpty(download.error) || !download.isDone)
                        {
                            LogAssetBundleError(AssetBundleError.DownloadFailed, download.url, download.error);
                            failed = true;
                        }
                        else if (!Application.isWebPlayer && MD5Hash.GetHash(download.bytes) != bundle.m_MD5)
                        {
                            LogAssetBundleError(AssetBundleError.DownloadFailed, download.url, "The download's MD5 is not " + bundle.m_MD5);
                            failed = true;
                        }
                        else
                        {
                            try
                            {
                                // Reading assetBundle checks that the bytes load as a bundle. An
                                // exception marks the download as failed before anything is saved.
                                AssetBundle temp = download.assetBundle;
                            }
                            catch (Exception)
                            {
                                LogAssetBundleError(AssetBundleError.DownloadFailed, download.url, download.error);
                                failed = true;
                            }
                        }

                        if (!failed)
                        {
                            if (!SaveBundleOnDisk(download, disposition))
                            {
                                m_Logger.LogWarning("Failed : " + key);
                                failed = true;
                            }
                            else
                            {
                                // After saving, the bundle is unloaded with false, so objects
                                // already loaded from it stay alive while the bundle data is
                                // freed.
                                download.assetBundle.Unload(false);
                            }
                        }
                        download.Dispose();
                    }

                    // SceneManagement
                    if (bundle.m_LinkedToStreamedScene)
                    {
                        disposition = GetAssetBundleTempDiskPosition(bundle.m_Path).Replace(".assetbundle", ".unity3d");
                        download = null;

                        // A scene temp file left from an earlier attempt is hashed, and when the
                        // hash matches it is reused through a file URL.
                        if (!Application.isWebPlayer && AllalorTools.IO.File.Exists(disposition))
                        {
                            using (var file = AllalorTools.IO.File.OpenRead(disposition))
                            using (var reader = new BinaryReader(file))
                            {
                                string hash = MD5Hash.GetHash(reader.ReadBytes((int)file.Length));
                                if (hash == bundle.m_MD5)
                                {
                                    download = new WWW("file:///" + disposition);
                                }
                            }
                        }

                        if (download == null)
                        {
                            // Access the URL without using local MD5
                            if (Application.isWebPlayer)
                            {
                                download = WWW.LoadFromCacheOrDownload(m_CurrentSettings.m_AssetsBundleRoot + "../" + "V" + bundle.m_Version + "/" + bundle.m_Path.Replace(".assetbundle", ".unity3d"), bundle.m_Version);
                            }
                            else
                            {
                                download = new WWW(m_CurrentSettings.m_AssetsBundleRoot + "../" + "V" + bundle.m_Version + "/" + bundle.m_Path.Replace(".assetbundle", ".unity3d"));
                            }
                        }

                        previousProgress = aProgression.CurrentProgress;
                        // Progress for the scene is weighted by m_StreamedSceneSize, starting from
                        // the count reached after the main file.
                        while (!download.isDone)
                        {
                            aProgression.SetProgression(Mathf.CeilToInt(previousProgress + download.progress * bundle.m_StreamedSceneSize));
                            yield return null;
                        }

                        aProgression.SetProgression(Mathf.CeilToInt(previousProgress + bundle.m_StreamedSceneSize));

                        if (!string.IsNullOrEmpty(download.error) || !download.isDone)
                        {
                            LogAssetBundleError(AssetBundleError.DownloadFailed, download.url, download.error);
                            failed = true;
                        }
                        else if (!Application.isWebPlayer && MD5Hash.GetHash(download.bytes) != bundle.m_SceneMD5)
                        {
                            LogAssetBundleError(AssetBundleError.DownloadFailed, download.url, "The download's MD5 is not " + bundle.m_SceneMD5);
                            failed = true;
                        }
                        else if (!Application.isWebPlayer)
                        {
                            // The scene bytes are written directly to the temp path. On the web
                            // player nothing is saved.
                            if (!SaveWwwOnDisk(download.bytes, download.url, disposition))
                            {
                                m_Logger.LogWarning("Failed : " + disposition);
                                failed = true;
                            }
                        }

                        download.Dispose();
                    }

                    if (failed)
                    {
                        // Stops at the first failure. Files already saved stay in the temp folder
                        // and can be reused by the MD5 check on the next call.
                        break;
                    }
                }

                if (!failed)
                {
                    FinalizeUpdate(aBundleList);
                }
            }
        }

        private void FinalizeUpdate(List<BundleInfos> aBundleList)
        {
            // Unlike the queued version, every listed bundle is moved and marked valid without
            // comparing MD5 with the stored entry, and no bundle is removed and m_BundleVersion is
            // left as it is.
            foreach (BundleInfos bundle in aBundleList)
            {
                string key = bundle.GetKeyName();

                // Maps the bundle's RData first, so that assets become resolvable as soon as the
                // entry is valid.
                UpdateResourcesInfos(key, bundle);

                if (!string.IsNullOrEmpty(bundle.m_MD5))
                {
                    m_FileWriter.Move(GetAssetBundleTempDiskPosition(bundle.m_Path), GetAssetBundleDiskPosition(bundle.m_Path));
                }

                //Yes, this is ugly as fuuuuuu
                //A stream scene comes built-in in the same bundle. But when it's time to load it (and unload it) we want to seperate it because
                //it can weight several hundreds of Mo and it would add too much lag to load and unload the entire thing.
                //So when available we consider that a seperated assetbundle is to be used simply with the .unity3d extension instead of the .assetbundle.
                if (bundle.m_LinkedToStreamedScene)
                {
                    m_FileWriter.Move(GetAssetBundleTempDiskPosition(bundle.m_Path).Replace(".assetbundle", ".unity3d"), GetAssetBundleDiskPosition(bundle.m_Path).Replace(".assetbundle", ".unity3d"));

                    BundleInfos streamedBundleInfo = new BundleInfos(bundle.m_Path.Replace(".assetbundle", ".unity3d"), bundle.m_Version, bundle.m_StreamedSceneSize, bundle.m_SceneMD5, false, 0, string.Empty);
                    if (m_BundlesInfo.ContainsKey(key + STREAMED_SCENE_TAG))
                    {
                        //Replacing in case of partial update (automatic streaming for example)
                        m_BundlesInfo[key + STREAMED_SCENE_TAG] = streamedBundleInfo;
                    }
                    else
                    {
                        m_BundlesInfo.Add(key + STREAMED_SCENE_TAG, streamedBundleInfo);
                    }
                    m_BundlesInfo[key + STREAMED_SCENE_TAG].Valid = true;
                }

                if (m_BundlesInfo.ContainsKey(key))
                {
                    //Replacing in case of partial update (automatic streaming for example)
                    m_BundlesInfo[key] = bundle;
                }
                else
                {
                    m_BundlesInfo.Add(key, bundle);
                }
                m_BundlesInfo[key].Valid = true;
            }

            // Saves once after all entries are updated, so a failure partway through the loop
            // leaves the saved file as it was.
            ProfileManager.InstanceQuick.SaveDataToFile(DATA_FILE_NAME);

            //Security
            if (m_ExistingResourcesLookup != null)
            {
                m_ExistingResourcesLookup.Clear();
                m_ExistingResourcesLookup = null;
            }
        }

        /// <summary>
        /// Watches a request for stalls: idle time grows only over frames where downloadProgress
        /// did not move, and any movement resets it. The request is aborted once it has been idle
        /// longer than aTimeout seconds, or as soon as m_UpdateFailed is set.
        /// </summary>
        IEnumerator SendUnityWebRequestAndValidateTimeout(UnityWebRequest aRequest, float aTimeout = 20f)
        {
            /*EDGE CASES : for example download size 100
               bytes, timeout 10 sec, download 10 bytes at frame 10, then timeout
               at frame 11, download clogged at 20 bytes, from frame 11 to 21,
               download go to 30 byte, we detect it at the timeout at frame
               21, however we did hit timeout before that and treated it as
               a normal workflow*/

            float before = Time.realtimeSinceStartup;
            float timer = 0;

            // The last seen progress value. Comparing it each frame tells whether any bytes came
            // in since the previous frame.
            float progress = aRequest.downloadProgress;
            bool isTimeOut = false;

            aRequest.Send();
            while (!isTimeOut && !aRequest.isDone && !aRequest.isError && !m_UpdateFailed)
            {
                yield return null;
                if (progress == aRequest.downloadProgress)
                {
                    // Adds the real time since the previous frame, so with aTimeout 20 a request
                    // idle for 21 real seconds times out.
                    timer += Time.realtimeSinceStartup - before;
                    isTimeOut = timer > aTimeout;
                }
                else
                {
                    timer = 0;
                }
                progress = aRequest.downloadProgress;
                before = Time.realtimeSinceStartup;
            }

            // Aborts a timed-out request only if it has not finished or errored in the meantime,
            // and aborts any request once an update has failed.
            if((isTimeOut && !aRequest.isDone && !aRequest.isError) || m_UpdateFailed)
            {
                aRequest.Abort();
            }
        }
    }
}
