using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Translumo.Infrastructure.Fennovex
{
    /// <summary>
    /// Keeps the install id and the device token in the app's per-user data folder. The token is
    /// protected with DPAPI for the current user, so another user or machine cannot read it.
    /// </summary>
    public static class DpapiSecretStore
    {
        private const string InstallIdFileName = "install.id";
        private const string DeviceTokenFileName = "device.token";
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GamersTranslate.DeviceToken");

        /// <summary>
        /// Returns the id stored for this user, creating and storing a new one on first use.
        /// </summary>
        public static string GetOrCreateInstallId()
        {
            var path = GetPath(InstallIdFileName);
            if (File.Exists(path))
            {
                var stored = File.ReadAllText(path).Trim();
                if (!string.IsNullOrEmpty(stored))
                {
                    return stored;
                }
            }

            var installId = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, installId);
            return installId;
        }

        public static void SaveDeviceToken(string token)
        {
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(GetPath(DeviceTokenFileName), protectedBytes);
        }

        /// <summary>
        /// Returns null when no token is stored or the stored one cannot be unprotected.
        /// </summary>
        public static string? LoadDeviceToken()
        {
            try
            {
                var path = GetPath(DeviceTokenFileName);
                if (!File.Exists(path))
                {
                    return null;
                }

                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                var token = Encoding.UTF8.GetString(bytes);
                return string.IsNullOrWhiteSpace(token) ? null : token;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void ClearDeviceToken()
        {
            var path = GetPath(DeviceTokenFileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static string GetPath(string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "GamersTranslate");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}
