/*
 * Shows the user guide as plain text in a modal page. ShowAsync pushes a UserGuidePage onto the
 * current Shell's navigation, falling back to the first window's root page; if neither exists,
 * nothing is shown. LoadTextAsync reads USER_GUIDE.md from the app package and converts it with
 * ToReadableText, returning a message string instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;

namespace MissileCommand;

/// <summary>
/// Loads USER_GUIDE.md from the app package and shows it to the user in a modal page.
/// </summary>
public static class UserGuide
{
    public static async Task ShowAsync()
    {
        var page = new UserGuidePage();
        if (Shell.Current is { Navigation: { } nav })
        {
            await nav.PushModalAsync(page);
            return;
        }

        var root = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (root?.Navigation is { } navFallback)
        {
            await navFallback.PushModalAsync(page);
        }
    }


    public static async Task<string> LoadTextAsync()
    {
        try
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("USER_GUIDE.md");
            using var reader = new StreamReader(stream);
            var md = await reader.ReadToEndAsync().ConfigureAwait(false);
            return ToReadableText(md);
        }
        catch (Exception ex)
        {
            // Any failure becomes displayable text, so the caller can assign the result directly
            // without its own try/catch.
            return "User guide could not be loaded.\n\n" + ex.Message;
        }
    }

    // Lightweight Markdown → plain-text formatter (no external deps).
    public static string ToReadableText(string markdown)
    {
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var sb = new StringBuilder(markdown.Length);

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();

            if (line.StartsWith("```")) continue; // skip code fences
            // The underline length counts the "# " prefix and is capped at 40, so "# Intro" (7
            // characters) gets 7 '═' characters.
            if (line.StartsWith("# "))     { sb.AppendLine(); sb.AppendLine(line[2..].Trim()); sb.AppendLine(new string('═', Math.Min(40, line.Length))); continue; }
            if (line.StartsWith("## "))    { sb.AppendLine(); sb.AppendLine(line[3..].Trim()); sb.AppendLine(new string('─', Math.Min(32, line.Length))); continue; }
            if (line.StartsWith("### "))   { sb.AppendLine(); sb.AppendLine(line[4..].Trim()); continue; }

            // Tables
            if (line.StartsWith("|") && line.Contains('|'))
            {
                // Rows made only of dashes, colons and spaces, such as "|---|:-:|", are dropped as
                // separators; rows whose cells are all empty are dropped the same way. Other rows
                // join their trimmed cells, so "| Key | Fire |" becomes "Key  ·  Fire".
                var cells = line.Trim('|').Split('|');
                if (!cells.All(c => c.Trim().All(ch => ch is ' ' or '-' or ':')))
                    sb.AppendLine(string.Join("  ·  ", cells.Select(c => c.Trim())));
                continue;
            }

            // Markdown styling → keep text, drop markers
            line = line.Replace("**", "").Replace("`", "");
            sb.AppendLine(line);
        }

        // Trimming removes the blank line that a leading heading adds, and the result ends with
        // exactly one newline.
        return sb.ToString().Trim() + "\n";
    }
}
