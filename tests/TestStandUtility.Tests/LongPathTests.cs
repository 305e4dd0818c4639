/*
 * Checks the path helpers on relative paths: how the directory name and root are normalized, the
 * null results for null input, and the exceptions and their messages for illegal characters,
 * illegal forms and blank input.
 */
using System;
using NationalInstruments.TestStand.Utility;
using Xunit;

namespace TestStandUtility.Tests
{
    public class LongPathTests
    {
        [Fact]
        public void DirectoryNameAndRootOfRelativePathsAreNormalized()
        {
            // Surrounding spaces are trimmed and runs of separators collapse to one, which leaves
            // a/b as the directory.
            Assert.Equal("a/b", LongPath.GetDirectoryName(" a//b///c.txt "));
            Assert.Equal("", LongPath.GetDirectoryName("c.txt"));
            Assert.Equal("", LongPath.GetPathRoot("dir/b"));
            Assert.Null(LongPath.GetDirectoryName(null));
            Assert.Null(LongPath.GetPathRoot(null));
        }

        [Fact]
        public void InvalidCharactersAndIllegalFormsAreRejected()
        {
            Assert.Equal("Illegal characters in path.", Assert.Throws<ArgumentException>(() => LongPath.GetDirectoryName("a\0b")).Message);
            // On Linux the volume separator is '/', so an absolute path has no legal form (see README).
            Assert.Equal("The path is not of a legal form.", Assert.Throws<ArgumentException>(() => LongPath.GetPathRoot("/tmp/x")).Message);
            // A path of only spaces trims to empty and is rejected.
            Assert.Throws<ArgumentException>(() => LongPath.GetDirectoryName("   "));
        }
    }
}
