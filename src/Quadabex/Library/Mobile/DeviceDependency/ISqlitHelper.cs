namespace Quadabex.Library.Mobile.DeviceDependency
{
    /// <summary>
    /// The platform's (Android, iOS) database file helper, registered with the Xamarin.Forms
    /// DependencyService or handed in by the app; the library holds only the interface.
    /// </summary>
    public interface ISqlitHelper
    {
        string PlatformDatabasePath { get; }

        /// <summary>
        /// True when the database ships as an asset that is copied to PlatformDatabasePath.
        /// </summary>
        bool IsDatabaseOnCopyMode { get; }

        long DatabaseFileLength { get; }

        long DatabaseFileAssetLength { get; }

        /// <summary>
        /// Set by the start-up; CopyDatabase replaces the file when it is true.
        /// </summary>
        bool ForceCopy { get; set; }

        bool HasSettingsTable { get; }

        int CurrentVersion { get; }

        void CopyDatabase();
    }
}
