namespace BelmeZa
{
    /// <summary>
    /// Holds the data loader that RData's calls go to.
    /// </summary>
    public static class Data
    {
        public static IDataLoader Loader { get; private set; }

        public static void RegisterDataLoader(IDataLoader aLoader)
        {
            Loader = aLoader;
        }

        public static void UnRegisterDataLoader(IDataLoader aLoader)
        {
            if (Loader == aLoader)
            {
                Loader = null;
            }
        }
    }
}
