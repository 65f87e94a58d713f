/*
 * Stores bundle files on the local file system through AllalorTools helpers, creating the parent
 * directories before writing or moving a file.
 */
using System.IO;
using UnityEngine;
using AllalorTools;

namespace BelmeZa
{
    public class AssetBundleWriter : IAssetBundleWriter
    {
        public void WriteOnDisk(string filePath, byte[] bytes)
        {
            AllalorTools.IO.Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            AllalorTools.IO.File.CreateAndWriteAllBytes(filePath, bytes);
            // On iOS the written file is flagged so that it is excluded from cloud backup.
            if ( Application.platform == RuntimePlatform.IPhonePlayer )
            {
                CurrentDevice.SetNoCloudBackupFlag( filePath );
            }
        }

        public void Move(string aFilePath, string aDestinationPath)
        {
            AllalorTools.IO.Directory.CreateDirectory(Path.GetDirectoryName(aDestinationPath));
            AllalorTools.IO.File.Move(aFilePath, aDestinationPath);
            // Unlike in WriteOnDisk, the flag is set here on every platform.
            CurrentDevice.SetNoCloudBackupFlag( aDestinationPath );
        }

        public void Delete(string aFilePath)
        {
            // A missing file is skipped without any error.
            if ( AllalorTools.IO.File.Exists(aFilePath) )
            {
                AllalorTools.IO.File.Delete( aFilePath );
            }
        }


    }
}
