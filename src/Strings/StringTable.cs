using System.Globalization;

namespace Strings
{
    /// <summary>
    /// Stand-in for the code's hidden string table. The strings stay hidden: nothing here decodes
    /// them. Get gives back the id's own decimal digits, so each call gets a distinct, non-null
    /// string and the code runs; a setting read through it is named by those digits, such as
    /// "296".
    /// </summary>
    public static class StringTable
    {
        /// <summary>
        /// There is no table to load.
        /// </summary>
        public static void Initialize()
        {
        }

        public static string Get(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
