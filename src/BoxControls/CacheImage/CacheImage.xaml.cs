/*
 * Extends WPF Image to load pictures from path strings: BoxSource tries FileCache.HitAsync first
 * and then the file on disk, while BoxDefaultSource loads a pack resource only while Source is
 * still empty. Each load builds a fully loaded, frozen BitmapImage, swallows errors so Source
 * stays unchanged, and scales decoding to the control's set Height or Width.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using System.Windows.Controls;

namespace DalroTia.Resources.BoxControls.CacheImage
{
    /// <summary>
    /// 具檔案快取的圖片控制項
    /// </summary>
    public class CacheImage : Image
    {
        public static readonly DependencyProperty BoxDefaultSourceProperty;
        public static readonly DependencyProperty BoxSourceProperty;

        static CacheImage()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CacheImage),
             new FrameworkPropertyMetadata(typeof(CacheImage)));
            // Both properties default to "Undefined", and change callbacks run only when the value
            // actually changes, so the default itself never starts a load.
            BoxSourceProperty = DependencyProperty.Register("BoxSource", typeof(string), typeof(CacheImage), new PropertyMetadata("Undefined", BoxSourcePropertyChanged));
            BoxDefaultSourceProperty = DependencyProperty.Register("BoxDefaultSource", typeof(string), typeof(CacheImage), new PropertyMetadata("Undefined", BoxDefaultSourcePropertyChanged));
        }

        public string BoxDefaultSource
        {
            get => (string)GetValue(BoxDefaultSourceProperty);
            set => SetValue(BoxDefaultSourceProperty, value);
        }

        private static void BoxDefaultSourcePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The default image is applied only when no Source exists yet, so a BoxSource image
            // that has already arrived is never replaced by it.
            if (obj is CacheImage cacheImage && cacheImage.Source == null)
            {
                if (e.NewValue is string filePath)
                {

                    // 補上 "pack://application:" 前綴，才能找到資源檔路徑
                    if (!filePath.Contains("pack://application:"))
                    {
                        filePath = "pack://application:,,," + filePath;
                    }

                    // 嘗試抓取不存在的檔案路徑
                    // If the file name is not found, the code could be broken.
                    try
                    {
                        var image = new BitmapImage();

                        image.BeginInit();

                        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        // OnLoad reads the whole image during EndInit; any exception while
                        // building it is swallowed below, leaving Source untouched.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.UriSource = new Uri(filePath);

                        image.EndInit();
                        image.Freeze();

                        if (cacheImage.Source == null)
                        {
                            cacheImage.Source = image;
                        }
                    }
                    catch { }
                }
            }
        }

        public string BoxSource
        {
            get => (string)GetValue(BoxSourceProperty);
            set => SetValue(BoxSourceProperty, value);
        }

        private static async void BoxSourcePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not CacheImage img) return;
            if (e.NewValue is not string box) return;

            // A null stream means no cache hit and falls through to the local file check; a
            // returned stream is disposed at method end, which works because OnLoad has already
            // read its data by EndInit.
            using var stream = await FileCache.HitAsync(box);
            if (stream != null)
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();

                    image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Must run between BeginInit and EndInit, because decode size is part of
                    // initialization.
                    ApplyDecodePixels(img, image);
                    image.StreamSource = stream;

                    image.EndInit();
                    image.Freeze();

                    // BoxSource may have changed during the await, so comparing with the captured
                    // path drops a stale image and stops a slower earlier load from overwriting a
                    // newer one.
                    if (img.BoxSource == box)
                    {
                        img.Source = image;
                    }
                }
                catch { }
            }
            else if (File.Exists(box))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    ApplyDecodePixels(img, image);
                    image.StreamSource = new MemoryStream(await File.ReadAllBytesAsync(box));
                    image.EndInit();
                    image.Freeze();

                    if (img.BoxSource == box)
                    {
                        img.Source = image;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Decode 到接近螢幕顯示所需尺寸（實際尺寸 × 2 留餘裕給 HiDPI 螢幕），
        /// 避免大型海報在記憶體中佔用過多空間。
        /// </summary>
        private static void ApplyDecodePixels(CacheImage img, BitmapImage bitmapImage)
        {
            // 由上層 Image.Height 控制 Decode 高度（寬度讓 BitmapImage 等比自動計算）
            if (!double.IsNaN(img.Height) && !double.IsInfinity(img.Height) && img.Height > 0)
            {
                // Height takes priority, and setting only one dimension keeps the aspect ratio:
                // Height 150 gives DecodePixelHeight 300. Unset (NaN), infinite or zero sizes
                // leave the image decoded at full size.
                bitmapImage.DecodePixelHeight = Math.Max(1, (int)Math.Ceiling(img.Height * 2));
            }
            else if (!double.IsNaN(img.Width) && !double.IsInfinity(img.Width) && img.Width > 0)
            {
                // Width 100.3 gives Ceiling(200.6) = 201 pixels.
                bitmapImage.DecodePixelWidth = Math.Max(1, (int)Math.Ceiling(img.Width * 2));
            }
        }
    }
}
