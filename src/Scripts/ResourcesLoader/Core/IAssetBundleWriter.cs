namespace BelmeZa
{
    /// <summary>
    /// Where downloaded bundles go: the disk (AssetBundleWriter), or nowhere on a web player (AssetBundleWebWriter).
    /// </summary>
    public interface IAssetBundleWriter
    {
        /// <summary>
        /// On a web player nothing is written, so the SavedAssets folder never appears.
        /// </summary>
        void WriteOnDisk(string filePath, byte[] bytes);
        void Move(string aFilePath, string aDestinationPath);
        void Delete(string aFilePath);
    }
}
