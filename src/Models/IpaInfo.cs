namespace Melrivik.Models
{
    /// <summary>
    /// What ReadIpa reads from an .ipa, and the upload settings that the service keeps for the app.
    /// </summary>
    public class IpaInfo
    {
        /// <summary>
        /// CFBundleIdentifier.
        /// </summary>
        public string Identifier { get; set; }
        /// <summary>
        /// The app's name: CFBundleDisplayName, else CFBundleName.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The version as shown: CFBundleShortVersionString（CFBundleVersion）.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// The icon's name from Info.plist; empty when it names none.
        /// </summary>
        public string Icon { get; set; }
        public string IconOriginPath { get; set; }
        /// <summary>
        /// The icon as a standard PNG, turned from Apple's CgBI form where needed.
        /// </summary>
        public string IconFixedPath { get; set; }
        public string Shortcut { get; set; }
        public string Publish_to_public { get; set; }
        public string Publish_range { get; set; }
        public string InstallPassword { get; set; }
    }
}
