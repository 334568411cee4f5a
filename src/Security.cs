/*
 * Encrypts and decrypts strings, byte arrays, streams and files with symmetric ciphers, deriving
 * each key from a caller-supplied string. The DES path (Encrypt, Decrypt and their 64-named
 * aliases) uses an 8-byte key from GetByteKeys64 with VECTOR_IV_64. The Rijndael path uses a key
 * from GetByteKeys256 with the 16-byte VECTOR_IV_256. Each cipher method writes data through a
 * CryptoStream into a MemoryStream and calls FlushFinalBlock before reading the result; string
 * methods add UTF-8 and Base64 around this. File methods open files through OpenFile and run the
 * whole content through EncryptStream256 or DecryptStream256 in memory. The fixed seed and IVs are
 * the only state and are never reassigned, so calls need no particular order.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalveRio
{
    public class Security
    {
        /// <summary>
        /// Appended to the caller's key in GetByteKeys256 so that short keys still reach 24
        /// characters. Substring(0, 24) there cannot run short as long as this holds at least 24
        /// characters.
        /// </summary>
        private String SEED_KEY_BASE = "REPLACE_WITH_24CHAR_SEED";

        /// <summary>
        /// Sixteen bytes, matching Rijndael's default 128-bit block. Encryption and decryption must
        /// use the same IV, so changing these bytes makes earlier Rijndael output undecryptable.
        /// </summary>
        private Byte[] VECTOR_IV_256 =
        {
            119, 1, 31, 192, 232, 241, 57, 145, 120, 60, 57, 141, 114, 135, 139,
            182
        };

        /// <summary>
        /// Eight bytes, matching the DES block size. The same IV is used for every DES call, so it
        /// must stay unchanged for older output to decrypt.
        /// </summary>
        private Byte[] VECTOR_IV_64 = {170, 187, 204, 221, 238, 255, 18, 120};

        public Security()
        {
        }

        private Byte[] GetByteKeys256(String strKey)
        {
            var objUtf8 = (UTF8Encoding) null;
            try
            {
                objUtf8 = new UTF8Encoding();
                // Trimming and upper-casing make keys case-insensitive: " abc " and "ABC" give the
                // same key bytes. A null key throws here and is wrapped by the catch below.
                strKey = strKey.Trim().ToUpper();
                strKey = strKey + SEED_KEY_BASE;
                // For example, "abc" becomes "ABC" followed by the first 21 seed characters,
                // giving 24 ASCII bytes, a 192-bit Rijndael key. Keys longer than 24 characters
                // are cut, so keys sharing their first 24 characters after trimming act as one
                // key.
                strKey = strKey.Substring(0, 24);
                var keyBytes = objUtf8.GetBytes(strKey);
                // Non-ASCII letters make more than 24 bytes: keep the first 24, but leave a key of
                // exactly 32 bytes as it is, since AES takes that size and data may be encrypted with it.
                if (keyBytes.Length != 32) Array.Resize(ref keyBytes, 24);
                return keyBytes;
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        private Byte[] GetByteKeys64(String strKey)
        {
            var objUtf8 = (UTF8Encoding) null;
            try
            {
                objUtf8 = new UTF8Encoding();
                strKey = strKey.Trim().ToUpper();
                // Padding to 8 characters and then cutting to 8 gives a fixed-length key: "ab"
                // becomes "AB" followed by six spaces.
                strKey = strKey.PadRight(8, ' ');
                strKey = strKey.Substring(0, 8);
                var keyBytes = objUtf8.GetBytes(strKey);
                // Each character takes at least one UTF-8 byte, so the array is never shorter than
                // 8. This only drops the extra bytes that non-ASCII letters produce, leaving the
                // 8-byte key DES needs.
                Array.Resize(ref keyBytes, 8);
                return keyBytes;
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        /// <summary>
        /// Delegates to Encrypt unchanged, so both names give identical DES output for the same key
        /// and text.
        /// </summary>
        internal String Encrypt64(String strKey, String strString)
        {
            return Encrypt(strKey, strString);
        }

        internal String Decrypt64(String strKey, String strString)
        {
            return Decrypt(strKey, strString);
        }

        internal String Encrypt(String strKey, String strString)
        {
            var objUtf8 = (UTF8Encoding) null;
            Byte[] desKeys;
            Byte[] sBytes;
            var mStream = (MemoryStream) null;
            try
            {
                desKeys = GetByteKeys64(strKey);
                objUtf8 = new UTF8Encoding();
                sBytes = objUtf8.GetBytes(strString);
                mStream = new MemoryStream();
                SymmetricAlgorithm desCSP = new DESCryptoServiceProvider();
                var cStream = new CryptoStream(mStream, desCSP.CreateEncryptor(desKeys, VECTOR_IV_64),
                    CryptoStreamMode.Write);

                cStream.Write(sBytes, 0, sBytes.Length);
                // FlushFinalBlock pads and writes the last cipher block. Without it, ToArray would
                // miss that block and Decrypt would fail.
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch (Exception exc)
            {
                // The prefix is joined to the inner message with no separator, and the original
                // exception is kept as InnerException.
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        /// <summary>
        /// Reverses Encrypt: Base64-decodes, decrypts with the same derived DES key and IV, then
        /// reads the bytes back as UTF-8. Text that is not valid Base64 throws at FromBase64String
        /// and is wrapped.
        /// </summary>
        internal String Decrypt(String strKey, String strString)
        {
            var objUtf8 = (UTF8Encoding) null;
            Byte[] desKeys;
            Byte[] sBytes;
            var mStream = (MemoryStream) null;
            try
            {
                desKeys = GetByteKeys64(strKey);
                objUtf8 = new UTF8Encoding();
                sBytes = Convert.FromBase64String(strString);
                mStream = new MemoryStream();
                SymmetricAlgorithm desCSP = new DESCryptoServiceProvider();
                var cStream = new CryptoStream(mStream, desCSP.CreateDecryptor(desKeys, VECTOR_IV_64),
                    CryptoStreamMode.Write);
                cStream.Write(sBytes, 0, sBytes.Length);
                // FlushFinalBlock here checks and strips the padding. A wrong key or damaged input
                // usually fails at this point with a CryptographicException, which the catch
                // wraps.
                cStream.FlushFinalBlock();
                return objUtf8.GetString(mStream.ToArray());
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        public String Encrypt256(String strKey, String strString)
        {
            var objUtf8 = (UTF8Encoding) null;
            Byte[] aesKeys;
            Byte[] sBytes;
            var mStream = (MemoryStream) null;
            try
            {
                aesKeys = GetByteKeys256(strKey);
                objUtf8 = new UTF8Encoding();
                sBytes = objUtf8.GetBytes(strString);
                mStream = new MemoryStream();
                // RijndaelManaged defaults to CBC mode with PKCS7 padding. The output is therefore
                // a multiple of 16 bytes before Base64: 20 UTF-8 bytes give 32, and exactly 16
                // bytes also give 32 because a full padding block is added.
                SymmetricAlgorithm objAe = new RijndaelManaged();
                var cStream = new CryptoStream(mStream, objAe.CreateEncryptor(aesKeys, VECTOR_IV_256),
                    CryptoStreamMode.Write);

                cStream.Write(sBytes, 0, sBytes.Length);
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        /// <summary>
        /// The key string only has to match after trimming and upper-casing, since both directions
        /// go through GetByteKeys256.
        /// </summary>
        public String Decrypt256(String strKey, String strString)
        {
            var objUtf8 = (UTF8Encoding) null;
            Byte[] aesKeys;
            Byte[] sBytes;
            var mStream = (MemoryStream) null;
            try
            {
                aesKeys = GetByteKeys256(strKey);
                objUtf8 = new UTF8Encoding();
                sBytes = Convert.FromBase64String(strString);
                mStream = new MemoryStream();
                SymmetricAlgorithm objAe = new RijndaelManaged();
                var cStream = new CryptoStream(mStream, objAe.CreateDecryptor(aesKeys, VECTOR_IV_256),
                    CryptoStreamMode.Write);

                cStream.Write(sBytes, 0, sBytes.Length);
                cStream.FlushFinalBlock();
                return objUtf8.GetString(mStream.ToArray());
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        /// <summary>
        /// The whole input is encrypted into memory, so the output needs as much memory as the
        /// input plus up to one 16-byte padding block.
        /// </summary>
        internal MemoryStream EncryptStream256(String strKey, Stream inputStream)
        {
            Byte[] aesKeys;
            SymmetricAlgorithm objAe;
            var cStream = (CryptoStream) null;
            var mStream = (MemoryStream) null;
            var buffer = new Byte[1000];
            try
            {
                aesKeys = GetByteKeys256(strKey);
                mStream = new MemoryStream();
                objAe = new RijndaelManaged();
                cStream = new CryptoStream(mStream, objAe.CreateEncryptor(aesKeys, VECTOR_IV_256), CryptoStreamMode.Write);
                // Rewinding means the whole stream is always encrypted from its start, whatever
                // its current position. Streams that cannot seek throw here.
                inputStream.Position = 0;
                int bytesRead;
                while ((bytesRead = inputStream.Read(buffer, 0, 1000)) > 0)
                {
                    cStream.Write(buffer, 0, bytesRead);
                }
                cStream.FlushFinalBlock();
                mStream.Flush();
                // The returned stream is positioned at its end after the writes. WriteTo and
                // ToArray ignore that position, but a caller reading it with Read must first set
                // Position to 0.
                return mStream;
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        /// <summary>
        /// Mirrors EncryptStream256 with a decryptor. Input that is not a whole number of 16-byte
        /// blocks, or was made with another key, usually fails at FlushFinalBlock.
        /// </summary>
        internal MemoryStream DecryptStream256(String strKey, Stream inputStream)
        {
            SymmetricAlgorithm objAe;
            var cStream = (CryptoStream) null;
            var mStream = (MemoryStream) null;
            Byte[] aesKeys;

            var buffer = new Byte[1000];
            try
            {
                aesKeys = GetByteKeys256(strKey);
                mStream = new MemoryStream();
                objAe = new RijndaelManaged();
                cStream = new CryptoStream(mStream, objAe.CreateDecryptor(aesKeys, VECTOR_IV_256), CryptoStreamMode.Write);
                inputStream.Position = 0;

                int bytesRead;
                while ((bytesRead = inputStream.Read(buffer, 0, 1000)) > 0)
                {
                    cStream.Write(buffer, 0, bytesRead);
                }

                cStream.FlushFinalBlock();
                mStream.Flush();
                return mStream;
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        /// <summary>
        /// Checks for a missing file itself only in FileMode.Open. Other modes, such as Create, go
        /// straight to FileStream, which creates or truncates the file.
        /// </summary>
        internal Stream OpenFile(String fileName, FileMode fileMode, FileAccess fileAccess)
        {
            Stream fileOps = null;
            FileInfo fileInfo = null;
            try
            {
                fileInfo = new FileInfo(fileName);
                if (fileInfo.Exists == false && fileMode == FileMode.Open)
                {
                    // This exception is caught by the catch below and wrapped again, so its
                    // message reaches the caller with the prefix twice. EncryptFile256 wraps it a
                    // third time.
                    throw new Exception("System exception occured in Security. File does not exists.");
                }

                fileOps = new FileStream(fileName, fileMode, fileAccess);
                return fileOps;
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
        }

        /// <summary>
        /// The input is opened before the output, so a missing input file throws before any output
        /// file is created or truncated.
        /// </summary>
        public void EncryptFile256(String strKey, String fileNameInput, String fileNameOutput)
        {
            Stream fsInput = null;
            Stream fsOutput = null;
            MemoryStream msReturn = null;
            try
            {
                fsInput = OpenFile(fileNameInput, FileMode.Open, FileAccess.Read);
                // FileMode.Create truncates an existing output file before encryption runs. If
                // EncryptStream256 then throws, the output file is left empty.
                fsOutput = OpenFile(fileNameOutput, FileMode.Create, FileAccess.Write);
                msReturn = EncryptStream256(strKey, fsInput);
                msReturn.WriteTo(fsOutput);
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
            finally
            {
                // Both closes run on success and failure. The null checks cover the case where
                // OpenFile threw before a stream was assigned.
                if (fsInput != null) fsInput.Close();
                if (fsOutput != null) fsOutput.Close();
            }
        }

        /// <summary>
        /// Same order as EncryptFile256. A wrong key fails only after the output file has been
        /// created, leaving it empty.
        /// </summary>
        public void DecryptFile256(String strKey, String fileNameInput, String fileNameOutput)
        {
            Stream fsInput = null;
            Stream fsOutput = null;
            MemoryStream msReturn = null;
            try
            {
                fsInput = OpenFile(fileNameInput, FileMode.Open, FileAccess.Read);
                fsOutput = OpenFile(fileNameOutput, FileMode.Create, FileAccess.Write);
                msReturn = DecryptStream256(strKey, fsInput);
                msReturn.WriteTo(fsOutput);
            }
            catch (Exception exc)
            {
                throw new Exception("System exception occured in Security" + exc.Message, exc);
            }
            finally
            {
                if (fsInput != null) fsInput.Close();
                if (fsOutput != null) fsOutput.Close();
            }
        }

        /// <summary>
        /// Returns the ciphertext as raw bytes, with no Base64, so it matches EncryptStream256
        /// output for the same data and key.
        /// </summary>
        public Byte[] EncryptByteArray256(String strKey, Byte[] inputArray)
        {
            Byte[] aesKeys = null;
            var mStream = (MemoryStream) null;
            Byte[] buffer = null;
            int bytesRead = 0;
            SymmetricAlgorithm objAe = null;
            var cStream = (CryptoStream) null;

            // Built before the try, so a null inputArray throws ArgumentNullException from this
            // constructor without passing through any catch here.
            var msIn = new MemoryStream(inputArray);
            try
            {
                buffer = new Byte[1000];
                aesKeys = GetByteKeys256(strKey);
                mStream = new MemoryStream();
                objAe = new RijndaelManaged();
                cStream = new CryptoStream(mStream, objAe.CreateEncryptor(aesKeys, VECTOR_IV_256),
                    CryptoStreamMode.Write);

                msIn.Position = 0;
                while ((bytesRead = msIn.Read(buffer, 0, 1000)) > 0)
                {
                    cStream.Write(buffer, 0, bytesRead);
                }
                cStream.FlushFinalBlock();
                mStream.Flush();
                return mStream.ToArray();
            }
            catch
            {
                // Rethrows without wrapping, so errors from the cipher reach the caller as is.
                // Errors from GetByteKeys256 arrive already wrapped with the prefix.
                throw;
            }
            finally
            {
                aesKeys = null;
                objAe = null;
                cStream = null;
                buffer = null;
            }
        }

        public Byte[] DecryptByteArray256(String strKey, Byte[] inputArray)
        {
            Byte[] aesKeys = null;
            Byte[] buffer = null;
            int bytesRead = 0;
            var cStream = (CryptoStream) null;
            var mStream = (MemoryStream) null;
            SymmetricAlgorithm objAe = null;
            var msIn = new MemoryStream(inputArray);
            try
            {
                // The buffer matches the input length, so the loop below normally reads everything
                // in one pass.
                buffer = new Byte[inputArray.Length];
                aesKeys = GetByteKeys256(strKey);
                mStream = new MemoryStream();
                objAe = new RijndaelManaged();
                cStream = new CryptoStream(mStream, objAe.CreateDecryptor(aesKeys, VECTOR_IV_256),
                    CryptoStreamMode.Write);

                msIn.Position = 0;
                while ((bytesRead = msIn.Read(buffer, 0, inputArray.Length)) > 0)
                {
                    cStream.Write(buffer, 0, bytesRead);
                }
                cStream.FlushFinalBlock();
                mStream.Flush();
                return mStream.ToArray();
            }
            catch (Exception exc)
            {
                // Errors propagate without the Security prefix that most other methods add.
                throw exc;
            }
            finally
            {
                objAe = null;
                cStream = null;
                aesKeys = null;
                buffer = null;
            }
        }

        /// <summary>
        /// Like the two-file overload but returns the ciphertext instead of writing it. The input
        /// is closed in finally, and errors from OpenFile and EncryptStream256 arrive already
        /// wrapped.
        /// </summary>
        public Byte[] EncryptFile256(String strKey, String fileNameInput)
        {
            Stream fsInput = null;
            var msReturn = (MemoryStream) null;
            try
            {
                fsInput = OpenFile(fileNameInput, FileMode.Open, FileAccess.Read);
                msReturn = EncryptStream256(strKey, fsInput);
                return msReturn.ToArray();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (fsInput != null) fsInput.Close();
                msReturn = null;
            }
        }
    }
}
