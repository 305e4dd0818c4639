/*
 * Thin wrappers over the functions declared in Win32 that turn failure returns into .NET
 * exceptions through ThrowExceptionForWin32Error, which maps common error codes to specific
 * exception types and throws the Win32Exception itself for any other code. Each _Long variant
 * rewrites its path with EscapeLongPath into the \\?\ or \\?\UNC\ form and then calls the plain
 * wrapper; GetLongPathNameW_Long also strips that prefix from the result with UnescapeLongPath.
 * FindFirstFileW_Wrapper keeps one find handle open across FindFirstFileW and FindNextFileW calls
 * and closes it when enumeration ends, on FindClose, or on disposal. Handles returned by the mutex
 * and file helpers belong to the caller, who releases them with CloseHandle.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.TestStand.Utility
{
    /// <summary>
    /// Static Win32 wrapper functions
    /// </summary>
    public sealed class Win32Wrap
    {
        /// <summary>
        ///     +-------------------+-----------------------------------------+
        ///     |Use                |Prefix                                   |
        ///     +-------------------+-----------------------------------------+
        ///     |Standard DOS Path  |drive_letter:\                           |
        ///     +-------------------+-----------------------------------------+
        ///     |UNC                |\\server\share                           |
        ///     +-------------------+-----------------------------------------+
        /// </summary>
        internal const string UNC_PREFIX = @"\\";

        /// <summary>
        /// This prefix indicates to the Win32 wrappers that this path refers to
        /// a locally addressable drive that is perhaps longer than MAX_PATH chars
        ///     +-------------------+-----------------------------------------+
        ///     |Use                |Prefix                                   |
        ///     +-------------------+-----------------------------------------+
        ///     |Long Path          |\\?\drive_letter:\                       |
        ///     +-------------------+-----------------------------------------+
        /// </summary>
        private const string LONG_PATH_PREFIX = @"\\?\";

        /// <summary>
        /// Prefix for long UNC win32 paths
        /// </summary>
        private const string LONG_UNC_PATH_PREFIX = @"\\?\UNC\";

        /// <summary>
        /// Sends BCM_SETSHIELD to the given control, with wParam zero and lParam 1 to show the
        /// shield or 0 to hide it, and reports true for any non-zero SendMessage result.
        /// </summary>
        public static bool SendSetShieldMessage(System.Runtime.InteropServices.HandleRef controlReference, bool setShield)
        {
            int setShieldInt = setShield ? 1 : 0;
            IntPtr result = Win32.SendMessage(controlReference, Win32.BCM_SETSHIELD, IntPtr.Zero, (IntPtr)setShieldInt);
            if (IntPtr.Zero == result) // false
                return false;
            else // true
                return true;
        }

        public static IntPtr FindWindow(string windowTitle = "")
        {
            // The class-name argument is IntPtr.Zero, so the window is matched by its title alone.
            return Win32.FindWindow(IntPtr.Zero, windowTitle);
        }

        public static IntPtr SendStringMessage(System.Runtime.InteropServices.HandleRef windowHandle, uint messageCode = 0x0400, string messageString = "")
        {
            // A zero handle is rejected before any data is prepared, so no message buffer is
            // allocated in that case.
            if (windowHandle.Handle == System.IntPtr.Zero) throw new System.ArgumentNullException("windowHandle");

            var copyDataStruct = new Win32.CopyDataStruct();

            // SetMessage prepares the string inside the structure; DisposeMessage releases it only
            // after the send call has returned.
            copyDataStruct.SetMessage(messageString);

            var result = Win32.SendStringMessage(windowHandle, messageCode, IntPtr.Zero, ref copyDataStruct);

            copyDataStruct.DisposeMessage();

            return result;
        }

        /// <summary>
        /// Convenience overload for callers that do not need to know whether the named mutex
        /// existed before this call.
        /// </summary>
        public static IntPtr CreateMutex(string mutexName, bool initialOwner = false)
        {
            bool alreadyExists;
            return CreateMutex(mutexName, out alreadyExists, initialOwner);
        }

        public static IntPtr CreateMutex(string mutexName, out bool alreadyExists, bool initialOwner = false)
        {
            alreadyExists = false;
            // The returned handle must be released with CloseHandle by the caller, whether the
            // mutex was new or already existed.
            IntPtr mutex = Win32.CreateMutex(IntPtr.Zero, initialOwner, mutexName);  
            if (IntPtr.Zero == mutex)
            {
                ThrowExceptionForLastError();
            }
            else
            {
                // The last error is read right after a successful call, before any other call can
                // overwrite it; a non-null handle together with ERROR_ALREADY_EXISTS means an
                // existing mutex was opened rather than created.
                alreadyExists = ERROR_ALREADY_EXISTS == System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            }

            return mutex;
        }

        /// <summary>
        /// Returns true when ownership was obtained, including when the previous owner abandoned
        /// the mutex, false on timeout, and throws when the wait fails; the default timeout waits
        /// without limit.
        /// </summary>
        public static bool WaitForSingleObject(IntPtr mutex, uint timeout = Win32.INFINITE)
        {
            uint waitResult = Win32.WaitForSingleObject(mutex, timeout);

            if (waitResult == Win32.WAIT_OBJECT_0 || waitResult == Win32.WAIT_ABANDONED)
            {
                return true;
            }
            else if (waitResult == Win32.WAIT_TIMEOUT)
            {
                return false;
            }
            else if (waitResult == Win32.WAIT_FAILED)
            {
                ThrowExceptionForLastError();
            }

            // Reached only for a wait result not listed above, since the WAIT_FAILED branch always
            // throws.
            return false;
        }

        public static bool ReleaseMutex(IntPtr mutex)
        {
            bool result = Win32.ReleaseMutex(mutex); 
            
            // On failure, for example when the calling thread does not own the mutex, this throws,
            // so a returned value is always true.
            if (false == result)
            {
                ThrowExceptionForLastError();
            }

            return result;
        }

        public static bool CloseHandle(System.IntPtr handle)
        {
            // INVALID_HANDLE_VALUE is reported as false without calling CloseHandle; any other
            // handle is closed, and a failed close throws.
            if (Win32.INVALID_HANDLE_VALUE == handle)
                return false;

            if (false == Win32.CloseHandle(handle))
            {
                ThrowExceptionForLastError();
            }
           
            return true;
        }

        public static string GetLongPathNameW(string path)
        {
            // Initial buffer capacity of 1024 characters; the second call below runs only when the
            // first reports a larger required size.
            int bufferLength = 1024;
            StringBuilder buffer = new StringBuilder(bufferLength);

            // GetLongPathNameW returns the required size including the terminator when the buffer
            // is too small, the number of characters copied on success, and zero on failure.
            bufferLength = Win32.GetLongPathNameW(path, buffer, buffer.Capacity);
            if(bufferLength > buffer.Length)
            {
                buffer.EnsureCapacity(bufferLength);

                bufferLength = Win32.GetLongPathNameW(path, buffer, buffer.Capacity);
            }

            // Success requires a non-zero count that matches the length of the string the call
            // actually wrote into the buffer.
            if (bufferLength != 0 && bufferLength == buffer.Length)
                return buffer.ToString();

            // Another operation on the system could change short 
            // file names, so this method could fail.
            // Throw the appropriate exception.
            if (0 == bufferLength)
            {
                ThrowExceptionForLastError();
            }

            // file not found

            throw new System.IO.FileNotFoundException();
        }

        public static string GetLongPathNameW_Long(string path)
        {
            // UnescapeLongPath expects the result to still begin with a long-path prefix and
            // throws ArgumentException if it does not.
            string longPath = GetLongPathNameW(EscapeLongPath(path));

            return UnescapeLongPath(longPath);
        }

        public static IntPtr CreateFileW(string fileName, Win32.FileAccess desiredAccess, Win32.FileShare shareMode, IntPtr lpSecurityAttributes, Win32.CreationDisposition creationDisposition, Win32.FileAttributes flagsAndAttributes, IntPtr hTemplateFile)
        {
            var file_handle = Win32.CreateFileW(fileName, desiredAccess, shareMode, lpSecurityAttributes, creationDisposition, flagsAndAttributes, hTemplateFile);

            // The handle returned on success belongs to the caller and must be released with
            // CloseHandle.
            if (Win32.INVALID_HANDLE_VALUE == file_handle)
            {
                ThrowExceptionForLastError();
            }

            return file_handle;
        }

        public static void CreateDirectoryW(string newDirectory, IntPtr lpSecurityAttributes)
        {
            var ret = Win32.CreateDirectoryW(newDirectory, lpSecurityAttributes);

            if (ret == false)
            {
                ThrowExceptionForLastError();
            }
        }

        /// <summary>
        /// Accepts a standard drive or UNC path; EscapeLongPath adds the prefix, so the caller must
        /// not pass a path that already has one.
        /// </summary>
        public static IntPtr CreateFileW_Long(string fileName, Win32.FileAccess desiredAccess, Win32.FileShare shareMode, IntPtr lpSecurityAttributes, Win32.CreationDisposition creationDisposition, Win32.FileAttributes flagsAndAttributes, IntPtr hTemplateFile)
        {
            string longFilename = EscapeLongPath(fileName);

            return CreateFileW(longFilename, desiredAccess, shareMode, lpSecurityAttributes, creationDisposition, flagsAndAttributes, hTemplateFile);
        }

        public static void CreateDirectoryW_Long(string newDirectory, IntPtr lpSecurityAttributes)
        {
            string long_directory = EscapeLongPath(newDirectory);
            CreateDirectoryW(long_directory, lpSecurityAttributes);
        }

        public static long GetFileSizeEx(IntPtr hFile)
        {
            long fileSize;

            var retVal = Win32.GetFileSizeEx(hFile, out fileSize);
            
            if (false == retVal)
            {
                ThrowExceptionForLastError();
            }

            return fileSize;
        }

        /// <summary>
        /// Writes the whole array in one synchronous call with no OVERLAPPED structure and returns
        /// the byte count the system reports; lpBuffer must not be null, because its Length is read
        /// first.
        /// </summary>
        public static uint WriteFile(IntPtr hFile, byte[] lpBuffer)
        {
            uint numBytesWritten = 0;

            if (!Win32.WriteFile(hFile, lpBuffer, (uint)lpBuffer.Length, out numBytesWritten, IntPtr.Zero))
            {
                ThrowExceptionForLastError();
            }

            return numBytesWritten;
        }

        public static ulong GetFileSize(IntPtr hFile)
        {
            uint fileSizeHigh = 0;
            uint fileSizeLow = Win32.GetFileSize(hFile, out fileSizeHigh);

            // INVALID_FILE_SIZE can also be a genuine low word of a large file, so the call has
            // failed only when the last error is non-zero as well.
            if (Win32.INVALID_FILE_SIZE == fileSizeLow)
            {
                int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (lastError != 0)
                {
                    ThrowExceptionForWin32Error(lastError);
                }
            }

            // Joins the two 32-bit halves into one value; for example high 1 and low 16 give
            // 4294967296 + 16 = 4294967312.
            ulong fileSize = (((ulong)fileSizeHigh) << 32) | fileSizeLow;

            return fileSize;
        }

        /// <summary>
        /// This and the following move, copy, delete and remove wrappers return true on success and
        /// throw on failure, so none of them returns false.
        /// </summary>
        public static bool MoveFileExW(string existingFileName, string newFileName, Win32.MoveFileExFlags flags)
        {
            if (!Win32.MoveFileExW(existingFileName, newFileName, flags))
            {
                ThrowExceptionForLastError();
            }

            return true;
        }

        public static bool MoveFileExW_Long(string existingFileName, string newFileName, Win32.MoveFileExFlags flags)
        {
            return MoveFileExW(EscapeLongPath(existingFileName), EscapeLongPath(newFileName), flags);
        }

        public static bool CopyFileW(string existingFileName, string newFileName, bool bFailIfExists)
        {
            if (!Win32.CopyFileW(existingFileName, newFileName, bFailIfExists))
            {
                ThrowExceptionForLastError();
            }

            return true;
        }

        public static bool CopyFileW_Long(string existingFileName, string newFileName, bool bFailIfExists)
        {
            return CopyFileW(EscapeLongPath(existingFileName), EscapeLongPath(newFileName), bFailIfExists);
        }

        public static bool DeleteFileW(string fileName)
        {
            if (!Win32.DeleteFileW(fileName))
            {
                ThrowExceptionForLastError();
            }
            return true;
        }

        public static bool RemoveDirectoryW(string fileName)
        {
            if (!Win32.RemoveDirectoryW(fileName))
            {
                ThrowExceptionForLastError();
            }
            return true;
        }

        public static bool DeleteFileW_Long(string fileName)
        {
            return DeleteFileW(EscapeLongPath(fileName));
        }

        public static bool RemoveDirectoryW_Long(string fileName)
        {
            return RemoveDirectoryW(EscapeLongPath(fileName));
        }

        public static Win32.FileAttributes GetFileAttributesW(string path)
        {
            var attributes = Win32.GetFileAttributesW(path); 
            
            // INVALID_FILE_ATTRIBUTES is the failure marker, so a missing path surfaces as an
            // exception rather than as a flag value.
            if (Win32.FileAttributes.INVALID_FILE_ATTRIBUTES == attributes)
            {
                ThrowExceptionForLastError();
            }

            return attributes;
        }

        public static Win32.FileAttributes GetFileAttributesW_Long(string path)
        {
            return GetFileAttributesW(EscapeLongPath(path));
        }

        public static void SetFileAttributesW(string path, Win32.FileAttributes attributes)
        {
            var retVal = Win32.SetFileAttributesW(path, attributes);
            
            if (retVal == false)
            {
                ThrowExceptionForLastError();
            }
        }

        public static void SetFileAttributesW_Long(string path, Win32.FileAttributes attributes)
        {
            SetFileAttributesW(EscapeLongPath(path), attributes);
        }

        /// <summary>
        /// Creates a long path format string given a standard win32 drive path
        /// or a UNC path.
        /// </summary>
        /// <param name="path">the standard win32 drive or UNC path</param>
        /// <returns>the long path string</returns>
        internal static string EscapeLongPath(string path)
        {
            // The path must not be null; the extra 16 characters of capacity leave room for the
            // longest prefix.
            StringBuilder retVal = new StringBuilder(path.Length + 16);
            // A UNC path loses its two leading backslashes, so \\server\share\a.txt becomes
            // \\?\UNC\server\share\a.txt, while C:\dir\f becomes \\?\C:\dir\f.
            if (path.StartsWith(UNC_PREFIX, StringComparison.Ordinal))
            {
                retVal.Append(LONG_UNC_PATH_PREFIX);
                retVal.Append(path.Substring(2));
            }
            else
            {
                retVal.Append(LONG_PATH_PREFIX);
                retVal.Append(path);
            }
            return retVal.ToString();
        }

        /// <summary>
        /// Takes a path that has been escaped using the long path notation
        /// AND is actually a "long" path and returns the unescaped standard
        /// win32 drive path.
        /// </summary>
        /// <param name="path">the long win32 drive path</param>
        /// <returns>the standard win32 drive paths</returns>
        /// <exception cref="T:System.ArgumentException">the specified path begins with neither LONG_UNC_PATH_PREFIX nor LONG_PATH_PREFIX</exception>
        private static string UnescapeLongPath(string escapedPath)
        {
            StringBuilder retVal = new StringBuilder(escapedPath);
            // The UNC prefix is tested first because it begins with the plain long-path prefix and
            // would otherwise be matched by the second branch; this test ignores case, the second
            // one does not.
            if (escapedPath.StartsWith(LONG_UNC_PATH_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                // The replacement is limited to the prefix range, so \\?\UNC\srv\sh becomes
                // \\srv\sh without touching later text.
                retVal.Replace(LONG_UNC_PATH_PREFIX, UNC_PREFIX, 0, LONG_UNC_PATH_PREFIX.Length);
                return retVal.ToString();
            }
            else if (escapedPath.StartsWith(LONG_PATH_PREFIX, StringComparison.Ordinal))
            {
                // Drops the plain prefix by taking the rest of the string, so \\?\C:\x becomes
                // C:\x.
                return retVal.ToString(LONG_PATH_PREFIX.Length, retVal.Length - LONG_PATH_PREFIX.Length);
            }
            else
            {
                throw new ArgumentException("\"" + escapedPath + "\" was not prefixed with a long path prefix");
            }
        }

        /// <summary>
        /// Owns at most one find handle at a time; call FindFirstFileW or FindFirstFileW_Long, then
        /// FindNextFileW until it returns false, and dispose through IDisposable, since Dispose is
        /// implemented explicitly.
        /// </summary>
        public class FindFirstFileW_Wrapper : IDisposable
        {
            /// <summary>
            /// INVALID_HANDLE_VALUE marks that no search is open, which FindClose and FindNextFileW
            /// rely on.
            /// </summary>
            private IntPtr mFindHandle = Win32.INVALID_HANDLE_VALUE;
            private bool disposed = false;

            /// <summary>
            /// Lets callers skip the current-directory and parent-directory entries that a
            /// directory listing returns.
            /// </summary>
            public static bool IsDots(string fileName)
            {
                return (("." == fileName) || (".." == fileName));
            }

            ~FindFirstFileW_Wrapper()
            {
                // Runs only if the object was not disposed, because Dispose suppresses
                // finalization.
                Dispose(false);
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                     try
                     {
                        // FindClose can throw here, for example when closing the native handle
                        // fails; the error is swallowed because this path also runs from the
                        // finalizer.
                        this.FindClose();
                     }
                     catch
                     {
                        // since this can be called in finalizer mode, just eat the exception
                     }
                     finally
                     {
                        // Set in finally so that a failed close still marks the object disposed
                        // and a second Dispose does nothing.
                        disposed = true;
                     }
                    
                }

            }

            #endregion

            /// <summary>
            /// Returns true when an open handle was closed and false when none was open; resetting
            /// the field makes repeated calls harmless.
            /// </summary>
            public bool FindClose()
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(this.GetType().Name);
                }

                if (Win32.INVALID_HANDLE_VALUE != mFindHandle)
                {
                    if (false == Win32.FindClose(mFindHandle))
                    {
                        ThrowExceptionForLastError();
                    }
                    mFindHandle = Win32.INVALID_HANDLE_VALUE;
                    return true;
                }

                return false;
            }

            public bool FindFirstFileW(string fileName, out Win32.WIN32_FIND_DATAW findFileData)
            {
                // This method is implemented as a pseudo-constructor, so if this wrapper
                // object has already been used, close it and force a new initialization.
                this.FindClose();

                // Closing first, as noted above, means a second search on the same object never
                // leaks the previous handle.
                mFindHandle = Win32.FindFirstFileW(fileName, out findFileData);
                if (Win32.INVALID_HANDLE_VALUE == mFindHandle)
                {
                    int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    // A search that matches nothing returns false instead of throwing; every other
                    // error throws.
                    if (ERROR_FILE_NOT_FOUND != lastError)
                    {
                        ThrowExceptionForWin32Error(lastError);
                    }
                    return false;
                }

                return true;
            }

            public bool FindNextFileW(out Win32.WIN32_FIND_DATAW findFileData)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(this.GetType().Name);
                }

                // Calling this before a successful FindFirstFileW, or after enumeration has ended
                // and the handle was closed, throws InvalidOperationException.
                if (Win32.INVALID_HANDLE_VALUE == mFindHandle)
                {
                    throw new InvalidOperationException();
                }

                if (false == Win32.FindNextFileW(mFindHandle, out findFileData))
                {
                    int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    // ERROR_NO_MORE_FILES is the normal end of enumeration; any other error throws
                    // and leaves the handle open until FindClose or disposal.
                    if (ERROR_NO_MORE_FILES != lastError)
                    {
                        ThrowExceptionForWin32Error(lastError);
                    }
                    // done
                    this.FindClose();
                    return false;
                }

                return true;
            }

            public bool FindFirstFileW_Long(string fileName, out Win32.WIN32_FIND_DATAW findFileData)
            {
                return FindFirstFileW(EscapeLongPath(fileName), out findFileData);
            }
        }

        #region Private helpers
        private static void ThrowExceptionForLastError()
        {
            // Must run directly after the failing Win32 call so that no other call replaces the
            // last error.
            int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            ThrowExceptionForWin32Error(err);
        }

        /// <summary>
        /// Always throws; the message comes from Win32Exception, which is also kept as the inner
        /// exception so the raw error code stays available.
        /// </summary>
        internal static void ThrowExceptionForWin32Error(int err)
        {
            Win32Exception w32Exception = new Win32Exception(err);
            switch (err)
            {
                case ERROR_FILE_NOT_FOUND:
                    throw new FileNotFoundException(w32Exception.Message, w32Exception);
                case ERROR_PATH_NOT_FOUND:
                    throw new DirectoryNotFoundException(w32Exception.Message, w32Exception);
                // These four codes all surface as IOException, so callers cannot tell them apart
                // by exception type, only through the inner Win32Exception.
                case ERROR_SHARING_VIOLATION:
                case ERROR_FILE_EXISTS:
                case ERROR_DIR_NOT_EMPTY:
                case ERROR_ALREADY_EXISTS:
                    throw new IOException(w32Exception.Message, w32Exception);
                case ERROR_ACCESS_DENIED:
                    throw new UnauthorizedAccessException(w32Exception.Message, w32Exception);
                case ERROR_INVALID_NAME:
                    throw new NotSupportedException(w32Exception.Message, w32Exception);
                case ERROR_FILENAME_EXCED_RANGE:
                    throw new PathTooLongException(w32Exception.Message, w32Exception);
                case ERROR_INVALID_DRIVE:
                    throw new DriveNotFoundException(w32Exception.Message, w32Exception);
                case ERROR_OPERATION_ABORTED:
                    throw new OperationCanceledException(w32Exception.Message, w32Exception);
                default:
                    // Codes without a specific mapping surface as Win32Exception, whose
                    // NativeErrorCode holds the original value.
                    throw w32Exception;
            }
        }
        #endregion

        #region Win32 Error and other handy constants
        /// <summary>
        /// Win32 error codes used by the exception mapping above and by the mutex and find
        /// wrappers.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 0x2; // ERROR_FILE_NOT_FOUND
        private const int ERROR_PATH_NOT_FOUND = 0x3; // ERROR_PATH_NOT_FOUND
        private const int ERROR_ACCESS_DENIED = 0x5; // ERROR_ACCESS_DENIED
        private const int ERROR_NO_MORE_FILES = 0x12; // ERROR_NO_MORE_FILES
        private const int ERROR_SHARING_VIOLATION = 0x20; // ERROR_SHARING_VIOLATION
        private const int ERROR_FILE_EXISTS = 0x50; // ERROR_FILE_EXISTS
        private const int ERROR_INVALID_NAME = 0x7B; // ERROR_INVALID_NAME
        private const int ERROR_DIR_NOT_EMPTY = 0x91; // ERROR_DIR_NOT_EMPTY
        private const int ERROR_ALREADY_EXISTS = 0xB7; // ERROR_ALREADY_EXISTS
        private const int ERROR_FILENAME_EXCED_RANGE = 0xCE; // ERROR_FILENAME_EXCED_RANGE
        private const int ERROR_INVALID_DRIVE = 0xF; // ERROR_INVALID_DRIVE
        private const int ERROR_OPERATION_ABORTED = 0x3E3; // ERROR_OPERATION_ABORTED
        #endregion
    }
}
