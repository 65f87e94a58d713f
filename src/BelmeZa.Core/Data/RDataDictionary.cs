using System.Collections.Generic;

namespace BelmeZa
{
    public enum RDataAddResult
    {
        kSuccess,
        kError,
    }

    public class RDataValue
    {
        public readonly RData m_RData;

        public RDataValue(RData aRData)
        {
            m_RData = aRData;
        }
    }

    /// <summary>
    /// Every RData known to the game, by GUID.
    /// </summary>
    public static class RDataDictionary
    {
        static readonly Dictionary<string, RDataValue> m_Values = new Dictionary<string, RDataValue>();

        /// <summary>
        /// Adds or replaces the value of aGuid; kError when it cannot (no GUID, no value).
        /// </summary>
        public static RDataAddResult AddValue(string aGuid, RDataValue aValue)
        {
            if (string.IsNullOrEmpty(aGuid) || aValue == null)
                return RDataAddResult.kError;
            m_Values[aGuid] = aValue;
            return RDataAddResult.kSuccess;
        }

        public static bool Contains(string aGuid)
        {
            return m_Values.ContainsKey(aGuid);
        }
    }
}
