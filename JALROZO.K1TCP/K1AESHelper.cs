/*
 * Encrypts and decrypts byte arrays with AES in CBC mode with PKCS7 padding. The key is given as a
 * string and the IV comes from the static _iv string, and both are turned into bytes as UTF-8. The
 * one-argument overloads pass the built-in key to the two-argument ones, so data decrypts only
 * with the same key string and _iv value that encrypted it.
 */
using System.Security.Cryptography;
using System.Text;

namespace JALROZO.K1TCP {
    /// <summary>
    /// 对数据进行AES加解密
    /// </summary>
    class K1AESHelper
    {
        private const string encryptionKey = "PLACEHOLDER_KEY1";
        /// <summary>
        /// _iv is public and static, so changing it affects every later call in both directions;
        /// its UTF-8 bytes must number 16 to match the 128-bit block.
        /// </summary>
        public static string _iv = "0103050204060709";

        /// <summary>
        ///  对字节数组进行加密
        /// </summary>
        /// <param name="rawInput"></param>
        /// <returns></returns>
        public static byte[] AesEncrypt(byte[] rawInput) {
            return AesEncrypt(rawInput, encryptionKey);
        }
        /// <summary>
        /// 对字节数组进行解密
        /// </summary>
        /// <param name="encryptedInput"></param>
        /// <returns></returns>
        public static byte[] AesDecrypt(byte[] encryptedInput) {
            return AesDecrypt(encryptedInput, encryptionKey);
        }

        /// <summary>  
        /// AES加密  
        /// </summary>  
        /// <param name="rawInput">待加密数据</param>
        /// <param name="strKey">密钥</param>
        /// <returns></returns>  
        public static byte[] AesEncrypt(byte[] rawInput, string strKey) {
            // A null input gives null, not an exception; an empty array is still encrypted and
            // yields one 16-byte block of padding.
            if (rawInput == null)
                return null;
            byte[] Key = Encoding.UTF8.GetBytes(strKey);
            byte[] iv = Encoding.UTF8.GetBytes(_iv);
            using (RijndaelManaged rm = new RijndaelManaged {
                Key = Key,
                IV = iv,
                KeySize = 256,
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            }) {
                // The transform is built from the byte arrays passed here, so these are the key
                // and IV in use; the key string's UTF-8 bytes must number 16, 24 or 32.
                using (var transform = rm.CreateEncryptor(Key, iv)) {
                    return transform.TransformFinalBlock(rawInput, 0, rawInput.Length);
                }
            }
        }
        /// <summary>  
        /// AES解密  
        /// </summary>  
        /// <param name="encryptedInput">密文字节数组</param>  
        /// <param name="strKey">密钥</param>
        /// <returns>返回解密后的数据</returns>  
        public static byte[] AesDecrypt(byte[] encryptedInput, string strKey) {
            if (encryptedInput == null)
                return null;

            byte[] Key = Encoding.UTF8.GetBytes(strKey);
            byte[] iv = Encoding.UTF8.GetBytes(_iv);
            using (RijndaelManaged rm = new RijndaelManaged {
                Key = Key,
                IV = iv,
                KeySize = 256,
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            }) {
                using (var transform = rm.CreateDecryptor(Key, iv)) {
                    // TransformFinalBlock removes the PKCS7 padding and throws a
                    // CryptographicException when the length is not a multiple of 16 bytes or the
                    // padding fails to check out, as it will with a wrong key or IV.
                    return transform.TransformFinalBlock(encryptedInput, 0, encryptedInput.Length);
                }
            }
        }
    }
}
