using System;
using System.Collections.Generic;
using System.IO;

namespace NationalInstruments.TestStand.Utility
{
    // Summary:
    //      This class is a tiny subset copy of .NET class Path. Many of the methods in it simply 
    //		delegate on to System.IO.Path. If you would prefer not to have the tiny subset, 
    //		you can just use System.IO.Path instead.
    //
    // The need for this class is a precursor to adding support for long filepaths
    // above this level. Code that wants to use longpaths above this level simply calls 
    // the methods on this class in lieu of System.IO.Path.
    //
    // The methods on this class differ from from the ones in System.IO.Path in the following ways:
    //
    //	1. GetFullPath() returns the long form of the path.
    //
    //	2. GetDirectoryName() and GetPathRoot() normalize the path before processing it.
    //
    // The class has two methods that are not in .NET, IsAbsolute and UsesDriveLetter because they
    // are incredibly useful in doing the above-listed operations.
    //
    // The following functions simply delegate to .NET:
    //  Combine, GetFileName, GetFileNameWithoutExtension, GetExtension, GetInvalidFileNameChars,
    //  GetInvalidPathChars, IsPathRooted
    public sealed class LongPath 
	{
        // The L suffix means Long.

	    //===================================================================
        // .NET's implementation of Path.AltDirectorySeparatorChar as of v2.0
        //
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;

        //
        // .NET's implementation of Path.VolumeSeparatorChar as of v2.0
        //
        public static readonly char VolumeSeparatorChar = System.IO.Path.VolumeSeparatorChar;

        // UNC path prefixes - two slashes for DOS and UNIX
        private static readonly string UNC_PREFIX = new string(System.IO.Path.DirectorySeparatorChar, 2);

        //
        // .NET's implementation of Path.DirectorySeparators as of v2.0
        //
        private static readonly char[] DirectorySeparatorChars = new char[] { System.IO.Path.DirectorySeparatorChar,
                                                                              System.IO.Path.AltDirectorySeparatorChar };

        private static String PATH_ILLEGAL_FORM_ERROR = "The path is not of a legal form.";

        private static string PATH_ILLEGAL_CHARS_ERROR = "Illegal characters in path.";

		// Exception for the path has not been absolude
		public class PathNotAbsoluteException : System.IO.IOException
		{
			// 
			// NOTE: this exception class does not need to remain public
			// 
			private const String MESSAGE = "The path is not absolute";

			/// <summary>
			/// The message is fixed; no path is included.
			/// </summary>
			public PathNotAbsoluteException() : base(MESSAGE) 
			{
			}
		}


        //===================================================================
        // This method delegates to .NET's Path implementation.
        //
        public static bool IsPathRooted(string path)
        {
            return System.IO.Path.IsPathRooted(path);
        }

		//
		// COPIED FROM NETCF
		//
        // The check to see if a path uses a drive letter prefix. Pretty standard.
        internal static bool UsesDriveLetter(string path)
        {
            // True for "c:" or "C:\x", false for "1:" or for strings shorter than two characters.
            return path != null && path.Length >= 2 && VolumeSeparatorChar == path[1] && Char.IsLetter(path[0]);
        }

        // The check to see if a path is absolute identifies whether the 
        // first directory separator character ('/' or '\' in this case) occurs 
        // at the start of the path, or directly after a drive letter prefix.
        internal static bool IsAbsolute(string path)
        {
            // Null throws here. "c:\a" (2==2) and "\a" (0==0) count as absolute; "a\b" (1 vs 0)
            // and "c:a\b" (3 vs 2) do not. With no separator, -1 never matches, so a bare "c:" is
            // not absolute.
            int firstDsc = path.IndexOfAny(DirectorySeparatorChars);
            int start = UsesDriveLetter(path) ? 2 : 0;

            return start == firstDsc;
        }
        internal static void CheckAbsolute(string path)
        {
            if (!IsAbsolute(path))
                throw new PathNotAbsoluteException();
        }

