using System.Security.Cryptography;
using System.Text;

namespace BelsaRix.Utils
{
    /// <summary>
    /// MD5 digests as lowercase hex text of the UTF-8 bytes. Account passwords are stored as
    /// MD5(MD5(username) + MD5(password)).
    /// </summary>
    public static class Encrypt
    {
        /// <summary>
        /// 32 hex characters; null is hashed as the empty text.
        /// </summary>
        public static string MD5(string text)
        {
            using (HashAlgorithm md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The stored form of an account password: MD5(MD5(username) + MD5(password)).
        /// </summary>
        public static string PasswordHash(string username, string password)
        {
            return MD5(MD5(username) + MD5(password));
        }

        /// <summary>
        /// The 16-character form: the middle of the 32-character digest (characters 9 to 24).
        /// </summary>
        public static string MD5_16(string text)
        {
            return MD5(text).Substring(8, 16);
        }
    }
}
