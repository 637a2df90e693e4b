using System.Security.Cryptography;

namespace MEC.QAS
{
    /// <summary>Encrypts and decrypts the stored directory credentials with the data protection API, in the store given.</summary>
    public class DataProtector
    {
        public enum Store
        {
            USE_USER_STORE
        }

        public DataProtector(Store store)
        {
        }

        public byte[] Encrypt(byte[] data, byte[] entropy)
        {
            return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
        }

        public byte[] Decrypt(byte[] data, byte[] entropy)
        {
            return ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
        }
    }
}
