/*
 * Removes a leading UTF-8 byte order mark from a byte array.
 */
using System.Linq;

namespace weldeLix.Tools
{
    public static class ExtensionTools
    {
        public static byte[] CleanByteOrderMark(this byte[] bytes)
        {
            byte[] utf8ByteOrderMark = { 0xEF, 0xBB, 0xBF };
            // Arrays shorter than three bytes never match and are returned unchanged.
            if (bytes.Take(3).SequenceEqual(utf8ByteOrderMark))
                return bytes.Skip(utf8ByteOrderMark.Length).ToArray();

            return bytes;
        }
    }
}
