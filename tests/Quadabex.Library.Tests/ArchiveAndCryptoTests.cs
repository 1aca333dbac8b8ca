/*
 * Tests the archive and encryption helpers on a small tree, source/a.txt and source/sub/b.txt,
 * built fresh in a temp folder for each test. Zip archives are checked through DotNetZip for AES
 * encryption, and through the helper's own listing and extraction. Gzip and bzip2 files are made
 * with the framework's GZipStream and with SharpZipLib, then unpacked by the same DeCompress. The
 * crypto tests round-trip text and check the two ways Decrypt reacts to text it cannot decrypt.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using Quadabex.Library.Extended.Helpers;
using Xunit;

namespace Quadabex.Library.Tests
{
    public class ArchiveAndCryptoTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qtest-" + Guid.NewGuid().ToString("N"));
        private readonly string _source;

        public ArchiveAndCryptoTests()
        {
            _source = Path.Combine(_folder, "source");
            Directory.CreateDirectory(Path.Combine(_source, "sub"));
            File.WriteAllText(Path.Combine(_source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(_source, "sub", "b.txt"), "beta");
        }

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void PasswordZipListsAndExtractsOnlyWithThePassword()
        {
            var zip = Path.Combine(_folder, "secret.zip");

            IoHelperExtended.CompressFolder(_source, zip, "pa55");

            // Directory entries are left out because only file entries hold data to encrypt.
            using (var entries = Ionic.Zip.ZipFile.Read(zip))
                Assert.All(entries.Where(e => !e.IsDirectory), e => Assert.Equal(Ionic.Zip.EncryptionAlgorithm.WinZipAes256, e.Encryption));
            // Entry names use forward slashes, as zip entry names do on every platform.
            Assert.Contains("sub/b.txt", IoHelperExtended.CompressedFileEntries(zip));
            Assert.ThrowsAny<Exception>(() => IoHelperExtended.DeCompress(zip, "wrong"));
            // Extraction goes into a folder beside the archive, named after it without its
            // extension: secret.zip gives secret.
            var output = IoHelperExtended.DeCompress(zip, "pa55");
            Assert.Equal(Path.Combine(_folder, "secret"), output);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(output, "sub", "b.txt")));
        }

        [Fact]
        public void PlainZipExtractsIntoAFolderNamedAfterItReplacingAnEarlierRun()
        {
            var zip = Path.Combine(_folder, "plain.zip");
            IoHelperExtended.CompressFolder(_source, zip, "");
            // The leftover folder with stale.txt plays an earlier run; its absence from the
            // listing below shows that the folder is replaced, not merged into.
            Directory.CreateDirectory(Path.Combine(_folder, "plain"));
            File.WriteAllText(Path.Combine(_folder, "plain", "stale.txt"), "old");

            var output = IoHelperExtended.DeCompress(zip);

            Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") },
                Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(output, f)).Order());
            // A missing file and a file that is not a zip both list as empty rather than throwing.
            Assert.Empty(IoHelperExtended.CompressedFileEntries(Path.Combine(_folder, "missing.zip")));
            Assert.Empty(IoHelperExtended.CompressedFileEntries(Path.Combine(_source, "a.txt")));
        }

        [Fact]
        public void GzAndBz2ExtractIntoAFileNamedAfterTheArchive()
        {
            var gz = Path.Combine(_folder, "data.txt.gz");
            using (var gzip = new GZipStream(File.Create(gz), CompressionMode.Compress)) gzip.Write(Encoding.UTF8.GetBytes("gz text"));
            var bz2 = Path.Combine(_folder, "other.txt.bz2");
            using (var input = new MemoryStream(Encoding.UTF8.GetBytes("bz2 text")))
            using (var output = File.Create(bz2)) BZip2.Compress(input, output, true, 9);
            // The existing, longer data.txt must be overwritten completely; a partial write would
            // leave its tail after "gz text".
            File.WriteAllText(Path.Combine(_folder, "data.txt"), "an earlier, longer run");

            Assert.Equal("gz text", File.ReadAllText(IoHelperExtended.DeCompress(gz)));
            Assert.Equal("bz2 text", File.ReadAllText(IoHelperExtended.DeCompress(bz2)));
            // Only the last extension is dropped, so other.txt.bz2 gives other.txt, and a second
            // extraction over the first is accepted.
            Assert.Equal(Path.Combine(_folder, "other.txt"), IoHelperExtended.DeCompress(bz2));
        }

        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            var secret = CryptoHelper.Encrypt("Grüße, world");
            Assert.NotEqual("Grüße, world", secret);
            Assert.Equal("Grüße, world", CryptoHelper.Decrypt(secret));

            // A different key and third argument give a different ciphertext, and Decrypt needs
            // the same pair to get the text back.
            var withKey = CryptoHelper.Encrypt("text", "another key", "0123456789abcdef");
            Assert.NotEqual(CryptoHelper.Encrypt("text"), withKey);
            Assert.Equal("text", CryptoHelper.Decrypt(withKey, "another key", "0123456789abcdef"));
        }

        [Fact]
        public void DecryptOfTextItCannotDecrypt()
        {
            var withKey = CryptoHelper.Encrypt("text", "another key", "0123456789abcdef");

            // With false, text that cannot be decrypted comes back unchanged, whether it was never
            // encrypted or was encrypted under another key; with true, the same failure throws.
            Assert.Equal("not encrypted", CryptoHelper.Decrypt("not encrypted", false));
            Assert.Equal(withKey, CryptoHelper.Decrypt(withKey, false));
            Assert.ThrowsAny<Exception>(() => CryptoHelper.Decrypt(withKey, true));
        }
    }
}
