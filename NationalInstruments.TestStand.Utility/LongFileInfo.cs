/*
 * Reports a file's length and its creation, last-access and last-write times by opening the path
 * through the Win32Wrap long-path helpers. The three times come either from a WIN32_FIND_DATAW
 * passed to the constructor, which sets them at once, or are loaded on the first time-property
 * read by opening the file and calling GetFileTime. Refresh reloads them. Length is never cached:
 * each read opens the file again. Loading happens under a lock on the instance, so concurrent
 * first reads load the times once.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.TestStand.Utility
{
    public sealed class LongFileInfo
    {
        /// <summary>
        /// Set by the find-data constructor or by InitializeDateTimes, and read only through
        /// properties that call InitializeIfNecessary first.
        /// </summary>
        private DateTime mCreationTime;
        private DateTime mLastAccessTime;
        private DateTime mLastWriteTime;

        public string FullName { get; set; }

        /// <summary>
        /// Becomes true only after a successful load. If a lazy first load throws, it stays false
        /// and the next time read tries again.
        /// </summary>
        private bool Initialized { get; set;}
        
        /// <summary>
        /// Reloads even when already initialized; any error from opening or reading the file
        /// reaches the caller.
        /// </summary>
        public void Refresh()
        {
            lock (this)
            {
                InitializeDateTimes();
            }
        }
        
        private void InitializeIfNecessary()
        {
            lock (this)
            {
                if (!Initialized)
                {
                    InitializeDateTimes();
                }
            }
        }

        /// <summary>
        /// Opens the file on every read, so it reflects the current size and can throw if the file
        /// is missing or locked.
        /// </summary>
        public long Length
        {
            get
            {
                return GetLengthInternal();
            }
        }

        public DateTime CreationTime
        {
            get
            {
                // The first read of any time property can throw, because it is what opens the
                // file.
                InitializeIfNecessary();
                return mCreationTime;       
            }
            private set
            {
                mCreationTime = value;
            }
        }

        public DateTime LastAccessTime
        {
            get
            {
                InitializeIfNecessary();
                return mLastAccessTime;
            }
            private set
            {
                mLastAccessTime = value;
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                InitializeIfNecessary();
                return mLastWriteTime;
            }
            private set
            {
                mLastWriteTime = value;
            }
        }

        public LongFileInfo(string fileName)
        {
            FullName = fileName;
            // DateTime objects of this class will be initialized on first request
            Initialized = false;
        }
        /// <summary>
        /// Uses times already gathered by a directory search, so no file access is needed here.
        /// </summary>
        public LongFileInfo(string fullName, Win32.WIN32_FIND_DATAW fileData)
        {
            FullName = fullName;
            CreationTime = GetDateTimeFromFileTimeStruct(fileData.ftCreationTime);
            LastWriteTime = GetDateTimeFromFileTimeStruct(fileData.ftLastWriteTime);
            LastAccessTime = GetDateTimeFromFileTimeStruct(fileData.ftLastAccessTime);
            Initialized = true;
        }

        private long GetLengthInternal()
        {
            // Open the file
            IntPtr handle = IntPtr.Zero;
            try
            {
                handle = Win32Wrap.CreateFileW_Long(this.FullName,
                    Win32.FileAccess.GENERIC_READ, Win32.FileShare.FILE_SHARE_READ | Win32.FileShare.FILE_SHARE_WRITE, 
                    IntPtr.Zero, Win32.CreationDisposition.OPEN_EXISTING,
                    Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                // Turns the last Win32 error into an HRESULT-based exception so the failure is not
                // passed on as a handle.
                if (handle == Win32.INVALID_HANDLE_VALUE)
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        
                // Get the file size
                return Win32Wrap.GetFileSizeEx(handle);
            }
            finally
            {
                // Closes only a handle that was actually opened. Both the zero value and
                // INVALID_HANDLE_VALUE are skipped.
                if (handle != IntPtr.Zero && handle != Win32.INVALID_HANDLE_VALUE)
                    Win32.CloseHandle(handle);
            }
        }

        private void InitializeDateTimes()
        {
            // Don't leave these DateTime objects in any garbage state
            // if an error occurs
            CreationTime = DateTime.MinValue;
            // Resetting before the file is opened means a failed reload leaves MinValue, not stale
            // times. On an object that was already initialized, the flag stays true, so MinValue
            // is what later reads return.
            LastAccessTime = DateTime.MinValue;
            LastWriteTime = DateTime.MinValue;

            IntPtr handle = IntPtr.Zero;
            System.Runtime.InteropServices.ComTypes.FILETIME creationTimeFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
            System.Runtime.InteropServices.ComTypes.FILETIME lastAccessTimeFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
            System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTimeFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
            try
            {
                // Get the three DateTimes that comprise a FileInfo item:
                // Creation time, Last write / Last modify, Last access

                // 1) Open the file
                handle = Win32Wrap.CreateFileW_Long(this.FullName,
                    Win32.FileAccess.GENERIC_READ, Win32.FileShare.FILE_SHARE_READ | Win32.FileShare.FILE_SHARE_WRITE, 
                    IntPtr.Zero, Win32.CreationDisposition.OPEN_EXISTING,
                    Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                // A failure here throws before GetFileTime is called; the finally block then skips
                // closing.
                if (handle == Win32.INVALID_HANDLE_VALUE)
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        
                // 2) Get the three file times, encoded as FILETIME structs
                if (!Win32.GetFileTime(handle, ref creationTimeFileTime, 
                    ref lastAccessTimeFileTime, ref lastWriteTimeFileTime))
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

                // 3) Parse the FILETIME structs into the (internal) DateTimes
                CreationTime = GetDateTimeFromFileTimeStruct(creationTimeFileTime);
                LastAccessTime = GetDateTimeFromFileTimeStruct(lastAccessTimeFileTime);
                LastWriteTime = GetDateTimeFromFileTimeStruct(lastWriteTimeFileTime);
                Initialized = true;

            }
            finally
            {
                if (handle != IntPtr.Zero && handle != Win32.INVALID_HANDLE_VALUE)
                    Win32.CloseHandle(handle);
            }
        }

        private static DateTime GetDateTimeFromFileTimeStruct(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
                // FILETIME splits a 64-bit count of 100-nanosecond ticks into two 32-bit ints. The
                // low word is cast to uint so a value with its top bit set is not sign-extended
                // over the high bits. For example, a low word of -1 becomes 4294967295.
                Int64 longFileTime = ((Int64)fileTime.dwHighDateTime << 32 | (uint)fileTime.dwLowDateTime);
                // FromFileTime treats the count as UTC and returns local time.
                return DateTime.FromFileTime(longFileTime);
        }
    }
}
