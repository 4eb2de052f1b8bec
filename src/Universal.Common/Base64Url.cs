using System;

namespace Universal.Common
{
    /// <summary>
    /// URL-safe Base64 (RFC 4648 section 5, without padding)
    /// </summary>
    public static class Base64Url
    {
        public static string ToBase64UrlString(byte[] data)
        {
            // Null data throws from Convert. One byte becomes two characters once the "==" padding
            // is trimmed.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
