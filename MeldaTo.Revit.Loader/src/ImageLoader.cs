/*
 * Loads an icon file as a frozen BitmapImage decoded at a square pixel size. Returns null when the
 * file is missing, and logs the error and returns null when decoding fails.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace MeldaTo.Revit.Loader
{
    internal static class ImageLoader
    {
        internal static BitmapImage Load(string path, int size)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterward, and Freeze then makes the image read-only and usable from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = size;
                image.DecodePixelHeight = size;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Diagnostics.Log("Icon load failed: " + path + " :: " + ex.Message);
                return null;
            }
        }
    }
}
