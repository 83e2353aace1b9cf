/*
 * Spins an image continuously while it is visible and stops it when it is hidden, by animating the
 * angle of a RotateTransform that the constructor attaches once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Gardanix.Galileo.WPF.Views.Shared
{
    public partial class RotatingImage : UserControl
    {
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(RotatingImage));


        RotateTransform _imageRotation;


        public RotatingImage()
        {
            this.InitializeComponent();

            this.img.IsVisibleChanged += ConnectingImage_IsVisibleChanged;

            _imageRotation = new RotateTransform();
            this.img.RenderTransform = _imageRotation;
            // The relative origin (0.5, 0.5) makes the image turn about its centre rather than its
            // top-left corner.
            this.img.RenderTransformOrigin = new Point(0.5, 0.5);
        }


        void ConnectingImage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            if (this.img.IsVisible)
            {
                // The angle rises from -360 to 0 over three seconds and repeats, giving one full
                // turn every three seconds.
                DoubleAnimation da =
                    new DoubleAnimation(-360, 0, new Duration(TimeSpan.FromSeconds(3)));
                da.RepeatBehavior = RepeatBehavior.Forever;

                _imageRotation.BeginAnimation(RotateTransform.AngleProperty, da);
            }
            else
            {
                // Passing null removes the animation, so the angle returns to its base value and
                // the rotation stops.
                _imageRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                return (ImageSource)this.GetValue(ImageSourceProperty);
            }
            set
            {
                this.SetValue(ImageSourceProperty, value);
            }
        }
    }
}
