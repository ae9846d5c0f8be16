// Stand-in for the product's string cipher: it does not decode. DecryptString returns the
// lowercase hexadecimal of data (two digits a byte, no separators) and ignores key, so each
// hidden value stays a distinct word that can be typed as an argument.
using System.Linq;

namespace Misaria.Norterel.Standalone.Common.Security
{
    public static class VulnerableCipher
    {
        public static string DecryptString(int key, byte[] data)
        {
            return string.Concat(data.Select(b => b.ToString("x2")));
        }
    }
}
