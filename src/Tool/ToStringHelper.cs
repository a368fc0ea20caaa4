using System.Linq;

namespace Tool
{
    public static class ToStringHelper
    {
        public enum DispType
        {
            Hex
        }

        /// <summary>
        /// Each byte as two upper-case hex digits joined by the separator, e.g. "FF 02 5A".
        /// </summary>
        public static string ToString(byte[] data, DispType type, string separator)
        {
            return string.Join(separator, data.Select(b => ToString(b, type)));
        }

        public static string ToString(byte value, DispType type)
        {
            return value.ToString("X2");
        }
    }
}
