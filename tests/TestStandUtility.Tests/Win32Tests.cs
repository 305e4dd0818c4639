/*
 * Exercises the Win32 file, directory, search, mutex and message-struct wrappers against real
 * files in a temporary folder. The constructor creates the folder and Dispose deletes it, and
 * xUnit creates a new instance for each test. WriteFile is the shared setup: it creates a file
 * through the handle calls, checks the written count and both size queries, and closes the handle
 * before returning the path. Failures are expected as .NET exceptions: IOException,
 * FileNotFoundException, DirectoryNotFoundException, or Win32Exception carrying the native error
 * code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.TestStand.Utility;
using Xunit;

namespace TestStandUtility.Tests
{
    // The Win32 calls run on the native stand-in stubs/win32 (see README).
    public sealed class Win32Tests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "win32-" + Guid.NewGuid().ToString("N"));

        public Win32Tests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(folder, name);
            // CREATE_ALWAYS creates or truncates the file, so writing the same name twice leaves
            // only the newer text.
            IntPtr handle = Win32Wrap.CreateFileW_Long(path, Win32.FileAccess.GENERIC_WRITE, Win32.FileShare.FILE_SHARE_WRITE, IntPtr.Zero,
                Win32.CreationDisposition.CREATE_ALWAYS, Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            try
            {
                // ASCII gives one byte per character, so the count written equals text.Length, and
                // both size queries must agree with it.
                Assert.Equal((uint)text.Length, Win32Wrap.WriteFile(handle, Encoding.ASCII.GetBytes(text)));
                Assert.Equal(text.Length, Win32Wrap.GetFileSizeEx(handle));
                Assert.Equal((ulong)text.Length, Win32Wrap.GetFileSize(handle));
            }
            finally
            {
                // Closing in finally releases the handle even when an assertion fails, so Dispose
                // can still delete the folder.
                Assert.True(Win32Wrap.CloseHandle(handle));
            }
            return path;
        }

        [Fact]
        public void WrittenFileHasItsSizeAndTimes()
        {
            string path = WriteFile("a.txt", "hello world");
            Assert.Equal("hello world", File.ReadAllText(path));
            LongFileInfo info = new LongFileInfo(path);
            Assert.Equal(11, info.Length);
            // The times are checked within a minute of now, which allows for the duration of the
            // test.
            Assert.InRange(info.LastWriteTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.InRange(info.CreationTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            DateTime past = new DateTime(2001, 2, 3, 4, 5, 6);
            File.SetLastWriteTime(path, past);
            File.SetLastAccessTime(path, past.AddDays(1));
            // LongFileInfo keeps the values it read earlier, so the new time is seen only after
            // Refresh.
            Assert.NotEqual(past, info.LastWriteTime);
            info.Refresh();
            Assert.Equal(past, info.LastWriteTime);
            Assert.Equal(past.AddDays(1), info.LastAccessTime);
            // Reading the Length of a missing file throws instead of returning zero.
            Assert.Throws<FileNotFoundException>(() => new LongFileInfo(Path.Combine(folder, "missing")).Length);
        }

        [Fact]
        public void AttributesMoveCopyDeleteAndDirectories()
        {
            string path = WriteFile("a.txt", "a");
            Assert.Equal(Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL, Win32Wrap.GetFileAttributesW_Long(path));
            // The attribute is read back exactly as set, and setting NORMAL clears READONLY again.
            Win32Wrap.SetFileAttributesW_Long(path, Win32.FileAttributes.FILE_ATTRIBUTE_READONLY);
            Assert.Equal(Win32.FileAttributes.FILE_ATTRIBUTE_READONLY, Win32Wrap.GetFileAttributesW_Long(path));
            Win32Wrap.SetFileAttributesW_Long(path, Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL);
            Assert.Equal(Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL, Win32Wrap.GetFileAttributesW_Long(path));

            string moved = Path.Combine(folder, "b.txt");
            // A move removes the source; moving onto an existing target without the replace flag
            // throws IOException.
            Win32Wrap.MoveFileExW_Long(path, moved, Win32.MoveFileExFlags.MOVEFILE_COPY_ALLOWED);
            Assert.False(File.Exists(path));
            string other = WriteFile("c.txt", "ccc");
            Assert.Throws<IOException>(() => Win32Wrap.MoveFileExW_Long(other, moved, Win32.MoveFileExFlags.MOVEFILE_COPY_ALLOWED));

            // When the last argument is true, copying onto an existing target throws and leaves
            // the target unchanged. False overwrites it, and true succeeds when the target is
            // missing, here the name freed by the move.
            Assert.Throws<IOException>(() => Win32Wrap.CopyFileW_Long(other, moved, true));
            Assert.Equal("a", File.ReadAllText(moved));
            Win32Wrap.CopyFileW_Long(other, moved, false);
            Assert.Equal("ccc", File.ReadAllText(moved));
            Win32Wrap.CopyFileW_Long(other, path, true);
            Assert.Equal("ccc", File.ReadAllText(path));

            Win32Wrap.DeleteFileW_Long(moved);
            Assert.False(File.Exists(moved));
            // Deleting or querying a file that no longer exists raises FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Win32Wrap.DeleteFileW_Long(moved));
            Assert.Throws<FileNotFoundException>(() => Win32Wrap.GetFileAttributesW_Long(moved));

            string directory = Path.Combine(folder, "sub");
            Win32Wrap.CreateDirectoryW_Long(directory, IntPtr.Zero);
            Assert.Equal(Win32.FileAttributes.FILE_ATTRIBUTE_DIRECTORY, Win32Wrap.GetFileAttributesW_Long(directory));
            // Creating an existing directory throws IOException. Creating one under a missing
            // parent throws DirectoryNotFoundException because parents are not created.
            Assert.Throws<IOException>(() => Win32Wrap.CreateDirectoryW_Long(directory, IntPtr.Zero));
            Assert.Throws<DirectoryNotFoundException>(() => Win32Wrap.CreateDirectoryW_Long(Path.Combine(folder, "x", "y"), IntPtr.Zero));
            Win32Wrap.RemoveDirectoryW_Long(directory);
            Assert.False(Directory.Exists(directory));
        }

        [Fact]
        public void FindFirstFileListsTheFolder()
        {
            WriteFile("one.txt", "1");
            WriteFile("two.txt", "22");
            Directory.CreateDirectory(Path.Combine(folder, "three"));
            List<string> names = new List<string>();
            Win32Wrap.FindFirstFileW_Wrapper find = new Win32Wrap.FindFirstFileW_Wrapper();
            Win32.WIN32_FIND_DATAW data;
            // The wrapper instance keeps the search state between FindFirstFileW_Long and
            // FindNextFileW; the loop ends when either one returns false.
            for (bool found = find.FindFirstFileW_Long(Path.Combine(folder, "*"), out data); found; found = find.FindNextFileW(out data))
            {
                // Skips the dot entries. Directories are recorded as dir and files by the low 32
                // bits of their size, which is enough for these one- and two-byte files.
                if (!Win32Wrap.FindFirstFileW_Wrapper.IsDots(data.cFileName))
                    names.Add(data.cFileName + ":" + ((data.dwFileAttributes & (uint)Win32.FileAttributes.FILE_ATTRIBUTE_DIRECTORY) != 0 ? "dir" : data.nFileSizeLow.ToString()));
            }
            // Sorted so the check does not depend on the order the search returns entries in.
            names.Sort();
            Assert.Equal(new[] { "one.txt:1", "three:dir", "two.txt:2" }, names);
            // A pattern that matches nothing returns false instead of throwing.
            Assert.False(find.FindFirstFileW_Long(Path.Combine(folder, "*.none"), out data));
        }

        [Fact]
        public void NamedMutexIsSharedAndHonoursTheTimeout()
        {
            string name = "TestStandUtility-" + Guid.NewGuid().ToString("N");
            bool alreadyExists;
            // Opening the same name again gives a second handle to the same mutex and reports that
            // the mutex already existed.
            IntPtr first = Win32Wrap.CreateMutex(name, out alreadyExists);
            Assert.False(alreadyExists);
            IntPtr second = Win32Wrap.CreateMutex(name, out alreadyExists);
            Assert.True(alreadyExists);

            // The test thread takes ownership. The other waits run on pool threads because a mutex
            // belongs to a thread, and a wait from the owning thread would succeed at once.
            Assert.True(Win32Wrap.WaitForSingleObject(first, 1000));
            // While the test thread owns the mutex, a wait from another thread times out after 100
            // ms and returns false.
            Assert.False(Task.Run(() => Win32Wrap.WaitForSingleObject(second, 100)).Result);
            Assert.True(Win32Wrap.ReleaseMutex(first));
            Assert.True(Task.Run(() => Win32Wrap.WaitForSingleObject(second, 1000)).Result);
            // The pool thread now owns the mutex, so a release from this thread fails with a
            // Win32Exception.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => Win32Wrap.ReleaseMutex(first));
            Win32Wrap.CloseHandle(first);
            Win32Wrap.CloseHandle(second);
        }

        [Fact]
        public void MutexOfAProcessThatEndedOwningItIsAbandoned()
        {
            string name = "TestStandUtility-" + Guid.NewGuid().ToString("N");
            IntPtr mutex = Win32Wrap.CreateMutex(name);
            // Another process (Mono's C# shell) takes the mutex and ends without releasing it.
            string take = $"print(NationalInstruments.TestStand.Utility.Win32Wrap.WaitForSingleObject(NationalInstruments.TestStand.Utility.Win32Wrap.CreateMutex(\"{name}\")));";
            // -r references the assembly that holds Win32Wrap, so the child opens the same named
            // mutex through the same wrapper code.
            ProcessStartInfo start = new ProcessStartInfo("csharp", $"-r:'{typeof(Win32Wrap).Assembly.Location}' -e '{take}'")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process owner = Process.Start(start))
            {
                // True shows that the child's wait succeeded. All output is read before
                // WaitForExit so the child cannot block on a full output pipe.
                Assert.Equal("True", owner.StandardOutput.ReadToEnd().Trim());
                owner.WaitForExit();
            }

            // The abandoned mutex is owned by the waiter, which releases it.
            Assert.True(Win32Wrap.WaitForSingleObject(mutex, 1000));
            Assert.True(Win32Wrap.ReleaseMutex(mutex));
            // A second wait and release shows the mutex works normally once the abandonment has
            // been handled.
            Assert.True(Win32Wrap.WaitForSingleObject(mutex, 1000));
            Assert.True(Win32Wrap.ReleaseMutex(mutex));
            Win32Wrap.CloseHandle(mutex);
        }

        [Fact]
        public void InvalidHandlesFailWithErrorInvalidHandle()
        {
            // Both the zero handle and INVALID_HANDLE_VALUE must make every handle-taking call
            // fail with ERROR_INVALID_HANDLE (6).
            foreach (IntPtr handle in new[] { IntPtr.Zero, Win32.INVALID_HANDLE_VALUE })
            {
                Assert.Equal(6, Assert.Throws<Win32Exception>(() => Win32Wrap.WriteFile(handle, new byte[1])).NativeErrorCode);
                Assert.Equal(6, Assert.Throws<Win32Exception>(() => Win32Wrap.GetFileSizeEx(handle)).NativeErrorCode);
                Assert.Equal(6, Assert.Throws<Win32Exception>(() => Win32Wrap.GetFileSize(handle)).NativeErrorCode);
                Assert.Equal(6, Assert.Throws<Win32Exception>(() => Win32Wrap.WaitForSingleObject(handle)).NativeErrorCode);
                Assert.Equal(6, Assert.Throws<Win32Exception>(() => Win32Wrap.ReleaseMutex(handle)).NativeErrorCode);
            }
        }

        [Fact]
        public void CopyDataStructRoundTripsAString()
        {
            Win32.CopyDataStruct data = new Win32.CopyDataStruct();
            // SetMessage stores the string that GetMessage reads back. After DisposeMessage,
            // GetMessage returns null rather than the old text.
            data.SetMessage("Run Sequence.seq");
            Assert.Equal("Run Sequence.seq", data.GetMessage());
            data.DisposeMessage();
            Assert.Null(data.GetMessage());
        }

        [Fact]
        public void GetFullPathOfExistingAndMissingFiles()
        {
            string path = WriteFile("full.txt", "x");
            // An absolute path to an existing file comes back unchanged, while a missing file
            // throws FileNotFoundException instead of yielding a path.
            Assert.Equal(path, LongPath.GetFullPath(path));
            Assert.Throws<FileNotFoundException>(() => LongPath.GetFullPath(Path.Combine(folder, "missing.txt")));
        }
    }
}
