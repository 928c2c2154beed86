using Microsoft.Win32;

namespace WelriNex.Games;

/// <summary>
/// Reads the local Steam installation to answer "which games does this machine have":
/// find each library folder (<c>libraryfolders.vdf</c>), read each
/// <c>appmanifest_&lt;appid&gt;.acf</c>, keep what is actually installed. Pure
/// parsing — no process spawn, so nothing here can hang on the Steam binary.
/// </summary>
internal static class SteamLibraryScanner
{
    public static IReadOnlyList<InstalledGame> Scan()
    {
        List<InstalledGame> games = new();
        HashSet<string> seenRoots = new(StringComparer.OrdinalIgnoreCase);

        foreach (string candidate in CandidateRoots())
        {
            // Roots are compared after Normalize, so the registry path and the Program Files
            // defaults, which often name the same folder, are scanned only once.
            if (!Directory.Exists(candidate) || !seenRoots.Add(Normalize(candidate)))
            {
                continue;
            }

            games.AddRange(ScanRoot(candidate));
        }

        return games;
    }

    /// <summary>
    /// Scans one Steam root (the folder that holds <c>steamapps</c>): the root itself
    /// plus every library folder <c>libraryfolders.vdf</c> names.
    /// </summary>
    public static IReadOnlyList<InstalledGame> ScanRoot(string steamRoot)
    {
        // The root counts as a library even when no vdf lists it. When a vdf also lists it, the
        // seenLibraries set below drops the repeat.
        List<string> libraries = new() { steamRoot };
        // Both locations are read because the file may sit in either. Paths that appear in both
        // are dropped later by the seenLibraries set.
        foreach (string vdfPath in new[]
        {
            Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf"),
            Path.Combine(steamRoot, "config", "libraryfolders.vdf")
        })
        {
            string? text = TryRead(vdfPath);
            if (text is not null)
            {
                libraries.AddRange(ParseLibraryFolders(text));
            }
        }

        List<InstalledGame> games = new();
        // Within one root, an appid is taken from the first library holding it, and later copies
        // are skipped.
        HashSet<string> seenApps = new();
        HashSet<string> seenLibraries = new(StringComparer.OrdinalIgnoreCase);
        foreach (string library in libraries)
        {
            string appsDir = Path.Combine(library, "steamapps");
            if (!seenLibraries.Add(Normalize(library)) || !Directory.Exists(appsDir))
            {
                continue;
            }

            IEnumerable<string> manifests;
            try
            {
                // ToList makes a listing error surface here, so only that library is skipped and
                // the rest are still scanned.
                manifests = Directory.EnumerateFiles(appsDir, "appmanifest_*.acf").ToList();
            }
            catch (Exception)
            {
                continue;
            }

            foreach (string acf in manifests)
            {
                string? text = TryRead(acf);
                InstalledGame? parsed = text is null ? null : ParseAppManifest(text, library);
                if (parsed is not null && seenApps.Add(parsed.Id))
                {
                    games.Add(parsed);
                }
            }
        }

        return games;
    }

    /// <summary>
    /// Library folder paths out of a Valve KeyValues <c>libraryfolders.vdf</c>, accepting
    /// both the new (<c>path</c> string) and legacy (path-as-key) layouts.
    /// </summary>
    public static IReadOnlyList<string> ParseLibraryFolders(string vdfText)
    {
        VdfNode root = VdfParser.Parse(vdfText);
        // Falls back to the document root when there is no such section. The indexer ignores case,
        // so a "LibraryFolders" key matches too.
        VdfNode section = root["libraryfolders"] ?? root;
        List<string> folders = new();
        foreach ((string key, VdfNode value) in section.Children)
        {
            // Only numeric keys such as "0" and "1" name libraries.
            if (!int.TryParse(key, out _))
            {
                continue; // the "contentstats"/"apps" siblings, not libraries
            }

            // In the legacy layout, "1" "D:\\Games" is a leaf whose Value is the path. In the new
            // layout, "0" { "path" ... } has a null Value and the path comes from the child.
            string? path = value.Value ?? value.GetString("path");
            if (!string.IsNullOrWhiteSpace(path))
            {
                folders.Add(path);
            }
        }

        return folders;
    }

    /// <summary>
    /// One installed title out of an <c>appmanifest_&lt;appid&gt;.acf</c>; null for
    /// entries the player would not list as a game (SDK rows, Steamworks redists,
    /// Proton/runtime tools).
    /// </summary>
    public static InstalledGame? ParseAppManifest(string acfText, string libraryPath)
    {
        VdfNode? app = VdfParser.Parse(acfText)["AppState"];
        if (app is null)
        {
            return null;
        }

        string? appId = app.GetString("appid");
        string? name = app.GetString("name");
        string? installDir = app.GetString("installdir");
        // A non-numeric appid is rejected, so SteamAppId parses for every Steam entry this scanner
        // yields.
        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(name) ||
            !int.TryParse(appId, out _))
        {
            return null;
        }

