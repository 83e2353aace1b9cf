/*
 * Provides WPF helpers for loading a BitmapImage from a file, a byte array or an application
 * resource, for shrinking a System.Drawing image, and for printing a window. The loaders feed a
 * stream into BitmapImage between BeginInit and EndInit. ResizeImage uses the private
 * DetermineSize to pick the target pixel size. PrintWindow scales the window to fit the printable
 * page and sends it to the printer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Drawing.Image;

// ReSharper disable once CheckNamespace
namespace Gardanix.Galileo.WPF
{
    public static class MediaExtensions
    {
        /// <summary>
        /// Returns null when no file exists at the path; otherwise the image reads from a read-only
        /// FileStream that stays its StreamSource.
        /// </summary>
        public static BitmapImage GetImageSource(string path)
        {
            BitmapImage biImg = new BitmapImage();
            if (File.Exists(path))
            {
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                biImg.BeginInit();
                biImg.StreamSource = fs;
                biImg.EndInit();
                return biImg;
            }
            return null;
        }

        /// <summary>
        /// The bytes are wrapped in a MemoryStream, so a null array fails in the MemoryStream
        /// constructor.
        /// </summary>
        public static BitmapImage GetImageSource(this byte[] bytes)
        {
            BitmapImage biImg = new BitmapImage();
            MemoryStream ms = new MemoryStream(bytes);
            biImg.BeginInit();
            biImg.StreamSource = ms;
            biImg.EndInit();
            return biImg;
        }
        public static BitmapImage GetImageSourceFromResource(string key)
        {
            // FindResource throws when the key is not found, so null is returned only for a
            // resource that exists but is not a BitmapImage.
            object potentialImage = System.Windows.Application.Current.FindResource(key);
            if (potentialImage != null && potentialImage is BitmapImage)
                return potentialImage as BitmapImage;
            return null;
        }
        public static Image ResizeImage(this Image original, int maxWidth, int maxHeight)
        {
            // An image that already fits both bounds is returned as the same instance, not a copy.
            if (original.Height <= maxHeight && original.Width <= maxWidth)
            {
                return original;
            }
            System.Drawing.Size newSize = DetermineSize(original.Height, original.Width, maxWidth, maxHeight);
            Bitmap bmp = new Bitmap(newSize.Width, newSize.Height);
            Graphics graphics = Graphics.FromImage(bmp);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Painting white first means transparent areas of the source come out white in the
            // resized bitmap.
            graphics.FillRectangle(System.Drawing.Brushes.White, 0, 0, newSize.Width, newSize.Height);
            graphics.DrawImage(original, 0, 0, newSize.Width, newSize.Height);
            return bmp;
        }

        /// <summary>
        /// The longer side takes its maximum and the other side follows the aspect ratio: 800 wide
        /// by 400 high into 200 by 200 gives 200 by 200/(800/400) = 100.
        /// </summary>
        private static System.Drawing.Size DetermineSize(
            int originalHeight
            , int originalWidth
            , int maxWidth
            , int maxHeight
            )
        {
            double ratioHeight = originalHeight;
            double ratioWidth = originalWidth;
            double maximumHeigth = maxHeight;
            // A square image takes this branch, so it gets maxWidth and maxHeight/1.
            if (ratioWidth >= ratioHeight)
            {
                return new System.Drawing.Size(maxWidth, Convert.ToInt32(maximumHeigth / (ratioWidth / ratioHeight)));
            }
            return new System.Drawing.Size(Convert.ToInt32(maxWidth / (ratioHeight / ratioWidth)), maxHeight);
        }

        /// <summary>
        /// Without the dialog, the PrintDialog's default queue and ticket are used; cancelling the
        /// dialog, or a null result, skips printing.
        /// </summary>
        public static void PrintWindow(this Window window, bool showPrintDialog = false)
        {
            PrintDialog dlg = new PrintDialog();
            bool print = true;

            if (showPrintDialog)
                print = dlg.ShowDialog().GetValueOrDefault();

            if (print)
            {
                System.Printing.PrintCapabilities cap = dlg.PrintQueue.GetPrintCapabilities(dlg.PrintTicket);
                // The smaller ratio keeps both sides on the page: a 768 by 1056 printable area and
                // a 1024 by 768 window give min(0.75, 1.375) = 0.75.
                double scale = Math.Min(cap.PageImageableArea.ExtentWidth / window.ActualWidth,
                                        cap.PageImageableArea.ExtentHeight / window.ActualHeight);
                window.LayoutTransform = new ScaleTransform(scale, scale);
                System.Windows.Size size = new System.Windows.Size(cap.PageImageableArea.ExtentWidth, cap.PageImageableArea.ExtentHeight);
                // Measure and Arrange apply the new transform and place the window at the
                // printable origin before PrintVisual captures it; the transform remains on the
                // window afterwards.
                window.Measure(size);
                window.Arrange(new Rect(new System.Windows.Point(cap.PageImageableArea.OriginWidth, cap.PageImageableArea.OriginHeight), size));
                dlg.PrintVisual(window, window.Title);
            }
        }
    }
}
