using System.Text;

namespace SelbeRia
{
    public static class Crypto
    {
        /// <summary>
        /// The bytes as hex digits, two a byte.
        /// </summary>
        public static string BytesToHexString(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }
    }
}