		//
		// COPIED FROM NETCF
		//
        // Get rid of superfluous dots aka "normalize" the filepath.
        //
        // Example: "c:\\a\\..\\foo.txt" -> "c:\\foo.txt"
        internal static string CollapseDots(string path)
        {
            //
            // '.' dot represents current directory: "a/b/." = "a/b"
            //      ["a", "b", "."]  ->  ["a", "b"]
            //
            // '..' represents parent directory:  "a/b/.." = "a"
            //      ["a", "b", ".."]  ->  ["a"]
            //
            // Get rid of those dots, and the elements they represent.
            //
            CheckAbsolute(path);

            // The root is kept aside, so ".." can never climb above it.
            String root = LongPath.GetPathRoot(path);
            
            // Path.DirectorySeparatorChars = nonaltered .NET constant, new char[] { '\\', '/' }
            List<String> parts = new List<String>(path.Substring(root.Length).Split(DirectorySeparatorChars));

            // The cheesy swapping of two elements for each '..' we find is just
            // the degenerate form of this more general algorithm from perl's File::Spec::Unix):
            //
            //    @dirs = grep ( $_ ne q{.}, @dirs );
            //
            //    UPDIR: {
            //        for ( my $i = 1; $i < @dirs; $i++ ) {
            //        if ( $dirs[$i] eq '..' && $dirs[$i-1] ne '..' ) {
            //                splice @dirs, $i-1, 2;
            //                redo UPDIR;
            //            }
            //        }
            //    }
            
            int pos = 0;
            // pos advances only past an ordinary name. After a removal, the element that slid into
            // pos is examined next. Example: "c:\a\b\..\..\..\x" splits to [a,b,..,..,..,x] and
            // reduces to [..,x], then [x], giving "c:\x". A ".." at the front is dropped because
            // it cannot go above the root.
            while (pos < parts.Count)
            {
                if (parts[pos] == ".")
                {
                    //
                    // Remove the cur dir "." 
                    //
                    parts.RemoveAt(pos);
                }
                else if (parts[pos] == "")
                {
                    //
                    // Remove the consecutive path separators
                    //
                    parts.RemoveAt(pos);	
                }
                else if (parts[pos] == "..")
                {
                    //
                    // Remove the parent dir and the element it represents.
                    //
                    if (pos != 0)
                    {
						// Step back so the parent and the ".." are removed as a pair.
						pos--;
                        parts.RemoveRange(pos, 2);	// if it's not the first element
                    }
                    else
                    {
                        parts.RemoveAt(pos);		// if it is
                    }
                }
                else
                {
                    pos++;
                }
            }
  
            // Empty parts were dropped, so a trailing separator is not kept. With no parts left,
            // the result is just the root, such as "c:\".
            parts.Insert(0, root);

            return LongPath.Combine(parts.ToArray());                
        }


		//
		// COPIED FROM NETCF
		//
        internal static void CheckInvalidPathChars(string path, string paramName)
        {
            if (path == null)
                throw new ArgumentNullException(paramName);

            // An ArgumentException without a parameter name; a null path gets
            // ArgumentNullException carrying paramName instead.
            if (path.IndexOfAny(LongPath.GetInvalidPathChars()) >= 0)
                throw new ArgumentException(PATH_ILLEGAL_CHARS_ERROR);
        }

