using System;

namespace Melrivik.Common
{
    public class OSUtils
    {
        /// <summary>
        /// True on Windows 8 (NT 6.2) or later.
        /// </summary>
        public static bool IsWin8()
        {
            return Environment.OSVersion.Version >= new Version(6, 2);
        }
    }
}
