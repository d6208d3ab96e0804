// Stand-in for the phone's isolated storage (the folder $PHONE_DATA/IsolatedStore, `\` separating folders
// as on the phone) and its data connection (on unless the console says `network off`).
using System;
using System.IO;
using System.Linq;

namespace System.IO.IsolatedStorage
{
    public class IsolatedStorageFile : IDisposable
    {
        readonly string root;
        IsolatedStorageFile(string root) { this.root = root; }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            string root = Path.Combine(global::Phone.Program.DataDir, "IsolatedStore");
            Directory.CreateDirectory(root);
            return new IsolatedStorageFile(root);
        }

        internal string Full(string path) { return Path.Combine(root, path.Replace('\\', '/').TrimStart('/')); }

        public bool FileExists(string path) { return File.Exists(Full(path)); }
        public bool DirectoryExists(string path) { return Directory.Exists(Full(path)); }
        public void CreateDirectory(string dir) { Directory.CreateDirectory(Full(dir)); }
        /// <summary>
        /// A missing file is passed over here, as File.Delete does, whereas the phone's DeleteFile
        /// throws IsolatedStorageException.
        /// </summary>
        public void DeleteFile(string file) { File.Delete(Full(file)); }
        public IsolatedStorageFileStream CreateFile(string path) { return OpenFile(path, FileMode.Create); }
        public IsolatedStorageFileStream OpenFile(string path, FileMode mode) { return OpenFile(path, mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite); }
        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access) { return new IsolatedStorageFileStream(path, mode, access, this); }

        public string[] GetFileNames(string searchPattern)
        {
            string full = Full(searchPattern);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir, Path.GetFileName(full)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public void Dispose() { }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        internal readonly string PhonePath;

        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, IsolatedStorageFile isf)
            : base(isf.Full(path), mode, access, FileShare.ReadWrite | FileShare.Delete)
        {
            PhonePath = path;
        }
    }
}

namespace System.Net.NetworkInformation
{
    public static class NetworkInterface
    {
        internal static volatile bool Available = true;
        public static bool GetIsNetworkAvailable() { return Available; }
    }
}
