namespace Melrivik.Common
{
    /// <summary>
    /// State shared across the program's windows.
    /// </summary>
    public static class AppSingleton
    {
        /// <summary>
        /// Set after a successful upload; MainWindow refreshes the app list on its next activation
        /// and clears it.
        /// </summary>
        public static bool hasNewUpload;

        /// <summary>
        /// The service's is_in_house setting, "1" or "2", set by ServerConfigUtils; it decides the
        /// publish range choices of IPAInfoWindow.
        /// </summary>
        public static string is_in_house;
    }
}
