// A plain stand-in for the Unity engine, not Unity's code: the application's folders and platform, logging, math, the device.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer,
        WindowsPlayer,
        IPhonePlayer,
        OSXWebPlayer,
        WindowsWebPlayer,
    }

    /// <summary>
    /// The folders and the platform are set by the host before the game starts (stand-in only).
    /// </summary>
    public static class Application
    {
        public static string persistentDataPath { get; set; }
        public static string dataPath { get; set; }
        public static RuntimePlatform platform { get; set; }

        public static bool isWebPlayer
        {
            get { return platform == RuntimePlatform.OSXWebPlayer || platform == RuntimePlatform.WindowsWebPlayer; }
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    /// <summary>
    /// Writes to the standard output.
    /// </summary>
    public static class Debug
    {
        public static void Log(object aMessage)
        {
            Console.Out.WriteLine(aMessage);
        }

        public static void LogWarning(object aMessage)
        {
            Console.Out.WriteLine("Warning: " + aMessage);
        }

        public static void LogError(object aMessage)
        {
            Console.Out.WriteLine("Error: " + aMessage);
        }
    }

    public static class Mathf
    {
        public static int CeilToInt(float aValue)
        {
            return (int)Math.Ceiling(aValue);
        }
    }
}

namespace UnityEngine.iOS
{
    public static class Device
    {
        public static void SetNoBackupFlag(string aPath)
        {
            // a device call: there is no iCloud backup to exclude the file from here
        }
    }
}
