/*
 * Encrypts strings into Base64 cipher text and back with one AES object in CBC mode, using a key
 * and IV that SetKeys must supply first. Encrypt writes UTF-8 text through a CryptoStream, and
 * Decrypt reverses it. Failures come back as values: null from Decrypt, a one-character code from
 * Encrypt. clearData drops the keys and disposes the AES object.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;


namespace mivovel
{
    internal class AESCrypt
    {
        private byte[] key;
        private byte[] iv;
        private Aes aes;

        /// <summary>
        /// KeySize lasts only until a key is assigned, because setting aes.Key makes the key size
        /// follow that key's length.
        /// </summary>
        public AESCrypt()
        {
            aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.KeySize = 256;
        }


        /// <summary>
        /// Key strings are taken as UTF-8 bytes, so the key must yield 16, 24 or 32 bytes and the
        /// IV 16; for example, 32 ASCII characters give a 256-bit key.
        /// </summary>
        public void SetKeys(string key, string iv)
        {
            this.key = ParseStrToByte(key);
            this.iv = ParseStrToByte(iv);
        }

        public void SetKeys(byte[] key, byte[] iv)
        {
            this.key = key;
            this.iv = iv;
        }


        public string Decrypt(string cipherText)
        {
            if (cipherText == null || cipherText.Length <= 0)
            {
                return null;
            }
            byte[] cipherTextBytes;
            if (key == null || key.Length == 0)
            {
                return null;
            }
            if (iv == null || iv.Length == 0)
            {
                return null;
            }


            string plainText = null;
            // These assignments sit outside the try, so a key or IV length that AES rejects throws
            // here instead of returning null.
            aes.Key = key;
            aes.IV = iv;


            try
            {
                cipherTextBytes = Convert.FromBase64String(cipherText);

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream(cipherTextBytes))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                        {
                            plainText = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
            return plainText;
        }

        public string Encrypt(string plainText)
        {
            if (plainText == null || plainText.Length <= 0)
            {
                // Base64 output always has a length that is a multiple of four, so these
                // one-character codes never look like cipher text; "1" also stands for an
                // encryption error.
                return "1";
            }
            if (key == null || key.Length == 0)
            {
                return "2" ;
            }
            if (iv == null || iv.Length == 0)
            {
                return "3";
            }

            aes.Key = key;
            aes.IV = iv;

            try
            {
                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                byte[] result;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                        { 
                            sw.Write(plainText);
                        }
                        // The bytes are read only after the writer is disposed, because disposing
                        // it flushes the CryptoStream's final padded block into ms. Example: "abc"
                        // is 3 bytes, padded to one 16-byte block, which gives 24 Base64
                        // characters.
                        result = ms.ToArray();
                    }                    
                }
                
                return ParseByteToStr(result);
            }
            catch (Exception)
            {
                return "1";
            }
        }


        public void clearData()
        {
            this.iv = null;
            this.key = null;
            aes.Dispose();
        }


        private byte[] ParseStrToByte(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        // The cipher text is Base64 text, so any byte survives the way through a string.
        private string ParseByteToStr(byte[] byteArray)
        {
            return Convert.ToBase64String(byteArray);
        }
    }

    
}
