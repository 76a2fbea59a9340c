using UnityEngine;
using static Oblevan.ConfigurationFiles;

namespace Oblevan
{
    public delegate void LicenseCheckCallback(bool success, string message, ProductName[] products, bool update = false,
        string updateUrl = "", bool changePassword = false);

    public static class LicenseCheck
    {
        /// <summary>
        /// The name under which the server keeps a user's data: the MD5 of the UTF-8 username as 32
        /// lowercase hex characters, formed as the customer ID is.
        /// </summary>
        public static string CreateHashedUsername(string username)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(username));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
