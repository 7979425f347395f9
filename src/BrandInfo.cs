namespace CrimperUpdate
{
    public static class BrandInfo
    {
        public const string BrandName = "Kestrova";

        public static string LowerCaseBrandName
        {
            get { return BrandName.ToLowerInvariant(); }
        }

        // The app folders under AppUpdates\Android that are kept on the USB drive.
        public static readonly string[] AppFoldersToDownload = { "ECrimp", "CrimperMenu" };
    }
}
