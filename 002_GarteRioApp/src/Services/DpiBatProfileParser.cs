/*
 * Reads a BAT profile under the engine root, joins its caret-continued lines and pulls out the
 * arguments of the start command that launches winws.exe. The %LISTS% and %BIN% placeholders
 * become absolute folder paths under the engine root, and the game filter placeholders take the
 * TCP and UDP values from DpiGameFilterResolver. The expanded text is then split into tokens with
 * quote handling. A missing BAT file throws FileNotFoundException, and a profile without a
 * matching start line throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GarteRio.App.Services;

/// <summary>
/// Извлекает аргументы winws.exe из BAT-профиля движка.
/// Подставляет %LISTS%, %BIN% абсолютными путями под движком, а также фильтры игровых портов.
/// </summary>
public static class DpiBatProfileParser
{
    private static readonly Regex BatCaretRegex = new(@"\^\s*\r?\n", RegexOptions.Compiled);
    /// <summary>
    /// Args run to the end of the joined start line, so the lines after it are not captured as
    /// arguments.
    /// </summary>
    private static readonly Regex WinwsInvokeRegex = new(
        @"start\s+""zapret:[^""]*""\s+/min\s+""[^""]*winws\.exe""\s+(?<args>.+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<string> ParseWinwsArgs(string engineRoot, string batFileName)
    {
        var batPath = Path.Combine(engineRoot, batFileName);
        if (!File.Exists(batPath))
            throw new FileNotFoundException("Профиль BAT не найден", batPath);

        var content = File.ReadAllText(batPath);
        // Joining must happen before matching: the args group's .+ stops at a newline, so
        // arguments on continued lines would otherwise be lost.
        content = BatCaretRegex.Replace(content, " ");
        var match = WinwsInvokeRegex.Match(content);
        if (!match.Success)
            throw new InvalidOperationException("Не удалось разобрать аргументы winws из " + batFileName);

        var listsDir = Path.Combine(engineRoot, "lists");
        var binDir = Path.Combine(engineRoot, "bin");
        // The trailing backslash lets "%LISTS%ipset-all.txt" expand to a valid path, and TrimEnd
        // keeps the separator from doubling.
        var listsSlash = listsDir.TrimEnd('\\') + "\\";
        var binSlash = binDir.TrimEnd('\\') + "\\";

        var (gameTcp, gameUdp) = DpiGameFilterResolver.Resolve(engineRoot);
        return TokenizeWinwsCommandLine(
            ExpandTokens(
                match.Groups["args"].Value.Trim(),
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["LISTS"] = listsSlash,
                    ["BIN"] = binSlash,
                    ["GameFilterTCP"] = gameTcp,
                    ["GameFilterUDP"] = gameUdp,
                }));
    }

    /// <summary>
    /// Replaces each %NAME% key case-insensitively, so "%lists%x.txt" becomes
    /// "&lt;root&gt;\lists\x.txt"; a placeholder missing from the dictionary stays as literal text.
    /// </summary>
    private static string ExpandTokens(string text, IReadOnlyDictionary<string, string> tokens)
    {
        var result = text;
        foreach (var (token, value) in tokens)
        {
            result = result.Replace("%" + token + "%", value, StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }

    /// <summary>Разбор аргументов командной строки Windows с учётом кавычек.</summary>
    private static List<string> TokenizeWinwsCommandLine(string commandLine)
    {
        // Double quotes only toggle quoting and are dropped, so --hostlist="C:\a b\x.txt" yields
        // the single token --hostlist=C:\a b\x.txt; backslash escapes are not handled, and an
        // empty "" produces no token.
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        foreach (var ch in commandLine)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(ch);
        }

        if (current.Length > 0)
            tokens.Add(current.ToString());
        return tokens;
    }
}
