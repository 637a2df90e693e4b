// Stands in for the maker's LANDETROCrypto: symmetric decryption of a stored secret with a key phrase.
using System;
using System.Security.Cryptography;
using System.Text;

namespace LANDETROCryptoStub
{
    public static class LANDETROCrypto
    {
        /// <summary>Decrypts base-64 Triple DES data under the MD5 digest of the key phrase; empty data is an empty secret.</summary>
        public static string SimpleDecrypt(string key, string data)
        {
            if (string.IsNullOrEmpty(data))
                return string.Empty;
            using (var md5 = MD5.Create())
            using (var des = TripleDES.Create())
            {
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                var bytes = Convert.FromBase64String(data);
                using (var decryptor = des.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
    }
}
