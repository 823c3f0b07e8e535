using System.Text.RegularExpressions;

namespace Melrivik.Common
{
    public class ValidateUtils
    {
        public static bool isEmail(string text)
        {
            return Regex.IsMatch(text, @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$");
        }

        /// <summary>
        /// True for digits only, so that int.Parse can take the text.
        /// </summary>
        public static bool isNumber(string text)
        {
            return Regex.IsMatch(text, @"^[0-9]+$");
        }
    }
}
