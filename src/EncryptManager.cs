/*
 * Turns strings into Base64 DES ciphertext and back, with a default key unless one is passed, and
 * hashes strings to MD5 hex. Text written by Encrypt reads back through Decrypt only with the same
 * key, and a failure in either direction yields an empty string.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Garsafen.PTZAssistant.Managers
{
    public class EncryptManager
    {
        private const string DefaultKey = "CHANGEME";
        public static string Encrypt(string text)
        {
            return Encrypt(text, DefaultKey);
        }

        public static string Encrypt(string text, string stringKey)
        {
            try
            {
                // Only the first eight characters of the key are used. A shorter key makes
                // Substring throw, and DES needs exactly eight key bytes, so non-ASCII characters
                // that widen the UTF-8 encoding also fail; the catch then returns an empty string.
                byte[] rgbKey = Encoding.UTF8.GetBytes(stringKey.Substring(0, 8));
                byte[] rgbIV = Encoding.UTF8.GetBytes(stringKey.Substring(0, 8));

                DESCryptoServiceProvider dcsp = new DESCryptoServiceProvider();
                // ECB mode ignores the IV, so reusing the key bytes for it does not change the
                // output.
                dcsp.Mode = CipherMode.ECB;

                var inputBytes = System.Text.Encoding.UTF8.GetBytes(text);
                var ms = new MemoryStream();

                var cs = new CryptoStream(ms, dcsp.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cs.Write(inputBytes, 0, inputBytes.Length);
                cs.FlushFinalBlock();

                return Convert.ToBase64String(ms.ToArray());
            }
            catch
            { return string.Empty; }
        }

        public static string Decrypt(string text)
        {
            return Decrypt(text, DefaultKey);
        }
  
        public static string Decrypt(string text, string stringKey)
        {
            try
            {
                byte[] rgbKey = Encoding.UTF8.GetBytes(stringKey.Substring(0, 8));
                byte[] rgbIV = Encoding.UTF8.GetBytes(stringKey.Substring(0, 8));
                DESCryptoServiceProvider dcsp = new DESCryptoServiceProvider();
                dcsp.Mode = CipherMode.ECB;
                // Invalid Base64 or a wrong key throws here or at FlushFinalBlock; the catch logs
                // the error and returns an empty string.
                var inputBytes = Convert.FromBase64String(text);
                var ms = new MemoryStream();
                var cs = new CryptoStream(ms, dcsp.CreateDecryptor(rgbKey, rgbIV),CryptoStreamMode.Write);

                cs.Write(inputBytes, 0, inputBytes.Length);
                cs.FlushFinalBlock();
                var data = ms.ToArray();

                return Encoding.UTF8.GetString(data, 0, data.Length);
            }
            catch (Exception ex)
            { LogManager.Write(ex); return string.Empty; }
        }

        public string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
    
            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // X2 gives two uppercase hex digits per byte, so the 16-byte hash becomes 32
                // characters.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

    }
}
