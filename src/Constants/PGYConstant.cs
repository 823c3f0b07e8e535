namespace Melrivik.Constants
{
    /// <summary>
    /// The distribution service's addresses, the client's key for it, and the names of the icon
    /// files kept in the Pythons folder.
    /// </summary>
    public static class PGYConstant
    {
        /// <summary>
        /// The service's base address, ending in "/", from the ServiceAddress setting in App.config;
        /// every address below is built on it, and RES + a short link is an app's download page.
        /// </summary>
        public static readonly string RES = Properties.Settings.Default.ServiceAddress;

        public const string API_KEY = "melrivik-desktop";

        public static readonly string LOGIN = RES + "api/user/login";
        public static readonly string REGISTER = RES + "api/user/register";
        public static readonly string FORGETPASSWORD = RES + "api/user/forgetPassword";
        public static readonly string LISTMYPUBLISHED = RES + "api/app/listMyPublished";
        public static readonly string APPKEYBYSHORTCUT = RES + "api/app/getAppKeyByShortcut";
        public static readonly string UPLOADPREPARE = RES + "api/app/uploadPrepare";
        public static readonly string APPUPLOAD = RES + "api/app/upload";
        /// <summary>
        /// An app's icon address; {0} is the appIcon value of the app list.
        /// </summary>
        public static readonly string APPICON = RES + "api/app/icon/{0}";
        public static readonly string CONFIG = RES + "api/client/config";
        public static readonly string USAGE = RES + "api/client/usage";
        public static readonly string UPDATE = RES + "api/client/update";

        public static readonly string HELP = RES + "help";
        public static readonly string TERMOFSERVICE = RES + "termOfService";

        /// <summary>
        /// The folder beside the exe where the icons read from packages are saved; the files are
        /// told apart by these name prefixes, and MainWindow deletes them on the next start.
        /// </summary>
        public const string PYTHONS = "Pythons";
        public const string IOSFIXEDPICPRE = "ios_fixed_";
        public const string IOSORIGINPICPRE = "ios_origin_";
        public const string ANDROIDICONPICPRE = "android_icon_";
    }
}
