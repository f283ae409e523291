/*
 * Keeps the game client from offering its remembered game-account selector, so it opens on the
 * one account that the login hand-off names. HideRememberedSelector drops the accountList lines
 * from Config.wtf and rewrites the file through a temporary file only when one was found.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace IxdaRo.Launcher;

internal static class SingleAccountDisplay
{
    internal static void HideRememberedSelector(string gameDirectory)
    {
        var path = Path.Combine(gameDirectory, "WTF", "Config.wtf");
        if (!File.Exists(path)) return;
        var text = File.ReadAllText(path);
        var updated = Regex.Replace(text, """^[ \t]*SET[ \t]+accountList[ \t]+"[^"\r\n]*"[ \t]*(\r?\n|$)""", "",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (updated == text) return;
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, updated);
            File.Move(temporary, path, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }
}
