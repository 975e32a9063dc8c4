using System;
using System.Text;
using System.Security.Cryptography;

namespace EvtaRo.Helpers
{
    public class HashingHelper : IHashingHelper
    {
        /// <summary>
        /// Output is 32 uppercase hex characters. Non-ASCII characters become '?' before hashing,
        /// so different strings can share a hash.
        /// </summary>
        public string Md5Hash(string input)
        {
            // Return empty string if input is null or empty
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            // Create MD5 instance
            using (MD5 md5 = MD5.Create())
            {
                // Convert the input string to a byte array
                byte[] inputBytes = Encoding.ASCII.GetBytes(input);

                // Compute the hash
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to a hexadecimal string
                string hash = BitConverter.ToString(hashBytes);
                return hash.Replace("-", "");  // No dashes
            }
        }
    }
}
