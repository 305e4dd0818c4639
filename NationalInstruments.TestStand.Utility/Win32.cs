/*
 * Declares Win32 functions from user32, kernel32 and shell32 for P/Invoke, along with the
 * constants, flag enums and sequential-layout structs whose fields and values must match the
 * native definitions. CopyDataStruct carries a string between windows. SetMessage allocates a
 * zero-filled global block and copies the UTF-16 characters into it. SendStringMessage passes the
 * struct to the receiver by reference, GetMessage reads the string back, and DisposeMessage frees
 * the block. Each SetMessage allocates a new block, so a DisposeMessage call should follow every
 * send. Imports marked SetLastError = true let callers read Marshal.GetLastWin32Error after a
 * failure and compare it with the ERROR_ constants.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;

namespace NationalInstruments.TestStand.Utility
{
    /// <summary>
    /// Provides a small subset of Win32 APIs and related definitions.
    /// </summary>
    public static class Win32
    {
        /// <summary>
        /// PostMessage queues the message and returns at once, while SendMessage waits for the
        /// target window procedure to return. HandleRef keeps the managed owner of the handle
        /// reachable until the native call finishes.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(HandleRef hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(HandleRef hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "GetMenu")]
        public static extern IntPtr GetMenu(HandleRef hWnd);
        /// <summary>
        /// The result is negative when the key is down, because the high bit of the short is set,
        /// and the low bit reports the toggle state, as for Caps Lock.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetKeyState")]
        public static extern short GetKeyState(int key);
        [DllImport("user32.dll", EntryPoint = "GetParent")]
        public static extern IntPtr GetParent(HandleRef hWnd);
        /// <summary>
        /// The thread id is the return value and the process id comes back through the out
        /// parameter; zero means failure, with the code available from GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(HandleRef hWnd, out uint lpdwProcessId);
        /// <summary>
        /// Only one window can be locked at a time; passing a null handle unlocks it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LockWindowUpdate")]
        public static extern bool LockWindowUpdate(HandleRef hWnd);

        /// <summary>
        /// INFINITE is an input timeout for WaitForSingleObject, while WAIT_FAILED is a result from
        /// it; both are 0xFFFFFFFF, so what a value means depends on which side of the call it
        /// sits.
        /// </summary>
        public const uint INFINITE = 0xFFFFFFFF;
        public const uint WAIT_ABANDONED = 0x00000080;
        public const uint WAIT_OBJECT_0 = 0x00000000;
        public const uint WAIT_TIMEOUT = 0x00000102;
        public const uint WAIT_FAILED = 0xFFFFFFFF;

        /// <summary>
        /// Used as the SizeConst of WIN32_FIND_DATAW.cFileName, so the marshaller reserves exactly
        /// 260 characters there.
        /// </summary>
        public const int MAX_PATH = 260;
        public const int WM_QUERYENDSESSION = 0x0011;
        public const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// These two are written in decimal: 260 is 0x104 and 256 is 0x100.
        /// </summary>
        public const int WM_SYSKEYDOWN = 260;
        public const int WM_KEYDOWN = 256;
        public const int WM_ENTERMENULOOP = 0x0211;
        public const int WM_INITMENU = 0x0116;
        public const int WM_EXITMENULOOP = 0x0212;
        public const int BCM_SETSHIELD = 0x0000160C;
        /// <summary>
        /// F1 through F24 are contiguous codes, so a function key number is key - VK_F1 + 1; for
        /// example VK_F4 is 0x73 - 0x70 + 1 = 4.
        /// </summary>
        public const int VK_F1 = 0x70;
        public const int VK_F4 = 0x73;
        public const int VK_F24 = 0x87;
        public const int VK_BACK = 0x08;
        public const int VK_TAB = 0x09;
        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_PAUSE = 0x13;
        public const int VK_SPACE = 0x20;
        public const int VK_PRIOR = 0x21;
        public const int VK_NEXT = 0x22;
        public const int VK_END = 0x23;
        public const int VK_HOME = 0x24;
        public const int VK_LEFT = 0x25;
        public const int VK_UP = 0x26;
        public const int VK_RIGHT = 0x27;
        public const int VK_DOWN = 0x28;
        public const int VK_INSERT = 0x2D;
        public const int VK_DELETE = 0x2E;
        /// <summary>
        /// The numpad digit codes are contiguous from 0x60 to 0x69, so the digit is key -
        /// VK_NUMPAD0; for example 0x65 gives 5.
        /// </summary>
        public const int VK_NUMPAD0 = 0x60;
        public const int VK_NUMPAD1 = 0x61;
        public const int VK_NUMPAD2 = 0x62;
        public const int VK_NUMPAD3 = 0x63;
        public const int VK_NUMPAD4 = 0x64;
        public const int VK_NUMPAD5 = 0x65;
        public const int VK_NUMPAD6 = 0x66;
        public const int VK_NUMPAD7 = 0x67;
        public const int VK_NUMPAD8 = 0x68;
        public const int VK_NUMPAD9 = 0x69;
        public const int VK_MULTIPLY = 0x6A;
        public const int VK_ADD = 0x6B;
        public const int VK_SUBTRACT = 0x6D;
        public const int VK_DECIMAL = 0x6E;
        public const int VK_DIVIDE = 0x6F;

        // Win32 Error codes sometimes returned by GetLastWin32Error
        public const int ERROR_SUCCESS = 0x0;
        /// <summary>
        /// GetLastWin32Error reports these as decimal ints; for example ERROR_ALREADY_EXISTS 0xb7
        /// is 183 and ERROR_DIR_NOT_EMPTY 0x91 is 145.
        /// </summary>
        public const int ERROR_FILE_NOT_FOUND = 0x2;
        public const int ERROR_PATH_NOT_FOUND = 0x3;
        public const int ERROR_ACCESS_DENIED = 0x5;
        public const int ERROR_INVALID_DRIVE = 0xf;
        public const int ERROR_NO_MORE_FILES = 0x12;
        public const int ERROR_SHARING_VIOLATION = 0x20;
        public const int ERROR_FILE_EXISTS = 0x50;
        public const int ERROR_INVALID_NAME = 0x7b;
        public const int ERROR_DIR_NOT_EMPTY = 0x91;
        public const int ERROR_ALREADY_EXISTS = 0xb7;
        public const int ERROR_FILENAME_EXCED_RANGE = 0xce;
        /// <summary>overlapped operation aborted</summary>
        public const int ERROR_OPERATION_ABORTED = 995;

        /// <summary>
        /// This is an HRESULT with the high bit set, so it is typed uint; comparing it with the int
        /// COMException.ErrorCode needs an unchecked cast.
        /// </summary>
        public const uint REGDB_E_CLASSNOTREG = 0x80040154;

        /// <summary>
        /// P/Invoke struct used to send string messages between processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            /// <summary>
            /// These three fields keep the order and sizes of the native COPYDATASTRUCT: a
            /// pointer-sized tag, a 32-bit byte count and a data pointer. Sequential layout is what
            /// lets SendStringMessage marshal the struct by reference.
            /// </summary>
            private IntPtr dwData;
            private Int32 cbData;
            private IntPtr lpData;

            /// <summary>Sets the message to send.</summary>
            /// <param name="message">The message to send.</param>
            public void SetMessage(string message)
            {
                dwData = new IntPtr(1); // Identifies the string protocol in TestStand.
                // We want the length of the string with NULL 
                // terminator in terms of bytes, not characters 
                // (which is what String.Length returns).
                cbData = (message.Length + 1) * 2;
                // LMEM_ZEROINIT is 0x40, and its fixed part is 0, so the returned value is a
                // usable pointer and the block starts zero-filled. Marshal.Copy writes only
                // message.Length characters, so the final two bytes stay zero and form the
                // terminator; "abc" gives cbData 8, with 6 bytes copied and bytes 6 and 7 left at
                // zero.
                lpData = GlobalAlloc((uint)LocalMemoryFlags.LMEM_ZEROINIT, new UIntPtr((uint)cbData));
                // A null message never reaches this point, because message.Length throws first;
                // the check turns a failed allocation into OutOfMemoryException.
                if (lpData == IntPtr.Zero)
                    throw new OutOfMemoryException();
                Marshal.Copy(message.ToCharArray(), 0, lpData, message.Length);
            }

            /// <summary>
            /// Reads characters up to the first null, so a message containing an embedded null
            /// comes back truncated. After DisposeMessage, lpData is zero and PtrToStringUni
            /// returns null.
            /// </summary>
            public string GetMessage()
            {
                return Marshal.PtrToStringUni(lpData);
            }
            /// <summary>Frees the memory allocated for the message.</summary>
            public void DisposeMessage()
            {
                // The guard makes repeated calls harmless; resetting all three fields leaves the
                // struct as if SetMessage had never run.
                if (lpData != IntPtr.Zero)
                {
                    GlobalFree(lpData);
                    lpData = IntPtr.Zero;
                    dwData = IntPtr.Zero;
                    cbData = 0;
                }
            }

        } // struct CopyDataStruct

        /// <summary>
        /// hFile is a native handle, such as one returned by CreateFileW. Each FILETIME holds
        /// 100-nanosecond ticks since 1601 UTC, split into two 32-bit halves.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileTime")]
        public static extern
        bool GetFileTime(
            IntPtr hFile,
            ref System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime,
            ref System.Runtime.InteropServices.ComTypes.FILETIME lpLastAccessTime,
            ref System.Runtime.InteropServices.ComTypes.FILETIME lpLastWriteTime
        );

        /// <summary>
        /// Returns the characters written, excluding the terminator, when longPath is large enough.
        /// When it is too small, it returns the required size including the terminator, so a result
        /// at or above longPathLength means the call must be retried with a larger StringBuilder; 0
        /// means failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        int GetLongPathNameW(
            string path, 
            StringBuilder longPath,
            int longPathLength
        );

        /// <summary>
        /// This uses the same SendMessageW entry point, but lParam is typed as ref CopyDataStruct,
        /// so the marshaller passes a pointer to the struct, as WM_COPYDATA requires. The send is
        /// synchronous, so DisposeMessage can run once the call returns.
        /// </summary>
        [DllImport("USER32.DLL", EntryPoint = "SendMessageW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SendStringMessage(HandleRef hWnd, uint Msg, IntPtr wParam, ref CopyDataStruct lParam);

        /// <summary>
        /// The first argument is the class name passed as a pointer; IntPtr.Zero matches any class,
        /// so the window is found by title alone.
        /// </summary>
        [DllImport("USER32.DLL", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(IntPtr mustBeZero, string title);

        [DllImport("USER32.DLL", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(HandleRef hwndParent, HandleRef hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("USER32.DLL", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(HandleRef hWnd);

        [DllImport("USER32.DLL", EntryPoint = "GetActiveWindow", ExactSpelling = true)]
        public static extern IntPtr GetActiveWindow();

        [DllImport("USER32.DLL", EntryPoint = "OpenIcon")]
        public static extern bool OpenIcon(HandleRef hWnd);

        [DllImport("USER32.DLL", EntryPoint = "IsIconic")]
        public static extern bool IsIconic(HandleRef hWnd);

        /// <summary>
        /// When the named mutex already exists, a handle is still returned and GetLastWin32Error
        /// gives ERROR_ALREADY_EXISTS, which is how a second instance can detect the first. The
        /// handle must be released with CloseHandle.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "CreateMutex", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        /// <summary>
        /// Returns WAIT_OBJECT_0, WAIT_TIMEOUT or WAIT_FAILED. It can also return WAIT_ABANDONED,
        /// which means the previous owner exited without ReleaseMutex; the caller still gains
        /// ownership in that case.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("KERNEL32.DLL", EntryPoint = "ReleaseMutex", SetLastError = true)]
        public static extern bool ReleaseMutex(IntPtr hMutex);

        [DllImport("KERNEL32.DLL", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);


        /// <summary>
        /// Returns IntPtr.Zero on failure; each successful load should be paired with FreeLibrary.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint ="LoadLibrary", CharSet=CharSet.Unicode, SetLastError=true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("KERNEL32.DLL", EntryPoint = "FreeLibrary", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// CreateFileW and FindFirstFileW report failure with -1 rather than zero. It is a property
        /// because an IntPtr cannot be declared const.
        /// </summary>
        public static IntPtr INVALID_HANDLE_VALUE
        {
            get
            {
                return new IntPtr(-1);
            }
        }
        
        /// <summary>
        /// The shell reads pData.cbSize to validate the struct, so build it with
        /// APPBARDATA.GetNewInstance.
        /// </summary>
        [DllImport("SHELL32.DLL", EntryPoint = "SHAppBarMessage")]
        public static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        /// <summary>
        /// The return type resolves to the nested Win32.FileAttributes, not
        /// System.IO.FileAttributes, because the nested type shadows the imported one. Failure
        /// returns INVALID_FILE_ATTRIBUTES.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetFileAttributesW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        FileAttributes GetFileAttributesW(
            string path
        );

        [DllImport("KERNEL32.DLL", EntryPoint = "SetFileAttributesW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        bool SetFileAttributesW(
            string path,
            FileAttributes attributes
        );
        
        /// <summary>
        /// CharSet.Unicode makes the ByValTStr fields inline UTF-16 arrays of 260 and 14
        /// characters. The 14 characters hold the short 8.3 name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATAW
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            /// <summary>
            /// The full size is ((ulong)nFileSizeHigh &lt;&lt; 32) | nFileSizeLow; for example,
            /// high 1 and low 0 give 4294967296 bytes.
            /// </summary>
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Win32.MAX_PATH)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE on failure. Otherwise, call FindNextFileW until it returns
        /// false with ERROR_NO_MORE_FILES, then release the handle with FindClose rather than
        /// CloseHandle.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "FindFirstFileW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        IntPtr FindFirstFileW(
            string fileName,
            out WIN32_FIND_DATAW findFileData
        );

        [DllImport("KERNEL32.DLL", EntryPoint = "FindNextFileW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        bool FindNextFileW(
            IntPtr hFindFile,
            out WIN32_FIND_DATAW findFileData
        );

        public enum CreationDisposition : uint
        {
            CREATE_NEW = 1,
            CREATE_ALWAYS = 2,
            OPEN_EXISTING = 3,
            OPEN_ALWAYS = 4,
            TRUNCATE_EXISTING = 5,
        };

        /// <summary>
        /// The nested enum shadows System.IO.FileAccess in this class. The three
        /// STANDARD_RIGHTS_READ, WRITE and EXECUTE members all equal READ_CONTROL. FILE_ALL_ACCESS
        /// works out to 0xF0000 | 0x100000 | 0x1FF = 0x1F01FF.
        /// </summary>
        [Flags]
        public enum FileAccess : uint
        {
            //
            //  aka "Access Mask" for relevant object type
            //
            DELETE = 0x00010000,
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            SYNCHRONIZE = 0x00100000,
            STANDARD_RIGHTS_REQUIRED = 0x000F0000,
            STANDARD_RIGHTS_READ = 0x00020000,
            STANDARD_RIGHTS_WRITE = 0x00020000,
            STANDARD_RIGHTS_EXECUTE = 0x00020000,
            STANDARD_RIGHTS_ALL = 0x001F0000,
            SPECIFIC_RIGHTS_ALL = 0x0000FFFF,

            //
            //  Access To Files/Directories:
            //
            FILE_READ_DATA = 0x0001,
            FILE_LIST_DIRECTORY = FILE_READ_DATA,
            FILE_WRITE_DATA = 0x0002,
            FILE_ADD_FILE = FILE_WRITE_DATA,
            FILE_APPEND_DATA = 0x0004,
            FILE_ADD_SUBDIRECTORY = FILE_APPEND_DATA,
            FILE_CREATE_PIPE_INSTANCE = FILE_APPEND_DATA,
            FILE_READ_EA = 0x0008,
            FILE_WRITE_EA = 0x0010,
            FILE_EXECUTE = 0x0020,
            FILE_TRAVERSE = FILE_EXECUTE,
            FILE_DELETE_CHILD = 0x0040,
            FILE_READ_ATTRIBUTES = 0x0080,
            FILE_WRITE_ATTRIBUTES = 0x0100,
            FILE_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0x1FF,
            /// <summary>
            /// Combines to 0x20000 | 0x1 | 0x80 | 0x8 | 0x100000 = 0x120089.
            /// </summary>
            FILE_GENERIC_READ =
                STANDARD_RIGHTS_READ |
                FILE_READ_DATA |
                FILE_READ_ATTRIBUTES |
                FILE_READ_EA |
                SYNCHRONIZE,
            /// <summary>
            /// Combines to 0x20000 | 0x2 | 0x100 | 0x10 | 0x4 | 0x100000 = 0x120116.
            /// </summary>
            FILE_GENERIC_WRITE =
                STANDARD_RIGHTS_WRITE |
                FILE_WRITE_DATA |
                FILE_WRITE_ATTRIBUTES |
                FILE_WRITE_EA |
                FILE_APPEND_DATA |
                SYNCHRONIZE,
            /// <summary>
            /// Combines to 0x20000 | 0x80 | 0x20 | 0x100000 = 0x1200A0.
            /// </summary>
            FILE_GENERIC_EXECUTE =
                STANDARD_RIGHTS_EXECUTE |
                FILE_READ_ATTRIBUTES |
                FILE_EXECUTE |
                SYNCHRONIZE,
            /// <summary>
            /// The system maps these generic high bits to the object-specific rights, such as the
            /// FILE_GENERIC_ sets above.
            /// </summary>
            GENERIC_READ = 0x80000000,
            GENERIC_WRITE = 0x40000000,
            GENERIC_EXECUTE = 0x20000000,
            GENERIC_ALL = 0x10000000,
        };    

        [Flags]
        public enum FileAttributes : uint
        {
            /// <summary>
            /// All bits are set here, so any flag test with &amp; would succeed; compare for
            /// equality with this value before testing individual flags.
            /// </summary>
            INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF,
            FILE_ATTRIBUTE_ARCHIVE = 0x00000020,
            FILE_ATTRIBUTE_COMPRESSED = 0x00000800,
            FILE_ATTRIBUTE_DEVICE = 0x00000040,
            FILE_ATTRIBUTE_DIRECTORY = 0x00000010,	// Directory Item
            FILE_ATTRIBUTE_ENCRYPTED = 0x00004000,
            FILE_ATTRIBUTE_HIDDEN = 0x00000002,
            FILE_ATTRIBUTE_NORMAL = 0x00000080,
            FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000,
            FILE_ATTRIBUTE_OFFLINE = 0x00001000,
            FILE_ATTRIBUTE_READONLY = 0x00000001,
            FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400,
            FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200,
            FILE_ATTRIBUTE_SYSTEM = 0x00000004,
            FILE_ATTRIBUTE_TEMPORARY = 0x00000100,
            FILE_ATTRIBUTE_VIRTUAL = 0x00010000,

            /// <summary>
            /// These aliases use the System.IO.FileAttributes names with the same values, so a cast
            /// between the two enums keeps its meaning.
            /// </summary>
            ReadOnly = FILE_ATTRIBUTE_READONLY,
            Hidden = FILE_ATTRIBUTE_HIDDEN,
            System = FILE_ATTRIBUTE_SYSTEM,
            Directory = FILE_ATTRIBUTE_DIRECTORY,
            Archive = FILE_ATTRIBUTE_ARCHIVE,
            Device = FILE_ATTRIBUTE_DEVICE,
            Normal = FILE_ATTRIBUTE_NORMAL,
            Temporary = FILE_ATTRIBUTE_TEMPORARY,
            SparseFile = FILE_ATTRIBUTE_SPARSE_FILE,
            ReparsePoint = FILE_ATTRIBUTE_REPARSE_POINT,
            Compressed = FILE_ATTRIBUTE_COMPRESSED,
            Offline = FILE_ATTRIBUTE_OFFLINE,
            NotContentIndexed = FILE_ATTRIBUTE_NOT_CONTENT_INDEXED,
            Encrypted = FILE_ATTRIBUTE_ENCRYPTED,
        };

        [Flags]
        public enum FileShare : uint
        {
            FILE_SHARE_READ = 0x00000001,
            FILE_SHARE_WRITE = 0x00000002,
            FILE_SHARE_DELETE = 0x00000004,
        };

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE on failure; a successful handle must be closed with
        /// CloseHandle.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "CreateFileW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        IntPtr CreateFileW(
            string fileName,
            FileAccess desiredAccess,
            FileShare shareMode,
            IntPtr lpSecurityAttributes, //use IntPtr.Zero
            CreationDisposition creationDisposition,
            FileAttributes flagsAndAttributes,
            IntPtr hTemplateFile //use IntPtr.Zero
        );

        [DllImport("KERNEL32.DLL", EntryPoint = "CreateDirectoryW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        bool CreateDirectoryW( 
            string newDirectory, 
            IntPtr lpSecurityAttributes // use IntPtr.Zero
        );

        [Flags]
        public enum MoveFileExFlags : uint
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020,
        };

        /// <summary>
        /// Without MOVEFILE_REPLACE_EXISTING the move fails if newFileName exists, and
        /// MOVEFILE_COPY_ALLOWED is needed to move a file to another volume.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true, EntryPoint = "MoveFileExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        bool MoveFileExW(
            string existingFileName,
            string newFileName,
            MoveFileExFlags flags
        );

        /// <summary>
        /// With bFailIfExists true, an existing target makes the call fail with ERROR_FILE_EXISTS.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true, EntryPoint = "CopyFileW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        bool CopyFileW(
            string existingFileName,
            string newFileName,
            bool bFailIfExists
        );

        [DllImport("KERNEL32.DLL", SetLastError = true, EntryPoint = "DeleteFileW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        bool DeleteFileW(
            string fileName
        );

        /// <summary>
        /// Only removes an empty directory; otherwise it fails with ERROR_DIR_NOT_EMPTY.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true, EntryPoint = "RemoveDirectoryW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern
        bool RemoveDirectoryW(
            string fileName
        );
        
        [DllImport("KERNEL32.DLL", SetLastError = true, EntryPoint = "FindClose")]
        public static extern
        bool FindClose(
            IntPtr hFindFile
        );

        /// <summary>
        /// Returns the low 32 bits and writes the high part to fileSizeHigh. A return of
        /// INVALID_FILE_SIZE is only an error if GetLastWin32Error is not ERROR_SUCCESS, since a
        /// real size can have that low part; GetFileSizeEx avoids this ambiguity.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true, EntryPoint = "GetFileSize")]
        public static extern
        uint GetFileSize(
            IntPtr hFile,
            out uint fileSizeHigh
        );

        [DllImport("KERNEL32.DLL", SetLastError = true, EntryPoint = "GetFileSizeEx")]
        public static extern
        bool GetFileSizeEx(
            IntPtr hFile,
            out long lpFileSize
        );

        public static uint INVALID_FILE_SIZE = 0xFFFFFFFF;

        /// <summary>
        /// nNumberOfBytesToWrite must not exceed lpBuffer.Length, and passing IntPtr.Zero for
        /// lpOverLapped makes the write synchronous.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true, EntryPoint = "WriteFile", ExactSpelling = true)]
        public static extern
        bool WriteFile(
            IntPtr hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToWrite,
            out uint numberOfBytesWritten,
            IntPtr lpOverLapped
        );

        /// <summary>
        /// The values are implicit and sequential, from ABM_NEW = 0 to ABM_SETSTATE = 10, so the
        /// member order must not change.
        /// </summary>
        public enum AppBarMessage : uint
        {
            ABM_NEW = 0,
            ABM_REMOVE,
            ABM_QUERYPOS,
            ABM_SETPOS,
            ABM_GETSTATE,
            ABM_GETTASKBARPOS,
            ABM_ACTIVATE,
            ABM_GETAUTOHIDEBAR,
            ABM_SETAUTOHIDEBAR,
            ABM_WINDOWPOSCHANGED,
            ABM_SETSTATE
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public IntPtr lParam;

            /// <summary>
            /// Marshal.SizeOf gives the unmanaged size, including padding, which is the value the
            /// shell expects in cbSize.
            /// </summary>
            public static APPBARDATA GetNewInstance()
            {
                APPBARDATA ret = new APPBARDATA();
                ret.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                return ret;
            }
        };

        /// <summary>
        /// Width and Height are derived from the edges. Setting Width moves Right and keeps Left,
        /// so Left 10 with Width 30 gives Right 40. Changing Left afterwards does not move Right,
        /// so Width changes instead.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            private int _Left;
            private int _Top;
            private int _Right;
            private int _Bottom;
            public int Left
            {
                get { return _Left; }
                set { _Left = value; }
            }
            public int Top
            {
                get { return _Top; }
                set { _Top = value; }
            }
            public int Right
            {
                get { return _Right; }
                set { _Right = value; }
            }
            public int Bottom
            {
                get { return _Bottom; }
                set { _Bottom = value; }
            }
            public int Width
            {
                get { return _Right - _Left; }
                set { _Right = value + _Left; }
            }
            public int Height
            {
                get { return _Bottom - _Top; }
                set { _Bottom = value + _Top; }
            }
        }; // struct RECT

        /// <summary>
        /// Returns IntPtr.Zero on failure. The flags are passed as a raw uint, and the LMEM values
        /// used here share their bit positions with the GMEM ones.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true)]
        public static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("KERNEL32.DLL", SetLastError = true)]
        public static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// This private enum supplies the flags for GlobalAlloc in CopyDataStruct.SetMessage. The
        /// combinations come to LHND = 0x42 and LPTR = 0x40.
        /// </summary>
        [Flags]
        private enum LocalMemoryFlags : int
        {
            LMEM_FIXED = 0x0000,
            LMEM_MOVEABLE = 0x0002,
            LMEM_NOCOMPACT = 0x0010,
            LMEM_NODISCARD = 0x0020,
            LMEM_ZEROINIT = 0x0040,
            LMEM_MODIFY = 0x0080,
            LMEM_DISCARDABLE = 0x0F00,
            LMEM_VALID_FLAGS = 0x0F72,
            LMEM_INVALID_HANDLE = unchecked((int)0x8000),
            LHND = (LMEM_MOVEABLE | LMEM_ZEROINIT),
            LPTR = (LMEM_FIXED | LMEM_ZEROINIT),
            NONZEROLHND = (LMEM_MOVEABLE),
            NONZEROLPTR = (LMEM_FIXED),
        }

    }
}
