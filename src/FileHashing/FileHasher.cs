/*
 * Computes an MD5, SHA-256 or SHA-1 digest of a file's whole contents and returns it as an
 * uppercase hex string. Each method reads the entire file into memory, hashes it with a newly
 * created algorithm instance, converts the digest with Crypto.BytesToHexString and uppercases it.
 * Any exception, such as a missing or locked file, is swallowed and null is returned; the three
 * methods share no state.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using SelbeRia;

namespace FileHashing
{
    class FileHasher
    {
        public static string ComputeMd5(string fileName)
        {
            // Stays null if reading or hashing throws, so callers must test the result for null
            // rather than expect an exception.
            string result = null;
            try
            {
                using (MD5 md5Hash = MD5.Create())
                {
                    byte[] bytes = File.ReadAllBytes(fileName);
                    result = Crypto.BytesToHexString(md5Hash.ComputeHash(bytes)).ToUpper();
                }
            }
            catch
            {
            }

            return result;
        }

        public static string ComputeSha256(string fileName)
        {
            string result = null;
            try
            {
                using (SHA256 sha256Hash = SHA256.Create())
                {
                    byte[] bytes = File.ReadAllBytes(fileName);
                    result = Crypto.BytesToHexString(sha256Hash.ComputeHash(bytes)).ToUpper();
                }
            }
            catch
            {
            }

            return result;
        }

        public static string ComputeSha1(string fileName)
        {
            string result = null;
            try
            {
                using (SHA1 sha1Hash = SHA1.Create())
                {
                    byte[] bytes = File.ReadAllBytes(fileName);
                    result = Crypto.BytesToHexString(sha1Hash.ComputeHash(bytes)).ToUpper();
                }
            }
            catch
            {
            }

            return result;
        }
    }
}
