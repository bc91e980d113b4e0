// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used where the OS is
// not Windows. Data is really encrypted (AES-GCM) with a per-user key kept in a file that only
// the current user can read; tampered data or other entropy fails to unprotect.
using System;
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        /// <summary>
        /// The scope argument is ignored here, so LocalMachine data is still bound to this user's
        /// key file, unlike Windows, where any user of the machine can unprotect LocalMachine data.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var output = new byte[NonceSize + TagSize + userData.Length];
            using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
            aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
            nonce.CopyTo(output, 0);
            return output;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is not protected data.");
            }

            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }

        private static byte[] LoadOrCreateKey()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ".dpapi-stand-in");
            var path = Path.Combine(folder, "user.key");
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }

            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
            {
                stream.Write(key);
            }
            return key;
        }
    }
}
