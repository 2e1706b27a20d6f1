using System;

namespace Cyleno.Backup.PSDirectLib
{
    /// <summary>
    /// The file manager for a local host, where the caller's paths are already host paths; it
    /// copies and deletes nothing, so the caller's own folders stay.
    /// </summary>
    internal class CNullFileManager : IFileManager
    {
        public string CopyFileToHost(string src)
        {
            return src;
        }

        public void CopyFileFromHost(string src, string dst)
        {
        }

        public void DeleteFolder(string path)
        {
        }

        public string GetRealPath(string path)
        {
            return path;
        }

        public void Dispose()
        {
        }
    }
}
