using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Universal.Linux
{
    /// <summary>
    /// Opens the persisted key pair of a machine certificate for the service accounts (the Linux side of
    /// Universal.Windows.CertificateSecurity, loaded by name through Assembly.Load("Linux")).
    /// </summary>
    public static class CertificateSecurity
    {
        /// <summary>
        /// chmod returns 0 on success and -1 on failure. SetLastError lets
        /// Marshal.GetLastWin32Error return errno.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        private const uint FileReadableByAll = 0x1A4; // 0644
        private const uint DirectoryReadableByAll = 0x1ED; // 0755

        /// <summary>
        /// Makes the key pair file of the key's container in Mono's key store readable by every account,
        /// so that services running under other accounts (<paramref name="accounts"/>, null: the default ones) can use it.
        /// Unix permissions cannot name single accounts without ACLs, so all accounts are given read access.
        /// </summary>
        public static void AddCertificateKeySecurityPublic(RSACryptoServiceProvider key, IEnumerable<string> accounts)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            CspKeyContainerInfo info = key.CspKeyContainerInfo;
            if (string.IsNullOrEmpty(info.KeyContainerName))
            {
                return; // an ephemeral key: nothing persisted
            }
            // Mono names the key pair file "[provider type][GUID of the MD5 of the container name][key number].xml"
            string container;
            using (var md5 = MD5.Create())
            {
                // The GUID is built from the 16 MD5 bytes in Guid's own byte order, so its text is
                // not the plain hex of the hash. It must match the file name exactly or no file is
                // found.
                container = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(info.KeyContainerName))).ToString();
            }
            string prefix = "[" + info.ProviderType + "][" + container + "]";
            // the machine key store (CspKeyContainerInfo.MachineKeyStore is always false on Mono)
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "keypairs");
            // No store folder means nothing is changed and nothing fails.
            if (Directory.Exists(store))
            {
                foreach (var file in Directory.GetFiles(store))
                {
                    if (Path.GetFileName(file).StartsWith(prefix, StringComparison.Ordinal))
                    {
                        // The folder needs search permission for others too, or a readable file in
                        // it still cannot be opened. Repeating this per matching file changes
                        // nothing further.
                        Chmod(store, DirectoryReadableByAll);
                        Chmod(file, FileReadableByAll);
                    }
                }
            }
        }

        private static void Chmod(string path, uint mode)
        {
            // A failure throws and leaves the remaining matching files unchanged.
            if (chmod(path, mode) != 0)
            {
                throw new UnauthorizedAccessException("chmod " + path + " failed (errno " + Marshal.GetLastWin32Error() + ")");
            }
        }
    }
}
