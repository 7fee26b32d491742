using System;
using System.Windows.Media.Imaging;

namespace PhotoTools
{
    /// <summary>
    /// A photo of the list: its path, its name and a small image of it, decoded when first shown.
    /// </summary>
    public class PhotoThumbnail
    {
        private BitmapImage image;

        public PhotoThumbnail(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string Name => System.IO.Path.GetFileName(Path);

        public BitmapImage Image
        {
            get
            {
                if (image == null)
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(Path);
                    image.DecodePixelWidth = 160;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                }

                return image;
            }
        }
    }
}
