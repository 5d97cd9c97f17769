/*
 * Loads WPF bitmaps from files, streams, byte arrays and pack resources, turns them into
 * center-cropped thumbnails, saves photos as files under GUID names in the database directory, and
 * recolors images. CreateScreenThumbFromFile chains CreateFromFile, CreateFromStream and
 * CreateThumbnail. Each of those steps returns null on failure, and that null skips the steps
 * after it. Most loading and saving methods catch their errors and return null instead of
 * throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Paprika.Utils
{
    class BitmapUtil
    {
        public static BitmapSource CreateScreenThumbFromFile(string path, int thumbSize)
        {
            // A missing file or an image that cannot be decoded gives null here, so no thumbnail
            // work is attempted.
            var large = CreateFromFile(path);
            if (large == null) return null;
            return CreateThumbnail(large, thumbSize);
        }

        public static BitmapSource CreateFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return CreateFromStream(stream);
            }
        }

        public static BitmapImage CreateFromResource(string resourcePath)
        {
            // The path is appended directly after the pack authority, so it has to begin with a
            // slash to form a valid pack URI.
            return new BitmapImage(new Uri("pack://application:,,," + resourcePath));
        }

        public static BitmapSource CreateFromStream(Stream stream)
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad makes EndInit read the full image into memory. That is what lets
                // CreateFromFile and CreateFromBytes dispose their streams as soon as this
                // returns.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = stream;
                img.EndInit();
                return img;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating BitmapImage:" + ex.Message);
                return null;
            }
        }

        public static BitmapSource CreateFromBytes(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return CreateFromStream(stream);
            }
        }

        public static BitmapSource CreateFromIcon(string icon, int size)
        {
            var decoder = BitmapDecoder.Create(
                new Uri("pack://application:,,," + icon),
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.Default
                );

            // Picks the frame whose width equals the requested size, such as the 32-pixel frame of
            // a multi-size icon when size is 32.
            var frame = decoder.Frames.SingleOrDefault(f => f.Width == size);

            // If none of those frames match our size, just get the smallest one
            if (frame == null)
            {
                frame = decoder.Frames.OrderBy(f => f.Width).First();
            }

            return frame;
        }

        /// <summary>
        /// Writes the already encoded bytes unchanged under a new GUID name. It returns only that
        /// file name, not the full path, and any write failure yields null.
        /// </summary>
        public static string SavePhoto(byte[] image)
        {
            try
            {
                var photoName = FileUtil.NewFilenameForPhoto();
                var photoPath = Path.Combine(SystemUtil.DatabaseDirectory(), photoName);
                File.WriteAllBytes(photoPath, image);
                return photoName;
            }
            catch
            {
                return null;
            }
        }

        public static string SavePhoto(BitmapSource image)
        {
            var photoName = FileUtil.NewFilenameForPhoto();
            var photoPath = Path.Combine(SystemUtil.DatabaseDirectory(), photoName);
            return SavePhoto(image, photoPath);
        }
       
        /// <summary>
        /// Encodes as JPEG at quality 90 and replaces any existing file at path. It returns just
        /// the file name part, and an encoding or IO failure yields null.
        /// </summary>
        public static string SavePhoto(BitmapSource image, string path)
        {  
            try 
            {
                var encoder = new JpegBitmapEncoder();
                encoder.QualityLevel = 90;
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }
                return Path.GetFileName(path);
            }
            catch
            {
                return null;
            }
        }       
       
        /// <summary>
        /// Produces an image no larger than thumbSize on either side: the shorter side is scaled
        /// down to thumbSize and the longer side is center-cropped. For 1200x800 with 280, the
        /// ratio 280/800 = 0.35 gives 420x280, then x = round(140/2) = 70 and y = 0, so the crop is
        /// 280x280 at (70, 0). An image whose shorter side is already within thumbSize, such as
        /// 200x150, is neither scaled nor cropped.
        /// </summary>
        public static BitmapSource CreateThumbnail(BitmapSource originalImageSource, int thumbSize = 280, bool showMessageBoxOnError = false)
        {
            try
            {
                var image = originalImageSource;
                /* Only convert back to a displayable image size if DPI is not the default (96).
                   The problem we were having is that some high DPI images could not be processed
                   in the next lines of code.
                   Reference: http://stackoverflow.com/questions/83522/bitmapsource-balks-on-large-31600-x-600-dpi-hi-colour-bitmaps */
                if (image.DpiX != 96)
                {
                    const double dpi = 96;
                    int width = originalImageSource.PixelWidth;
                    int height = originalImageSource.PixelHeight;

                    // Straight copy of the bits. 
                    int bitsPerPixel = originalImageSource.Format.BitsPerPixel;
                    // Stride is width times bits per pixel rounded up to whole bytes, with no
                    // further row padding, so 1, 2 and 4 bit formats fit too.
                    int stride = (width * bitsPerPixel + 7) / 8;
                    var pixelData = new byte[stride * height];
                    // The copy keeps the pixel size, format and palette and only resets the DPI to
                    // 96, so the scale ratio below works on unchanged pixel counts.
                    originalImageSource.CopyPixels(pixelData, stride, 0);

                    // Then we create it as a "regular" image.  
                    image = BitmapSource.Create(width, height, dpi, dpi, originalImageSource.Format, originalImageSource.Palette, pixelData, stride);
                }

                // Scale down by ratio to 280px JPEG if either dimension is bigger than 280px
                double minLength = image.PixelWidth > image.PixelHeight ? image.PixelHeight : image.PixelWidth;
                if (minLength > thumbSize)
                {
                    var ratio = thumbSize / minLength;
                    var scaleTransform = new ScaleTransform(ratio, ratio);
                    image = new TransformedBitmap(image, scaleTransform);
                }

                // Now crop if necessary
                var x = (image.PixelWidth > thumbSize) ? (int)(Math.Round((image.PixelWidth - thumbSize) / 2.0)) : 0;
                var y = (image.PixelHeight > thumbSize) ? (int)(Math.Round((image.PixelHeight - thumbSize) / 2.0)) : 0;
                var sourceRect = new Int32Rect(x, y, Math.Min(image.PixelWidth, thumbSize), Math.Min(image.PixelHeight, thumbSize));
                return new CroppedBitmap(image, sourceRect);
            }
            catch (Exception ex)
            {
                Console.WriteLine("BitmapSource could not be scaled/cropped down to a thumbnail. Exception: " + ex.Message);
                // Failures are always logged to the console. The dialog appears only when the
                // caller opts in, and null is returned either way.
                if (showMessageBoxOnError)
                {
                    MessageBox.Show(String.Format("This image could not be thumbnailed.\n\nReason: {0}", ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return null;
            }            
        }

        /// <summary>
        /// Replaces the blue, green and red bytes of every pixel with the given color and keeps
        /// each alpha byte, so the image keeps its transparency but becomes one flat color.
        /// Non-Bgra32 input is converted first, so the result is always Bgra32 at the source DPI.
        /// </summary>
        public static BitmapSource ColorImage(BitmapSource source, Color color)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;

            if (source.Format != PixelFormats.Bgra32)
            {
                source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            }

            int stride = width * 4;
            byte[] pixelData = new byte[height * stride];

            source.CopyPixels(pixelData, stride, 0);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // The offset (y * width + x) * 4 matches the stride of width * 4 bytes in B,
                    // G, R, A order, so offset +3, the alpha byte, is left untouched.
                    pixelData[(y * width + x) * 4] = color.B;
                    pixelData[(y * width + x) * 4 + 1] = color.G;
                    pixelData[(y * width + x) * 4 + 2] = color.R;
                }
            }

            return BitmapSource.Create(width, height, source.DpiX, source.DpiY, source.Format, source.Palette, pixelData, stride);
        }
    }
}
