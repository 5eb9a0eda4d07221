/*
 * Reads and writes whole text files, either as plain text or encrypted through AESCrypt. The
 * secure methods create a fresh AESCrypt on each call and set the key and IV before any encrypt or
 * decrypt. They then call clearData once the result is ready.
 */
using System;
using System.IO;

namespace mivovel
{
    class FileWriter
    {
        public void WriteFile(String fileString, String filePath)
        {
            // WriteAllText creates the file or replaces any existing content.
            System.IO.File.WriteAllText(filePath, fileString);
        }

        public String ReadFile(String filePath)
        {
            return System.IO.File.ReadAllText(filePath);
        }

        public void WriteSecFile(String fileString, String filePath, String key, String iv) {
            AESCrypt aes = new AESCrypt();
            aes.SetKeys(key, iv);
            WriteFile(aes.Encrypt(fileString), filePath);
            aes.clearData();
        }

        public String ReadSecFile(String filePath, String key, String iv) {
            AESCrypt aes = new AESCrypt();
            aes.SetKeys(key, iv);
            // The file is read as text first, then decrypted, so the file must hold whatever text
            // form Encrypt produced for the same key and IV.
            String plainText = aes.Decrypt(ReadFile(filePath));
            aes.clearData();
            return plainText;
        }
    }
}
