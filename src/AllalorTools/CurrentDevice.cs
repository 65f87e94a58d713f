using System.IO;
using UnityEngine;

namespace AllalorTools
{
    public static class CurrentDevice
    {
        /// <summary>
        /// Whether the drive that holds persistentDataPath has aBytes free.
        /// </summary>
        public static bool HasStorageFreeSpace(long aBytes)
        {
            return new DriveInfo(Path.GetFullPath(Application.persistentDataPath)).AvailableFreeSpace >= aBytes;
        }

        /// <summary>
        /// Keeps the file out of the device's cloud backup (iPhone only).
        /// </summary>
        public static void SetNoCloudBackupFlag(string aPath)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                UnityEngine.iOS.Device.SetNoBackupFlag(aPath);
            }
        }
    }
}
