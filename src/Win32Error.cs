using System;
using System.ComponentModel;

namespace Cyleno.Backup.PSDirectLib
{
    /// <summary>
    /// The Win32 error codes that the file manager maps to .NET exceptions.
    /// </summary>
    internal enum Win32Error
    {
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_PATH_NOT_FOUND = 3,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_DRIVE = 15,
        ERROR_INVALID_NAME = 123,
        ERROR_FILENAME_EXCED_RANGE = 206,
        ERROR_OPERATION_ABORTED = 995
    }

    internal static class Win32ErrorExm
    {
        /// <summary>
        /// Gives a Win32Exception that carries the code and its system message.
        /// </summary>
        public static Win32Exception GetException(Win32Error error)
        {
            return new Win32Exception((int)error);
        }

        /// <summary>
        /// Gives HRESULT_FROM_WIN32 of the code.
        /// </summary>
        public static int MakeHResult(Win32Error error)
        {
            int code = (int)error;
            return (code <= 0) ? code : unchecked((int)(((uint)code & 0x0000FFFF) | 0x80070000));
        }
    }
}
