/*
 * Works out the application's folder paths once, on first use of the class, and creates them on
 * disk. An environment variable compared with a fixed string chooses between two folder names. The
 * chosen folder sits under the user's local application data folder, with state, downloads and
 * logs subfolders inside it.
 */
namespace Licensing
{
    internal static class AppPaths
    {
        public static readonly bool IsPortable;
        public static readonly string FolderName;
        public static readonly string BaseDirectory;
        public static readonly string StateDirectory;
        public static readonly string DownloadsDirectory;
        public static readonly string LogsDirectory;

        static AppPaths()
        {
            // An unset variable reads as null, so IsPortable is false unless the value matches
            // exactly.
            IsPortable = System.Environment.GetEnvironmentVariable(Resources.StringTable.GetString25()) == Resources.StringTable.GetString26();
            FolderName = IsPortable ? Resources.StringTable.GetString28() : Resources.StringTable.GetString27();
            BaseDirectory = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                FolderName);
            StateDirectory = System.IO.Path.Combine(BaseDirectory, Resources.StringTable.GetString29());
            DownloadsDirectory = System.IO.Path.Combine(BaseDirectory, Resources.StringTable.GetString30());
            LogsDirectory = System.IO.Path.Combine(BaseDirectory, Resources.StringTable.GetString31());
            // Creating each subfolder also creates BaseDirectory; existing folders are left as
            // they are. An IO failure here surfaces as a TypeInitializationException on first use
            // of the class.
            System.IO.Directory.CreateDirectory(StateDirectory);
            System.IO.Directory.CreateDirectory(DownloadsDirectory);
            System.IO.Directory.CreateDirectory(LogsDirectory);
        }
    }
}
