/*
 * Holds bundle loader settings as a Unity asset and turns the patterns in m_IncludedAssetbundles
 * into Regex objects, building each distinct pattern once and reusing it afterwards.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BelmeZa
{
    public class AssetBundleSettings : ScriptableObject
    {
        public int mAppVersion;
        public string m_AssetsBundleRoot = string.Empty;
        public string m_AssetsBundleName = "AssetsBundle-WindowsStandalone.bytes";

        public List<string> m_IncludedAssetbundles = new List<string>();

        /// <summary>
        /// Keyed by the exact pattern string. It is private and not serialized by Unity, so it
        /// fills lazily at runtime.
        /// </summary>
        private Dictionary<string, Regex> m_CachedRegexes = new Dictionary<string, Regex>();

        public Regex GetRegexByPattern(string pattern)
        {
            if (m_CachedRegexes.ContainsKey(pattern))
            {
                return m_CachedRegexes[pattern];
            }
            Regex lRegex = new Regex(pattern);
            m_CachedRegexes.Add(pattern, lRegex);
            return lRegex;
        }

        public Regex GetRegexByIndex(int patternIndex)
        {
            // Indexes past the end of the list return null instead of a regex.
            if ( patternIndex < m_IncludedAssetbundles.Count )
            {
                return GetRegexByPattern(m_IncludedAssetbundles[patternIndex]);
            }
            return null;
        }
    }
}
