using System;
using System.IO;

namespace NationalInstruments.TestStand.Utility
{
    /// <summary>
    /// File helpers modeled on System.IO.File. Every path goes through
    /// LongPath.CheckAndNormalizePath with dots collapsed before the Win32Wrap call.
    /// </summary>
    public sealed class LongFile
    {
        // Returns true if the path specifies an existing file, false otherwise
        public static bool Exists(string path)
        {
            try
            {
                // A path that exists but is a directory yields false.
                return ((GetAttributes(path) & Win32.FileAttributes.FILE_ATTRIBUTE_DIRECTORY) == 0);
            }
            catch (LongPath.PathNotAbsoluteException e)
            {
                // A relative path is passed on to the caller instead of being reported as a
                // missing file.
                throw e;
            }
            catch (Exception)
            {

                // Catch-all, if any other exceptions were thrown then assume that are not due to an 
                // existing file.
            }
            return false;
        }

        //
        // This method is modeled after .NET's File.Move method.
        //
        public static void Move(string sourceFileName, string destFileName)
        {
            // The flags below are MOVEFILE_COPY_ALLOWED, which lets the move cross volumes by copy
            // and delete, and MOVEFILE_WRITE_THROUGH, which makes the call return only after the
            // move reaches the disk.
            sourceFileName = LongPath.CheckAndNormalizePath(sourceFileName, "sourceFileName",
                true /* CollapseDots */);
            destFileName = LongPath.CheckAndNormalizePath(destFileName, "destFileName",
                true /* CollapseDots */);


            // Compose the flags parameter for the MoveFile function
            Win32.MoveFileExFlags flags = Win32.MoveFileExFlags.MOVEFILE_COPY_ALLOWED | Win32.MoveFileExFlags.MOVEFILE_WRITE_THROUGH;
            
            // Call the DLL function
            Win32Wrap.MoveFileExW_Long(sourceFileName, destFileName, flags);
        }

        //
        // This method is modeled after .NET's File.Copy method.
        //
        public static void Copy(string sourceFileName, string destFileName)
        {
            // Do the copy as non-destructive. This is consistent with .NET here.
            Copy(sourceFileName, destFileName, false);
        }

        //
        // This method is modeled after .NET's File.Copy method.
        //
        public static void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            // The Win32 call takes a failIfExists flag, so overwrite is passed negated.
            sourceFileName = LongPath.CheckAndNormalizePath(sourceFileName, "sourceFileName",
                true /* CollapseDots */);
            destFileName = LongPath.CheckAndNormalizePath(destFileName, "destFileName",
                true /* CollapseDots */);

            // Call the DLL function
            Win32Wrap.CopyFileW_Long(sourceFileName, destFileName, !overwrite);
        }

        //
        // This method is modeled after .NET's File.Delete method.
        //
        public static void Delete(string path)
        {
            path = LongPath.CheckAndNormalizePath(path, "path", true);
            
            // Call the DLL function
            Win32Wrap.DeleteFileW_Long(path);
        }

        //
        // This method modeled after .NET's File.GetAttributes method.
        //
        public static Win32.FileAttributes GetAttributes(string path)
        {
            path = LongPath.CheckAndNormalizePath(path, "path", true);

            // Call the DLL function
            return Win32Wrap.GetFileAttributesW_Long(path);
        }

        //
        // This method is modeled after .NET's File.SetAttributes method.
        //
        public static void SetAttributes(string path, Win32.FileAttributes fileAttributes)
        {
            path = LongPath.CheckAndNormalizePath(path, "path", true);

            // Call the DLL function
            Win32Wrap.SetFileAttributesW_Long(path, fileAttributes);
        }

        //
        // This method is modeled after .NET's File.WriteAllText method.
        // UTF8 encoding is called out explicitly, to force UTF8.
        //
        // .NET's File also takes a parameter for encoding. Not supported here.
        public static void WriteAllText(string path, string contents)
        {
            // don't actually allow Empty.
            if (String.Empty == path)
            {
                // An empty path is rejected here with its own message before normalization runs.
                String message = "Empty path name is not legal.";
                throw new ArgumentException(message);
            }

            path = LongPath.CheckAndNormalizePath(path, "path", true);
            // Null contents still creates or truncates the file, leaving it at zero length.
            if (contents == null)
                contents = String.Empty;

            // Call DLL function
            IntPtr handle = IntPtr.Zero;
            // CREATE_ALWAYS truncates an existing file. Only FILE_SHARE_WRITE is granted, so other
            // opens for reading fail while the handle is held. Encoding.UTF8.GetBytes emits no
            // byte order mark.
            try
            {
                // Open the file for writing. If it exists, blow it away.
                handle = Win32Wrap.CreateFileW_Long(path, Win32.FileAccess.GENERIC_WRITE,
                    Win32.FileShare.FILE_SHARE_WRITE, IntPtr.Zero, Win32.CreationDisposition.CREATE_ALWAYS,
                    Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);

                // Write the contents to the file
                Byte[] data = System.Text.Encoding.UTF8.GetBytes(contents);
                Win32Wrap.WriteFile(handle, data);
            }
            catch (DirectoryNotFoundException )
            {
                // Rethrown so that the message names the normalized path. The original exception
                // is not kept as the inner exception.
                throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
            }
            finally
            {
                // Close the file system entry if it was open
                if (handle != IntPtr.Zero && handle != Win32.INVALID_HANDLE_VALUE)
                    Win32.CloseHandle(handle);
            }
        }
    }
}
