/*
 * Encrypts strings with AES into Base64 text and back, using either a fixed shared key
 * (DefaultKey) or a session key (Key) that RefreshKey refills from a shared random generator.
 * EncryptDefault and DecryptDefault also use the fixed DefaultIv, so equal inputs always give
 * equal output. Encrypt instead draws a new 16-byte IV per call and puts it before the ciphertext,
 * and Decrypt reads it back from there. The bool on Encrypt and Decrypt picks DefaultKey or Key,
 * and both ends must pick the same one. ComputeMD5Hash returns a file's MD5 as lowercase hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace PaintMagic
{
    internal class AesEncryption
    {
        // placeholder: set the 32-byte shared key
        static internal readonly byte[] DefaultKey = new byte[32];
        // placeholder: set the 16-byte shared IV
        static internal readonly byte[] DefaultIv = new byte[16];

        /// <summary>
        /// One generator serves both the session keys and the per-message IVs.
        /// </summary>
        private static RandomNumberGenerator rdm = RandomNumberGenerator.Create();
        /// <summary>
        /// RefreshKey fills this array in place, so any holder of this array sees the new bytes.
        /// Its 32 bytes select AES-256, and a peer decrypting with use_default_psw false must hold
        /// the same bytes.
        /// </summary>
        internal static byte[] Key = new byte[32];

        internal static void RefreshKey()
        {
            // Overwrites all 32 bytes, so text encrypted under the previous Key no longer decrypts
            // through Decrypt with the default-key flag off.
            rdm.GetBytes(Key);
        }

        internal static string EncryptDefault(string plainText)
        {
            
            // Null or empty input yields an empty string, while DecryptDefault throws
            // ArgumentNullException on an empty string, so that result cannot be passed back to
            // it.
            if (plainText == null || plainText.Length <= 0)
            {
                return "";
            }
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.IV = DefaultIv;
                aesAlg.Key = DefaultKey;
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            // StreamWriter encodes as UTF-8, and the StreamReader on the decrypt
                            // side reads it back as UTF-8.
                            swEncrypt.Write(plainText);
                        }
                    }//等这里结束，需要保存的数据才会存入msEncrypt  
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }
        internal static string DecryptDefault(string cipherText)
        {
            if (cipherText == null || cipherText.Length <= 0)
            {
                throw new ArgumentNullException("cipherText");
            }

            // FromBase64String throws FormatException on malformed text. A wrong key usually
            // surfaces as a CryptographicException from the padding check during ReadToEnd.
            byte[] rawData = Convert.FromBase64String(cipherText);
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.IV = DefaultIv;
                aesAlg.Key = DefaultKey;
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msDecrypt = new MemoryStream(rawData))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The output is Base64 of the 16-byte IV followed by the ciphertext. For example, "abc" is
        /// 3 bytes and pads to one 16-byte block, so the 32 bytes become 44 Base64 characters.
        /// </summary>
        internal static string Encrypt(string plainText,bool use_default_psw)
        {

            if (plainText == null || plainText.Length <= 0)
            {
                return "";
            }
            List<byte> combine_key = new List<byte>();
            byte[] IV = new byte[16];
            // With a fresh IV, the same text encrypted twice gives different output.
            rdm.GetBytes(IV);
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.IV = IV;
                if (use_default_psw)
                {
                    aesAlg.Key = DefaultKey;
                }
                else
                {
                    aesAlg.Key = Key;
                }
               
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }//等这里结束，需要保存的数据才会存入msEncrypt  
                    // The IV comes first, because Decrypt takes the first 16 decoded bytes as the
                    // IV and the rest as ciphertext.
                    combine_key.AddRange(IV);
                    combine_key.AddRange(msEncrypt.ToArray());
                }
            }
            return Convert.ToBase64String(combine_key.ToArray());
        }
        /// <summary>
        /// The default of false selects the session Key, so decryption works only once the peer
        /// holds the same Key, which QueryLicence arranges by sending it.
        /// </summary>
        internal static string Decrypt(string cipherText,bool use_default_psw=false)
        {
            if (cipherText == null || cipherText.Length <= 0)
            {
                throw new ArgumentNullException("cipherText");
            }
            // This check also runs when use_default_psw is true. Since Key is allocated with 32
            // bytes, it fails only if Key has been reassigned.
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            List<byte> rawData = new List<byte>(Convert.FromBase64String(cipherText));
            using (Aes aesAlg = Aes.Create())
            {
                // Fewer than 16 decoded bytes make GetRange throw ArgumentException.
                aesAlg.IV = rawData.GetRange(0, 16).ToArray();
                if (use_default_psw)
                {
                    aesAlg.Key = DefaultKey;
                }
                else
                {
                    aesAlg.Key = Key;
                }
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msDecrypt = new MemoryStream(rawData.GetRange(16, rawData.Count - 16).ToArray()))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Returns the file's MD5 as 32 lowercase hex digits. On any failure, including a missing
        /// file, it writes the message to the console and returns null.
        /// </summary>
        public static string ComputeMD5Hash(string filePath)
        {
            try
            {
                // 检查文件是否存在  
                if (!File.Exists(filePath))
                {
                    // The handler below catches this, so callers get null rather than an
                    // exception.
                    throw new FileNotFoundException("Could not find file " + filePath);
                }

                // 创建一个MD5实例  
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        // 计算文件的MD5哈希值  
                        byte[] hashBytes = md5.ComputeHash(stream);

                        // 将字节数组转换为16进制字符串  
                        var sb = new System.Text.StringBuilder();
                        for (int i = 0; i < hashBytes.Length; i++)
                        {
                            // The "x2" format gives two lowercase hex digits per byte (for
                            // example, 10 becomes "0a"), so 16 hash bytes give 32 characters.
                            sb.Append(hashBytes[i].ToString("x2"));
                        }
                        return sb.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error computing hash: " + ex.Message);
                return null;
            }
        }


    }
}
