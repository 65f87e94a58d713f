/*
 * Satisfies the bundle writer interface with methods that do nothing, so writing, moving and
 * deleting files have no effect.
 */
using UnityEngine;
using AllalorTools;

namespace BelmeZa
{
    public class AssetBundleWebWriter : IAssetBundleWriter
    {
        public void WriteOnDisk(string filePath, byte[] bytes)
        {

        }

        public void Move(string aFilePath, string aDestinationPath)
        {
        }

        public void Delete(string aFilePath)
        {
        }
    }
}