        if (IsTool(appId, name))
        {
            return null;
        }

        // Missing, unparsable or non-positive values become null. LastUpdated is in Unix seconds,
        // so 86400 means one day past the epoch.
        long? size = long.TryParse(app.GetString("SizeOnDisk"), out long s) && s > 0 ? s : null;
        long? lastEpoch = long.TryParse(app.GetString("LastUpdated"), out long u) && u > 0 ? u : null;
        DateTimeOffset? updated = lastEpoch is null
            ? null
            : DateTimeOffset.FromUnixTimeSeconds(lastEpoch.Value);

        // Falls back to the display name when installdir is missing. The path is only built here,
        // never checked to exist.
        string installPath = Path.Combine(libraryPath, "steamapps", "common", installDir ?? name);
        return new InstalledGame(GameStore.Steam, appId, name.Trim(), installPath, size, updated);
    }

    /// <summary>True for Valve infrastructure rows (SDK tools, the Steamworks common
    /// redist, Proton and the runtimes) — installed by definition, but not what the
    /// player means by "my games".</summary>
    internal static bool IsTool(string appId, string name)
    {
        // The id is matched exactly, as ordinal text.
        if (ToolAppIds.Contains(appId))
        {
            return true;
        }

        // The trailing space in "Proton " keeps names where "Proton" is directly followed by more
        // letters. Any name containing "Redistributable" is treated as a tool whatever its id.
        return ToolNamePrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ||
               name.Contains("Redistributable", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly HashSet<string> ToolAppIds = new()
    {
        "228980",   // Steamworks Common Redistributables (shared redist)
        "250820",   // SteamVR
        "1070560",  // Steam Linux Runtime 1.0 (scout)
        "1391110",  // Steam Linux Runtime 2.0 (soldier)
        "1628350",  // Steam Linux Runtime 3.0 (sniper)
        "1826330",
        "1161040",
        "1493710",  // Proton Experimental
        "2180100"
    };

    private static readonly string[] ToolNamePrefixes =
        { "Proton ", "Steam Linux Runtime", "Steamworks Common", "SteamVR" };

    private static IEnumerable<string> CandidateRoots()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            string? registryPath = null;
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                // A missing key or a non-string value leaves the path null.
                registryPath = key?.GetValue("SteamPath") as string;
            }
            catch (Exception)
            {
                // treated as "not pointed anywhere": scan the default locations only
            }

            if (!string.IsNullOrWhiteSpace(registryPath))
            {
                // The registry value is written with forward slashes, which are flipped here to
                // match the form of the default candidates.
                yield return registryPath.Replace('/', '\\');
            }

            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            yield return Path.Combine(string.IsNullOrEmpty(programFilesX86) ? @"C:\Program Files (x86)" : programFilesX86,
                "Steam");
            // If this names the same folder as the line above, Scan collapses the two.
            yield return @"C:\Program Files (x86)\Steam";
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return Path.Combine(home, "Library", "Application Support", "Steam");
        }
        else
        {
            // These two are often the same folder reached through a link. Normalize resolves
            // links, so that folder is scanned once.
            yield return Path.Combine(home, ".steam", "steam");
            yield return Path.Combine(home, ".local", "share", "Steam");
        }
    }

    /// <summary>Normalized path so case or "/" vs "\" cannot double-scan a library.</summary>
    private static string Normalize(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // Resolves links to their final target and trims any trailing separator, so
            // "D:\Steam\" and "D:\Steam" compare equal. The sets using this value also ignore
            // case.
            return Path.TrimEndingDirectorySeparator(
                new DirectoryInfo(full).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? full);
        }
        catch (Exception)
        {
            // A path that cannot be resolved is compared as written.
            return path;
        }
    }

    private static string? TryRead(string path)
    {
        try
        {
            // Returns null for both a missing and an unreadable file, and callers treat either as
            // absent.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>A parsed Valve KeyValues node: a string leaf (<see cref="Value"/>) or a
/// section (<see cref="Children"/>), with <c>[$CONDITIONAL]</c> tokens dropped.</summary>
internal sealed class VdfNode
{
    /// <summary>The node's text for a leaf; null for a section.</summary>
    public string? Value { get; init; }

    /// <summary>Ordered child entries, duplicate keys kept.</summary>
    public List<KeyValuePair<string, VdfNode>> Children { get; } = new();

    /// <summary>First child matching <paramref name="key"/> case-insensitively; null when absent.</summary>
    public VdfNode? this[string key]
    {
        get
        {
            foreach ((string name, VdfNode child) in Children)
            {
                // When keys repeat, the first match wins.
                if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }

            return null;
        }
    }

    /// <summary>Child leaf value shortcut; null when absent or a section.</summary>
    public string? GetString(string key) => this[key]?.Value;
}

/// <summary>KeyValues (VDF) tokenizer + parser: quoted strings, brackets, and the
/// freeform <c>[$WIN64] / [$OSX]</c> conditionals Steam stamps into its own vdf/acf files.</summary>
internal static class VdfParser
{
    private enum TokenKind { String, Open, Close, End }

    public static VdfNode Parse(string text)
    {
        VdfNode root = new();
        int pos = 0;
        // pos is shared across the recursion, so each caller resumes right after the section its
        // nested call closed.
        ParseInto(root, text, ref pos);
        return root;
    }

    private static void ParseInto(VdfNode node, string text, ref int pos)
    {
        while (true)
        {
            string? key = NextToken(text, ref pos, out TokenKind kind);
            switch (kind)
            {
                case TokenKind.Close:
                case TokenKind.End:
                case TokenKind.Open: // a section with no preceding key — nothing sane to attach
                {
                    // A keyless section is parsed into a throwaway node, so its braces are
                    // consumed and the outer level stays balanced.
                    if (kind == TokenKind.Open)
                    {
                        ParseInto(new VdfNode(), text, ref pos);
                    }
                    else
                    {
                        // End of text ends the section just like a close brace, so unclosed
                        // sections keep whatever was parsed so far.
                        return;
                    }

                    break;
                }
                default:
                {
                    // Saved so that a close brace met in value position can be rewound. The outer
                    // loop then reads that brace again and closes the section.
                    int valuePos = pos;
                    string? value = NextToken(text, ref pos, out TokenKind valueKind);
                    switch (valueKind)
                    {
                        case TokenKind.Open:
                            VdfNode child = new();
                            ParseInto(child, text, ref pos);
                            node.Children.Add(new KeyValuePair<string, VdfNode>(key!, child));
                            break;
                        case TokenKind.String:
                            node.Children.Add(new KeyValuePair<string, VdfNode>(key!, new VdfNode { Value = value }));
                            break;
                        case TokenKind.Close:
                            // section closed before any value — keep the key as an empty leaf
                            pos = valuePos;
                            node.Children.Add(new KeyValuePair<string, VdfNode>(key!, new VdfNode { Value = "" }));
                            break;
                        default:
                            // Text ending right after a key also keeps the key as an empty leaf.
                            // The next read returns End and the loop stops.
                            node.Children.Add(new KeyValuePair<string, VdfNode>(key!, new VdfNode { Value = "" }));
                            break;
                    }

                    break;
                }
            }
        }
    }

    /// <summary>Next token; whitespace, <c>//</c> comments and <c>[...]</c> conditionals
    /// are skipped without disturbing the surrounding structure.</summary>
    private static string? NextToken(string text, ref int pos, out TokenKind kind)
    {
        while (pos < text.Length)
        {
            char c = text[pos];
            if (char.IsWhiteSpace(c))
            {
                pos++;
                continue;
            }

            if (c == '/' && pos + 1 < text.Length && text[pos + 1] == '/')
            {
                // A comment runs to the newline, and the newline is then skipped as whitespace.
                while (pos < text.Length && text[pos] != '\n')
                {
                    pos++;
                }

                continue;
            }

            if (c == '[')
            {
                // A conditional runs to its ']' or to the end of the line, whichever comes first,
                // and the ']' is consumed.
                while (pos < text.Length && text[pos] != ']' && text[pos] != '\n')
                {
                    pos++;
                }

                if (pos < text.Length)
                {
                    pos++;
                }

                continue;
            }

            break;
        }

        // Text made only of whitespace, comments or conditionals reads as End.
        if (pos >= text.Length)
        {
            kind = TokenKind.End;
            return null;
        }

        char ch = text[pos];
        if (ch == '{')
        {
            pos++;
            kind = TokenKind.Open;
            return null;
        }

        if (ch == '}')
        {
            pos++;
            kind = TokenKind.Close;
            return null;
        }

        kind = TokenKind.String;
        System.Text.StringBuilder sb = new();
        if (ch == '"')
        {
            pos++;
            while (pos < text.Length && text[pos] != '"')
            {
                char s = text[pos++];
                if (s == '\\' && pos < text.Length)
                {
                    char e = text[pos++];
                    // Only n, t and r are translated. Any other escaped character stands for
                    // itself, so "C:\\Games" yields C:\Games.
                    sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
                    continue;
                }

                sb.Append(s);
            }

            // With an unterminated quote this steps past the end. The partial string is kept, and
            // the next read returns End.
            pos++; // closing quote
            return sb.ToString();
        }

        // a bare word (older appinfo-style vdf): runs to whitespace or a brace
        while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] is not ('"' or '{' or '}'))
        {
            sb.Append(text[pos++]);
        }

        return sb.ToString();
    }
}
