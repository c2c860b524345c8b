/*
 * Turns a System.Drawing image into a WPF BitmapImage by encoding it as JPEG in memory and
 * decoding that.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace HipEye2
{
    public static class ImageConverter
    {
        public static BitmapImage ConvertImageToBitmapImage(Image image)
        {
            MemoryStream jpegStream = new MemoryStream();
            image.Save(jpegStream, ImageFormat.Jpeg);

            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // After Save, jpegStream sits at its end; copying its bytes into a new stream gives
            // the decoder data that starts at position 0.
            bitmapImage.StreamSource = new MemoryStream(jpegStream.ToArray());
            bitmapImage.EndInit();
            return bitmapImage;
        }
    }
}