		//
		// COPIED FROM NETCF
		//
        internal static void CheckPathForm(string path)
        {
            // With "\" as separator, badStart is "\:". Together with the checks below, this
            // rejects empty paths, a leading ":", "\:x" and "c::x".
            string badStart = String.Concat(new string(DirectorySeparatorChar, 1), VolumeSeparatorChar.ToString());

            // Path must not be empty and must not start with : or with a separator followed by :
            path = path.Trim();
            if (path.Length == 0 ||
                path[0] == VolumeSeparatorChar ||
                path.StartsWith(badStart,StringComparison.Ordinal)) 
			{
                throw new ArgumentException(PATH_ILLEGAL_FORM_ERROR);
            }

            // If there was a drive letter, it must not be followed by another volume separator
            if (3 <= path.Length && 
                VolumeSeparatorChar == path[2] && 
                UsesDriveLetter(path))
            {
                throw new ArgumentException(PATH_ILLEGAL_FORM_ERROR);
            }
        }
        internal static string CheckAndNormalizePath(string path, string paramName, bool collapseDots)
        {
            CheckInvalidPathChars(path, paramName);

            // Alternate separators are replaced before the UNC test, so "//server/share" is
            // recognized as UNC as well.
            path = path.Trim();

            // Normalize all AltDirectorySeparatorChars to DirectorySeparatorChar
            path = path.Replace(AltDirectorySeparatorChar, DirectorySeparatorChar);

            // Compact repeated occurences of DirectorySeparator (e.g. \\\\ compacts to \\ ). But also
            // allow the leading '//' for UNC paths
            bool isUNC = path.StartsWith(UNC_PREFIX, StringComparison.Ordinal);
            string doubleSep = new string(DirectorySeparatorChar, 2);
            string singleSep = new string(DirectorySeparatorChar, 1);
            // A single Replace pass turns three separators into two, so it repeats until none are
            // doubled.
            while (path.Contains(doubleSep)) 
			{
                path = path.Replace(doubleSep, singleSep);
            }
            if (isUNC)
            {
                // Collapsing reduced the UNC prefix to one separator; this restores the second.
                path = singleSep + path;
            }

            // Validated after normalization, so "/:" is rejected just like "\:".
            CheckPathForm(path);

            if (collapseDots)
            {
                // CollapseDots throws PathNotAbsoluteException for relative paths, so callers
                // passing true must supply absolute ones.
                path = CollapseDots(path);
            }

            return path;
        }

        //
		// INHERITS .NET, PERFORMS MICRO POST-PROCESS
        // Modified, but mostly the same as .NET
        // .NET returns "c:" as the directory name for "c:\\foo.txt", but we like "c:\\" better.
        public static String GetDirectoryName(String path) 
		{
            // Returns null both for null input and, below, for a path equal to its own root, such
            // as "c:\" or "\\server\share".
            if (path == null)
                return null;
        
            // Dots are not collapsed, so "c:\a\.." yields "c:\a". Invalid paths throw here rather
            // than returning null.
            path = CheckAndNormalizePath(path, "path", false);
        
            // After normalizing, check whether path ends in directory separator.
            // Otherwise, you will get incorrect mapping.
        
            if (path.Equals(GetPathRoot(path)))
                return null;
        
            // Get position of last directory separator character
            int lastDSC = path.LastIndexOf(DirectorySeparatorChar);
        
            // If found..
            if (lastDSC >= 0)
            {
                // Chop off the previous path component and return it.
                path = path.Substring(0, lastDSC);
            
                // If the parent path string is empty, the directory name is the root.
                if (path.Length == 0 || (2 == path.Length && UsesDriveLetter(path)))
                    path += DirectorySeparatorChar;
                
                // "c:\a\b.txt" gives "c:\a". "c:\foo.txt" gives "c:" plus a separator, "c:\", and
                // "\foo" gives "\".
                return path;
            }

            // It's possible that the path is a label
            if (UsesDriveLetter(path))
                return path.Substring(0, 2);

            // No path components to return, the directory name is empty
            return String.Empty;
        }

        //
		// INHERITS .NET, PERFORMS MICRO POST-PROCESS
        public static String GetFullPath(String path)
        {
            // No validation or normalization happens here; the result depends entirely on
            // Win32Wrap.GetLongPathNameW_Long.
            return Win32Wrap.GetLongPathNameW_Long(path);
        }

