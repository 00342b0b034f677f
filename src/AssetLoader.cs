/*
 * Builds an absolute file URI under the Assets folder in the application's base directory and
 * decodes the image there, giving null instead of throwing on any failure.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorleRio
{
    /// <summary>Loads the art from the Assets folder beside the exe; null when a file can't be loaded.</summary>
    public static class AssetLoader
    {
        private static Uri AssetUri(string fileName)
        {
            return new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", fileName), UriKind.Absolute);
        }

        public static BitmapFrame LoadIconFrame(string fileName)
        {
            try { return BitmapFrame.Create(AssetUri(fileName), BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
            catch { return null; }
        }

        public static ImageSource LoadImage(string fileName)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = AssetUri(fileName);
                // OnLoad decodes the whole file at EndInit, so a missing or bad file throws inside
                // the try, and the file is not held open afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                return image;
            }
            catch { return null; }
        }
    }
}
