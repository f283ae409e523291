/*
 * Supplies account avatars as WPF bitmaps. With no avatar, a fixed picture is cut from a bundled
 * sheet, chosen by hashing the account name so each name always gets the same one. Otherwise a
 * remote image is downloaded under a size cap and a 10-second limit, decoded and frozen.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher;

internal static class AccountPortrait
{
    const int MaxImageBytes = 2 * 1024 * 1024;

    internal static BitmapSource Default(string account)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(account.ToUpperInvariant()));
        // Upper-casing makes case variants of a name share a picture; the first hash byte modulo 5
        // selects cell 0 to 4 of a sheet split into three columns and two rows.
        var index = hash[0] % 5;
        var sheet = new BitmapImage(new Uri("pack://application:,,,/IxdaRo.Launcher;component/Assets/account-portraits.png"));
        var width = sheet.PixelWidth / 3;
        var height = sheet.PixelHeight / 2;
        var size = Math.Min(width, height);
        // Cell index maps to column index % 3 and row index / 3, cropped to the largest centred
        // square; e.g. a 900×400 sheet gives 300×200 cells, size 200, and index 4 crops at x 350,
        // y 200.
        return new CroppedBitmap(sheet, new Int32Rect(index % 3 * width + (width - size) / 2, index / 3 * height + (height - size) / 2, size, size));
    }

    internal static async Task<BitmapSource?> LoadAsync(HttpClient client, Uri? avatar, CancellationToken cancellation)
    {
        // No avatar of the site's own: the caller falls back to the default picture.
        if (avatar is null) return null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var response = (await client.GetAsync(avatar, HttpCompletionOption.ResponseHeadersRead, timeout.Token)).EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaxImageBytes) throw new InvalidDataException("Изображение аватара слишком большое.");

        await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
        await using var memory = new MemoryStream();
        var buffer = new byte[81920];
        while (await source.ReadAsync(buffer, timeout.Token) is var count and > 0)
        {
            // The running total is checked on every chunk because the length header may be absent
            // or understate the body.
            if (memory.Length + count > MaxImageBytes) throw new InvalidDataException("Изображение аватара слишком большое.");
            await memory.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
        }
        memory.Position = 0;
        BitmapSource image = ImagePreview.Load(memory);
        // A frozen bitmap can be read from threads other than the one that decoded it.
        image.Freeze();
        return image;
    }
}
