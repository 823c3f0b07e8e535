namespace Iteedee.ApkReader
{
    /// <summary>
    /// What ReadApk reads from an .apk, and the upload settings that the service keeps for the app.
    /// </summary>
    public class ApkInfo
    {
        public string label { get; set; }
        public string versionName { get; set; }
        public string versionCode { get; set; }
        public string packageName { get; set; }
        /// <summary>
        /// The full path of the icon saved in the Pythons folder; empty when the package has none.
        /// </summary>
        public string IconOriginPath { get; set; }
        public string Shortcut { get; set; }
        public string Publish_to_public { get; set; }
        public string InstallPassword { get; set; }
        public string Description { get; set; }
    }
}
