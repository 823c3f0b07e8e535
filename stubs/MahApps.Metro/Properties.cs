// Stand-in for MahApps.Metro (not served by any registry here): maps the controls namespace to the
// XML namespace that Melrivik's XAML uses, and points WPF at Themes/Generic.xaml for the styles.
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
