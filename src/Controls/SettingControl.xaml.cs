using System.Windows;
using System.Windows.Controls;

namespace Melrivik.Controls
{
    /// <summary>
    /// Interaction logic for SettingControl.xaml
    /// </summary>
    public partial class SettingControl : UserControl
    {   
    }
}
