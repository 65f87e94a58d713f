// A plain stand-in for the Unity engine, not Unity's code: WWW and UnityWebRequest really fetch file:// and http:// URLs.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// One fetch: a file:// URL is read at once, an http:// one on a background task.
    /// </summary>
    internal sealed class Fetch
    {
        static readonly HttpClient m_Client = new HttpClient();
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        internal volatile bool m_Done;
        internal volatile float m_Progress;
        internal byte[] m_Bytes;
        internal string m_Error;

        internal Fetch(string aUrl)
        {
            if (aUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // "file:///" + an absolute path gives four slashes; ../ segments are resolved
                string path = Path.GetFullPath("/" + Uri.UnescapeDataString(aUrl.Substring(7)).TrimStart('/'));
                try
                {
                    m_Bytes = File.ReadAllBytes(path);
                }
                catch (Exception ex)
                {
                    m_Error = "Couldn't open file " + path + " : " + ex.Message;
                }
                m_Done = true;
            }
            else
            {
                Task.Run(() => Download(aUrl));
            }
        }

        async Task Download(string aUrl)
        {
            try
            {
                using (HttpResponseMessage response = await m_Client.GetAsync(aUrl, HttpCompletionOption.ResponseHeadersRead, m_Cancel.Token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        m_Error = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                    else
                    {
                        long length = response.Content.Headers.ContentLength ?? 0;
                        MemoryStream data = new MemoryStream();
                        using (Stream stream = await response.Content.ReadAsStreamAsync(m_Cancel.Token))
                        {
                            byte[] buffer = new byte[16384];
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, m_Cancel.Token)) > 0)
                            {
                                data.Write(buffer, 0, read);
                                m_Progress = length > 0 ? data.Length / (float)length : 0;
                            }
                        }
                        m_Bytes = data.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                m_Error = ex.Message;
            }
            m_Done = true;
        }

        internal void Cancel()
        {
            m_Cancel.Cancel();
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Fetch m_Fetch;
        AssetBundle m_AssetBundle;

        public WWW(string aUrl)
        {
            url = aUrl;
            m_Fetch = new Fetch(aUrl);
        }

        /// <summary>
        /// The stand-in keeps no cache: it fetches the URL.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string aUrl, int aVersion)
        {
            return new WWW(aUrl);
        }

        public string url { get; private set; }

        public bool isDone
        {
            get { return m_Fetch.m_Done; }
        }

        public string error
        {
            get { return isDone ? m_Fetch.m_Error : null; }
        }

        public byte[] bytes
        {
            get { return isDone ? m_Fetch.m_Bytes : null; }
        }

        public float progress
        {
            get { return isDone ? 1 : m_Fetch.m_Progress; }
        }

        public override bool keepWaiting
        {
            get { return !isDone; }
        }

        /// <summary>
        /// The bundle read from the fetched bytes, null when there are none.
        /// </summary>
        public AssetBundle assetBundle
        {
            get
            {
                if (m_AssetBundle == null && bytes != null)
                {
                    m_AssetBundle = new AssetBundle(bytes);
                }
                return m_AssetBundle;
            }
        }

        public void Dispose()
        {
            m_Fetch.Cancel();
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal Fetch m_Fetch;

        public byte[] data
        {
            get { return m_Fetch != null && m_Fetch.m_Done ? m_Fetch.m_Bytes : null; }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        Fetch m_Fetch;

        public static UnityWebRequest Get(string aUrl)
        {
            return new UnityWebRequest { url = aUrl, downloadHandler = new DownloadHandler() };
        }

        public string url { get; private set; }
        public DownloadHandler downloadHandler { get; private set; }

        public AsyncOperation Send()
        {
            // Each Send starts a new fetch and replaces the last one, unlike Unity, which refuses
            // to send the same request a second time.
            m_Fetch = new Fetch(url);
            downloadHandler.m_Fetch = m_Fetch;
            return new AsyncOperation(m_Fetch);
        }

        public bool isDone
        {
            get { return m_Fetch != null && m_Fetch.m_Done; }
        }

        public string error
        {
            get { return isDone ? m_Fetch.m_Error : null; }
        }

        public bool isError
        {
            get { return error != null; }
        }

        public float downloadProgress
        {
            get { return m_Fetch == null ? 0 : (isDone ? 1 : m_Fetch.m_Progress); }
        }

        public void Abort()
        {
            if (m_Fetch != null)
            {
                m_Fetch.Cancel();
            }
        }

        public void Dispose()
        {
            Abort();
        }
    }
}
