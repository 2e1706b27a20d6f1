/*
 * Stages files on the VM host for guest copies and removes staged folders.
 */
using System;

namespace Cyleno.Backup.PSDirectLib
{
    interface IFileManager : IDisposable
    {
        string CopyFileToHost(string src);
        void CopyFileFromHost(string src, string dst);
        void DeleteFolder(string path);
        string GetRealPath(string path);
    }
}
