/*
 * Device identity helpers: this device's unique name, used as the DES key of the session file,
 * and a stable hash that the machine id is made from.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace loginManagerUtils
{
    public static class MiscUtils
    {
        /// <summary>
        /// Eight ASCII characters that name this device, the same on every call on one machine.
        /// </summary>
        public static string GetUniqueName()
        {
            return GetStringHash(Environment.MachineName).Substring(0, 8);
        }

        /// <summary>
        /// The SHA-256 of the text's UTF-8 bytes as lower-case hex.
        /// </summary>
        public static string GetStringHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
