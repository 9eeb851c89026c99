/*
 * Checks that Scanner.FindAllFiles walks a temporary folder tree and returns each file under its
 * '/'-separated relative path, cut into parts of FilePartEntity.PartSize with a SHA-256 for each
 * part and one for the whole file, where an empty file has no parts and an empty hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Uploader.Tests
{
    public class ScannerTests
    {
        static string Hash(ReadOnlySpan<byte> data)
        {
            return Convert.ToHexStringLower(SHA256.HashData(data));
        }

        //-----------------------------
        [Fact]
        public void FolderScanCutsFilesIntoHashedPartsKeyedByRelativePath()
        {
            string dir = Directory.CreateTempSubdirectory("scanner").FullName;
            // At 2 * PartSize + 5 bytes the file gives three parts, at offsets 0, PartSize and 2 *
            // PartSize, the last only 5 bytes long; the per-part hash check below covers the
            // sizes.
            byte[] big = RandomNumberGenerator.GetBytes((int)(2 * FilePartEntity.PartSize + 5));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "big.bin"), big);
            File.WriteAllText(Path.Combine(dir, "sub", "small.txt"), "small");
            File.WriteAllBytes(Path.Combine(dir, "empty.bin"), new byte[0]);

            var files = Scanner.FindAllFiles(dir, out int errors);
            // The folder goes before any assert, so a failing check leaves nothing behind; every
            // hash checked below must therefore already have been computed by the scan.
            Directory.Delete(dir, true);

            Assert.Equal(0, errors);
            // The subfolder file is expected as "sub/small.txt" with a forward slash, and Ordinal
            // order makes the comparison independent of culture.
            Assert.Equal(new[] { "big.bin", "empty.bin", "sub/small.txt" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));

            var parts = files["big.bin"].parts;
            Assert.Equal(new[] { 0, FilePartEntity.PartSize, 2 * FilePartEntity.PartSize }, parts.Select(p => p.offset));
            foreach (var part in parts)
                Assert.Equal(Hash(big.AsSpan((int)part.offset, (int)part.size)), part.sha256);
            Assert.Equal(Hash(big), files["big.bin"].sha256);

            var small = files["sub/small.txt"];
            Assert.Equal(Hash("small"u8), Assert.Single(small.parts).sha256);
            Assert.Equal(Hash("small"u8), small.sha256);

            Assert.Empty(files["empty.bin"].parts);
            Assert.Equal("", files["empty.bin"].sha256);
        }
    }
}
