// Stand-in for MahApps.Metro's Flyout: a panel along one side of the window, shown while IsOpen,
// with a close button that sets IsOpen back to false.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public enum Position
    {
        Left,
        Right
    }

    public class Flyout : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(Flyout),
                new FrameworkPropertyMetadata(false, (d, e) => ((Flyout)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(Position), typeof(Flyout),
                new FrameworkPropertyMetadata(Position.Left, (d, e) => ((Flyout)d).HorizontalAlignment = (Position)e.NewValue == Position.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left));

        static Flyout()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(typeof(Flyout)));
        }

        public Flyout()
        {
            HorizontalAlignment = HorizontalAlignment.Left;
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public Position Position
        {
            get { return (Position)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Button close = GetTemplateChild("PART_CloseButton") as Button;
            if (close != null)
            {
                close.Click += (s, e) => IsOpen = false;
            }
        }
    }
}
