/*
 * Checks that the hash ArchiveHasher returns is the MD5 of the zip it writes to ArchiveFile, that
 * this zip holds the one source file under its bare name, and that a missing file gives a null
 * hash.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Archiving;
using Ionic.Zip;
using Xunit;

namespace SecureManagement.Tests
{
    public class ArchiveHasherTests
    {
        [Fact]
        public void HashIsTheMd5OfTheZipThatHoldsTheFile()
        {
            var l_file = Path.Combine(Path.GetTempPath(), "hasher.nc");
            File.WriteAllText(l_file, "G0 X0 Y0\nG1 X10\n");
            var l_hasher = new ArchiveHasher();

            var l_hash = l_hasher.ComputeArchiveHash(l_file);

            Assert.Equal(MD5.Create().ComputeHash(File.ReadAllBytes(l_hasher.ArchiveFile.FullName)), l_hash);
            using (var l_zip = ZipFile.Read(l_hasher.ArchiveFile.FullName))
                Assert.Equal(new[] { "hasher.nc" }, l_zip.EntryFileNames.ToArray());
        }

        [Fact]
        public void MissingFileGivesNoHash()
        {
            Assert.Null(new ArchiveHasher().ComputeArchiveHash(Path.Combine(Path.GetTempPath(), "missing.nc")));
        }
    }
}