		//
		// COPIED FROM NETCF
		//
        // Return the root to the path. Always normalize the path.
        public static String GetPathRoot(String path)
        {
            if (path == null)
                return null;

            // The root is computed on the normalized path, so it uses primary separators even when
            // the input used alternate ones.
            path = CheckAndNormalizePath(path, "path", false);
            
            // "c:\x" gives "c:\" and "c:x" gives "c:".
            if (UsesDriveLetter(path)) 
			{
                if (path.Length > 2 && DirectorySeparatorChar == path[2])
                    return path.Substring(0, 3);    // Win32 c:\, UNIX c:/ style...
                else
                    return path.Substring(0, 2);    // Win32 c: style...
            } 
			else if (path.StartsWith(UNC_PREFIX, StringComparison.Ordinal)) 
			{
                //
                // if we're dealing with a UNC path, '//m' returns '//m' and 
                // '/m/n/' and '/m/n/p' return '/m/n'
                //
                // Originally returned '//'.

                // First, remember whether this path ends with a directory separator.
                String DirectorySeparator = new String(DirectorySeparatorChar, 1);
                // Trimming below removes the trailing separator, so it is recorded first. Only a
                // bare server keeps it: "\\server\" stays "\\server\".
                bool hasTrailingDSC = path.EndsWith(DirectorySeparator, StringComparison.Ordinal);

                path = path.Trim(new char[] { DirectorySeparatorChar });

                // Is there anything left?
                if (path.Length == 0)
                    return UNC_PREFIX; // There were only directory seperators -> "//"

                // Are there more slashes to be found?
                int firstDSC = path.IndexOf(DirectorySeparatorChar);
                if (-1 == firstDSC)
				{
                    // We only have the computer name so it's all root -> '//server', '//foo'
                    string returnStr = UNC_PREFIX + path;
                    if (!hasTrailingDSC)
						return returnStr;
					else
						return returnStr + DirectorySeparatorChar;
                }
            
                // "\\server\share\dir" yields "\\server\share"; "\\server\share" has no second
                // separator and is returned whole.
                int secondDSC = path.IndexOf(DirectorySeparatorChar, firstDSC + 1);
                if (-1 == secondDSC)
                    return UNC_PREFIX + path;

                // We have the computer name and the share name -> '//server/share'
                return UNC_PREFIX + path.Substring(0, secondDSC);
            } 
			else 
			{
                // path is never empty here because CheckPathForm rejects empty paths. "\a" gives
                // "\" and "a\b" gives an empty root.
                if (DirectorySeparatorChar == path[0])
                    return path.Substring(0, 1);

                // No path root?
                return String.Empty;
            }
        }

		#region The following just delegate to .NET.

        //
		// INHERITS .NET, NO POST-PROCESS
        public static String GetFileName(String path)
        {
            return System.IO.Path.GetFileName(path);
        }

        //
		// INHERITS .NET, NO POST-PROCESS
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }

        //
		// INHERITS .NET, NO POST-PROCESS
        public static String Combine(params System.String[] paths)
        {
            return System.IO.Path.Combine(paths);
        }

        //
		// INHERITS .NET, NO POST-PROCESS
        // Returns really the base filename. Must strip the extension and nothing else
        public static String GetFileNameWithoutExtension(String path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }

        //
		// INHERITS .NET, NO POST-PROCESS
        public static String GetExtension(String path)
        {
            return System.IO.Path.GetExtension(path);
        }

        //
		// INHERITS .NET, NO POST-PROCESS
        // Return an array of chars that represent user-defined invalid FILE-NAME-ONLY characters.
        // Invalid directory characters are not returned here.
        public static char[] GetInvalidFileNameChars()
        {
            return System.IO.Path.GetInvalidFileNameChars();
        }

        //
		// INHERITS .NET, NO POST-PROCESS
        // Return an array of chars that represent user-defined invalid PATH characters.
        public static char[] GetInvalidPathChars()
        {
            return System.IO.Path.GetInvalidPathChars();
        }
        #endregion	// The following just delegate to .NET.
    }
}
