using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SynoNia.Core.Games;
using SynoNia.Win32;

namespace SynoNia.ViewModels;

/// <summary>Art for a game: the downloaded key art when there is one, else the icon of the game's executable.</summary>
public static class ArtLoader
{
    public static ImageSource? Load(GameEntry e)
    {
        if (e.ArtPath is not null && File.Exists(e.ArtPath))
        {
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                // OnLoad reads the whole file and releases it, so the art file is not held open
                // while the image is shown.
                b.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 400 pixels wide with height scaled to match, which keeps large key
                // art small in memory.
                b.DecodePixelWidth = 400;
                b.UriSource = new Uri(e.ArtPath);
                b.EndInit();
                // A frozen image is read-only and can be used from any thread.
                b.Freeze();
                return b;
            }
            catch { }
        }
        // Reached when there is no art, the file is gone, or decoding threw.
        return ExeIcon.Load(e.ExePath);
    }

    /// <summary>
    /// Throws if the key is missing from the application resources or holds something that is not a
    /// brush.
    /// </summary>
    public static System.Windows.Media.Brush Brush(string key) =>
        (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[key];
}
