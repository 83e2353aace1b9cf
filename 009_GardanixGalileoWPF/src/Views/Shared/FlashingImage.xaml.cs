/*
 * Shows an image whose opacity pulses endlessly while it is visible, and exposes an ImageSource
 * dependency property defaulting to null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Gardanix.Galileo.WPF.Views.Shared
{
    /// <summary>
    /// Interaction logic for FlashingImage.xaml
    /// </summary>
    public partial class FlashingImage
    {
        public FlashingImage()
        {
            InitializeComponent();

            img.IsVisibleChanged += img_IsVisibleChanged;
        }

        private void img_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each time img becomes visible a new animation replaces the current one; becoming
            // hidden does not stop it.
            if (img.IsVisible)
            {
                // With AutoReverse each cycle fades from 1 to 0 in two seconds and back in two
                // more, four seconds in all.
                var a = new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromSeconds(2.0)));
                a.RepeatBehavior = RepeatBehavior.Forever;
                a.AutoReverse = true;

                img.BeginAnimation(OpacityProperty, a);
            }
        }

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ImageSource.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(FlashingImage), new PropertyMetadata(null));
    }
}
