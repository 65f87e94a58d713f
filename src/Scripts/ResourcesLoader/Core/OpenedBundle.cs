/*
 * Wraps a WWW bundle download together with a request count that starts at one.
 */
using UnityEngine;

namespace BelmeZa
{

    internal class OpenedBundle
    {
        public WWW m_Bundle;
        public int m_Request;

        public OpenedBundle( WWW aBundle )
        {
            m_Bundle = aBundle;
            m_Request = 1;
        }

        // Unload internal AssetBundle data and Dispose internal download
        public void CloseBundle()
        {
            if ( m_Bundle != null )
            {
                // Unload(false) frees the bundle's data but keeps any assets already loaded from
                // it. It is called only when the download finished without error and produced a
                // bundle.
                if (m_Bundle.isDone && string.IsNullOrEmpty(m_Bundle.error) && m_Bundle.assetBundle != null)
                {
                    m_Bundle.assetBundle.Unload(false);
                }
                m_Bundle.Dispose();
            }
        }
    }
}
