/*
 * Decodes the picture files that CharacterPortrait imports and loads.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher;

internal static partial class CharacterPortrait
{
    /// Refuses a file over MaxFileSize and gives the decoded picture, frozen.
    static BitmapSource Decode(string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length > MaxFileSize) throw new IOException("Изображение портрета больше 8 МБ.");
        var image = ImagePreview.Load(stream);
        image.Freeze();
        return image;
    }
}
