/*
 * Hands out one shared logger per tag from a static cache and prefixes each message with that tag.
 * A message passes when its LogType is Exception or its enum value is at most the filter's, in the
 * order Error, Assert, Warning, Log. Setting m_FilterLogType to Warning therefore drops Log
 * messages. Because Get returns the same object for a tag, a filter set by one caller applies to
 * all callers of that tag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelmeZa.Logging
{
    /// <summary>
    /// Writes "[tag] message" through UnityEngine.Debug, for the levels its filter lets through.
    /// </summary>
    public class TaggedLogger
    {
        static readonly Dictionary<string, TaggedLogger> m_Loggers = new Dictionary<string, TaggedLogger>();

        readonly string m_Tag;

        /// <summary>
        /// The least severe level written (LogType.Log writes everything, LogType.Error only errors).
        /// </summary>
        public LogType m_FilterLogType = LogType.Log;

        TaggedLogger(string aTag)
        {
            m_Tag = aTag;
        }

        /// <summary>
        /// The one logger of that tag.
        /// </summary>
        public static TaggedLogger Get(string aTag)
        {
            TaggedLogger logger;
            if (!m_Loggers.TryGetValue(aTag, out logger))
            {
                logger = new TaggedLogger(aTag);
                m_Loggers.Add(aTag, logger);
            }
            return logger;
        }

        public bool CanLog(LogType aLogType)
        {
            // Example: with filter Warning (2), Error (0), Assert (1) and Warning (2) pass, while
            // Log (3) is dropped; Exception (4) passes whatever the filter is.
            return aLogType == LogType.Exception || aLogType <= m_FilterLogType;
        }

        public void Log(string aMessage)
        {
            LogFormat(LogType.Log, "{0}", aMessage);
        }

        public void LogWarning(string aMessage)
        {
            LogFormat(LogType.Warning, "{0}", aMessage);
        }

        public void LogError(string aMessage)
        {
            LogFormat(LogType.Error, "{0}", aMessage);
        }

        public void LogFormat(LogType aLogType, string aFormat, params object[] aArgs)
        {
            if (!CanLog(aLogType))
                return;
            string message = "[" + m_Tag + "] " + string.Format(aFormat, aArgs);
            // Assert and Exception both fall through to Debug.LogError.
            if (aLogType == LogType.Log)
                Debug.Log(message);
            else if (aLogType == LogType.Warning)
                Debug.LogWarning(message);
            else
                Debug.LogError(message);
        }
    }
}
