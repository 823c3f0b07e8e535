/*
 * Holds an app's metadata as strings for WPF binding. Every setter stores the value and then
 * raises PropertyChanged with the property's own name, so bound views refresh. The event fires on
 * each assignment, even when the value is unchanged. No property validates or converts its input,
 * and null is stored as given.
 */
using System.ComponentModel;

namespace Melrivik.Models
{
    public class AppModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This stays null until something subscribes, which is why every setter checks it before
        /// raising.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        string appKey;
        public string AppKey
        {
            get { return appKey; }
            set
            {
                appKey = value;
                // The name passed must match the property name exactly, or bindings listening for
                // it will not update.
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppKey")); };

            }
        }
        string appName;

        public string AppName
        {
            get { return appName; }
            set
            {
                appName = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppName")); };
            }
        }
        /// <summary>
        /// This is the backing field for AppBuildVersion, and the event raised uses the public
        /// property name, not this field's spelling.
        /// </summary>
        string appBuaildVersion;

        public string AppBuildVersion
        {
            get { return appBuaildVersion; }
            set
            {
                appBuaildVersion = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppBuildVersion")); };
            }
        }
        string appVersionNo;

        /// <summary>
        /// AppVersionNo is stored and notified independently of AppVersion, so setting one raises
        /// no change for the other.
        /// </summary>
        public string AppVersionNo
        {
            get { return appVersionNo; }
            set
            {
                appVersionNo = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppVersionNo")); };
            }
        }
        string appIcon;

        public string AppIcon
        {
            get { return appIcon; }
            set
            {
                appIcon = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppIcon")); };
            }
        }
        string appType;

        /// <summary>
        /// AppType and AppTypeFlag are separate strings, and nothing here keeps them consistent.
        /// </summary>
        public string AppType
        {
            get { return appType; }
            set
            {
                appType = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppType")); };
            }
        }
        string appIdentifier;

        public string AppIdentifier
        {
            get { return appIdentifier; }
            set
            {
                appIdentifier = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppIdentifier")); };
            }
        }
        string appCreated;

        /// <summary>
        /// AppCreated and AppFileSize are kept as text, so any formatting of dates or sizes is up
        /// to whoever sets them.
        /// </summary>
        public string AppCreated
        {
            get { return appCreated; }
            set
            {
                appCreated = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppCreated")); };
            }
        }
        string appFileSize;

        public string AppFileSize
        {
            get { return appFileSize; }
            set
            {
                appFileSize = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppFileSize")); };
            }
        }
        string appVersion;

        public string AppVersion
        {
            get { return appVersion; }
            set
            {
                appVersion = value;
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppVersion")); };
            }
        }
        string appTypeFlag;

        public string AppTypeFlag
        {
            get { return appTypeFlag; }
            set
            {
                appTypeFlag = value;
                // Like the other setters, it assigns first and then notifies, so handlers reading
                // AppTypeFlag see the new value.
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AppTypeFlag")); };
            }
        }

    }
}
