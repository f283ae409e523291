/*
 * Lists the four selectable launcher themes with their titles, icon glyphs and artwork files from
 * the assembly's Assets.
 */
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher;

sealed record LauncherTheme(string Id, string Title, string Icon, string Art)
{
    /// <summary>
    /// Every read builds a new BitmapImage from the pack URI.
    /// </summary>
    public BitmapImage Artwork => new(new Uri(
        $"pack://application:,,,/{typeof(LauncherTheme).Assembly.GetName().Name};component/Assets/{Art}"));

    internal static readonly LauncherTheme[] All =
    [
        new("standard", "Стандартная", "◇", "hero-lions.png"),
        new("alliance", "Альянс", "⚜", "theme-alliance.png"),
        new("horde", "Орда", "⚔", "theme-horde.png"),
        new("tavern", "Таверна IxdaRo", "⚄", "theme-tavern.png")
    ];
}
