// Stands in for the package Syroot.Windows.IO.KnownFolders, which is not served here: only
// KnownFolders.Downloads and its Path, which DownloadFile reads.
using System;
using System.IO;

namespace Syroot.Windows.IO
{
    /// <summary>
    /// The user's known folders.
    /// </summary>
    public static class KnownFolders
    {
        public static KnownFolder Downloads { get; } = new KnownFolder("Downloads");
    }

    /// <summary>
    /// One known folder under the user's profile.
    /// </summary>
    public class KnownFolder
    {
        private readonly string name;

        public KnownFolder(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The folder, created if missing, as Windows always has one.
        /// </summary>
        public string Path
        {
            get
            {
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name);
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
