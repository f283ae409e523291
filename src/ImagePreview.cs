/*
 * Decodes a PNG, JPEG, GIF or BMP stream fully into memory, so the stream can be closed at once.
 * The bitmap is left unfrozen; callers freeze it.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher;

internal static class ImagePreview
{
    internal static BitmapSource Load(Stream stream) =>
        BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
}
