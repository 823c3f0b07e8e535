/*
 * A waiting indicator whose constructor looks up the "waiting" storyboard in its own resources,
 * while Stop hides the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Melrivik.Controls
{
    /// <summary>
    /// WaitingProgress.xaml 的交互逻辑
    /// </summary>
    public partial class WaitingProgress : UserControl
    {
        Storyboard story;

        public WaitingProgress()
        {
            InitializeComponent();
            story = this.Resources["waiting"] as Storyboard;

        }



        private void Image_Loaded_1(object sender, RoutedEventArgs e)
        {
           
        }

        public void Stop()
        {
            // BeginInvoke lets Stop be called from any thread, and Hidden still reserves the
            // control's layout space.
            this.Dispatcher.BeginInvoke(new Action(() => { this.Visibility = Visibility.Hidden; }));
        }
    }
}
