/*
 * Checks the Security class with xUnit tests. They cover string round trips for the 256 and the
 * Des-named methods, file and byte-array round trips, how keys are normalised, and the exception
 * messages for a wrong key or a missing input file. xUnit builds a new instance for each test, so
 * every test gets its own temporary folder. Dispose deletes that folder with all its contents, so
 * no file written through PathOf outlives its test.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace GalveRio
{
    public class SecurityTests : IDisposable
    {
        private const String Key = "secret";
        /// <summary>
        /// The text holds characters outside ASCII, so every round trip also checks that these come
        /// back intact.
        /// </summary>
        private const String Text = "Hello, Grüße €";

        private readonly Security security = new Security();
        private readonly String folder = Directory.CreateTempSubdirectory("security-tests").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private String PathOf(String name)
        {
            return Path.Combine(folder, name);
        }

        [Fact]
        public void Encrypt256_GivesBase64_AndDecrypt256_GivesTextBack()
        {
            String cipherText = security.Encrypt256(Key, Text);

            Assert.NotEqual(Text, cipherText);
            // FromBase64String throws unless the cipher text is valid Base64, so this line checks
            // the format as well.
            Assert.NotEmpty(Convert.FromBase64String(cipherText));
            Assert.Equal(Text, security.Decrypt256(Key, cipherText));
            Assert.Equal(Text, security.Decrypt256("pässwörd", security.Encrypt256("pässwörd", Text)));
        }

        [Fact]
        public void Des_RoundTrips_AndEncrypt64MatchesEncrypt()
        {
            String cipherText = security.Encrypt(Key, Text);

            Assert.NotEqual(Text, cipherText);
            Assert.Equal(Text, security.Decrypt(Key, cipherText));
            // Encrypt64 must return exactly the same string as Encrypt, and Decrypt64 must read
            // what Encrypt wrote.
            Assert.Equal(cipherText, security.Encrypt64(Key, Text));
            Assert.Equal(Text, security.Decrypt64(Key, cipherText));
            Assert.Equal(Text, security.Decrypt("pässwörd", security.Encrypt("pässwörd", Text)));
        }

        [Fact]
        public void EncryptFile256_ThenDecryptFile256_GivesInputBytesBack()
        {
            // The input is 2500 bytes of 'a' followed by the UTF-8 text, which makes it much
            // longer than the strings the other tests use.
            Byte[] content = Encoding.UTF8.GetBytes(new String('a', 2500) + Text);
            File.WriteAllBytes(PathOf("in.txt"), content);

            security.EncryptFile256(Key, PathOf("in.txt"), PathOf("out.bin"));
            security.DecryptFile256(Key, PathOf("out.bin"), PathOf("back.txt"));

            Assert.NotEqual(content, File.ReadAllBytes(PathOf("out.bin")));
            Assert.Equal(content, File.ReadAllBytes(PathOf("back.txt")));
        }

        [Fact]
        public void WritingIntoLongerExistingFile_LeavesOnlyNewContent()
        {
            // out.bin is written first from a 500-character file and then from a 5-character one,
            // and back.txt already holds 100 characters, so any leftover bytes would make both
            // assertions fail.
            File.WriteAllText(PathOf("long.txt"), new String('a', 500));
            File.WriteAllText(PathOf("short.txt"), "short");
            File.WriteAllText(PathOf("back.txt"), new String('z', 100));

            security.EncryptFile256(Key, PathOf("long.txt"), PathOf("out.bin"));
            security.EncryptFile256(Key, PathOf("short.txt"), PathOf("out.bin"));
            security.DecryptFile256(Key, PathOf("out.bin"), PathOf("back.txt"));

            // The two-argument overload returns the encrypted bytes instead of writing a file.
            // Since they must equal out.bin exactly, the same key and input must always give the
            // same output.
            Assert.Equal(security.EncryptFile256(Key, PathOf("short.txt")), File.ReadAllBytes(PathOf("out.bin")));
            Assert.Equal("short", File.ReadAllText(PathOf("back.txt")));
        }

        [Fact]
        public void DecryptByteArray256_GivesEncryptedBytesBack()
        {
            Byte[] bytes = new Byte[2100];
            // A fixed seed gives the same bytes on every run.
            new Random(7).NextBytes(bytes);

            Byte[] encrypted = security.EncryptByteArray256(Key, bytes);

            Assert.NotEqual(bytes, encrypted);
            Assert.Equal(bytes, security.DecryptByteArray256(Key, encrypted));
        }

        [Fact]
        public void EncryptFile256_ToBytes_MatchesFileToFile_AndDecryptsToContent()
        {
            Byte[] content = Encoding.UTF8.GetBytes(Text);
            File.WriteAllBytes(PathOf("in.txt"), content);
            security.EncryptFile256(Key, PathOf("in.txt"), PathOf("out.bin"));

            Byte[] encrypted = security.EncryptFile256(Key, PathOf("in.txt"));

            Assert.Equal(File.ReadAllBytes(PathOf("out.bin")), encrypted);
            Assert.Equal(content, security.DecryptByteArray256(Key, encrypted));
        }

        [Fact]
        public void Key_IsTrimmedAndUpperCased()
        {
            // Surrounding spaces and lower case must not change the result, for both method
            // families.
            Assert.Equal(security.Encrypt256("MYKEY", Text), security.Encrypt256(" mykey ", Text));
            Assert.Equal(security.Encrypt("MYKEY", Text), security.Encrypt(" mykey ", Text));
        }

        [Fact]
        public void Key_OnlyFirst24CharactersCountFor256_AndFirst8ForDes()
        {
            // Exactly 24 characters. Adding more must not change the 256 output, while changing
            // the last character must, and the same holds at 8 characters for the Des-named
            // methods.
            const String Key24 = "ABCDEFGHIJKLMNOPQRSTUVWX";

            Assert.Equal(security.Encrypt256(Key24, Text), security.Encrypt256(Key24 + "YZ", Text));
            Assert.NotEqual(security.Encrypt256(Key24, Text), security.Encrypt256("ABCDEFGHIJKLMNOPQRSTUVWY", Text));
            Assert.Equal(security.Encrypt("ABCDEFGH", Text), security.Encrypt("ABCDEFGHIJ", Text));
            Assert.NotEqual(security.Encrypt("ABCDEFGH", Text), security.Encrypt("ABCDEFGX", Text));
            // Pins one fixed output for a key made of non-ASCII letters, so any change in how such
            // keys are handled makes this test fail.
            Assert.Equal("Brv5lm3ioEVQQ1NyGbU8KQ==", security.Encrypt256("ÄÖÜÄÖÜÄÖ", "some text"));
        }

        [Fact]
        public void DecryptingWithAnotherKey_ThrowsSecurityException()
        {
            // Assert.Throws matches the exact type Exception and not a subclass, so both failures
            // must be raised as a plain Exception.
            var aes = Assert.Throws<Exception>(() => security.Decrypt256("other", security.Encrypt256(Key, Text)));
            var des = Assert.Throws<Exception>(() => security.Decrypt("other", security.Encrypt(Key, Text)));

            Assert.StartsWith("System exception occured in Security", aes.Message);
            Assert.StartsWith("System exception occured in Security", des.Message);
        }

        [Fact]
        public void MissingInputFile_Throws()
        {
            var toFile = Assert.Throws<Exception>(() => security.EncryptFile256(Key, PathOf("missing.txt"), PathOf("out.bin")));
            var toBytes = Assert.Throws<Exception>(() => security.EncryptFile256(Key, PathOf("missing.txt")));

            // Both the file-to-file and the file-to-bytes overload must report the missing file in
            // their message.
            Assert.Contains("File does not exists", toFile.Message);
            Assert.Contains("File does not exists", toBytes.Message);
        }
    }
}
