/*
 * Describes feed releases and the launcher's saved state, and stores that state as JSON under the
 * user's local application data folder. Load and Save pass the state through one shared
 * serializer, while GameVersion, Ready and ValidGame judge installed executables. Https, Inside
 * and CleanStaging throw rather than return on bad input, so callers see a rejected download
 * address, package path or cleanup as an exception.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

internal sealed class Release {
    /// <summary>
    /// A feed entry that omits this field keeps the initializer's value, so it counts as available.
    /// </summary>
    public bool available { get; set; } = true;
    public string[] parts { get; set; }
    public string product { get; set; }
    public int schema { get; set; }
    public string version { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
    public string executable { get; set; }
    public string notes { get; set; }
}

internal sealed class InstalledGame {
    public string Version { get; set; }
    public string Executable { get; set; }
}

internal sealed class LauncherState {
    public InstalledGame Current { get; set; }
    public InstalledGame Previous { get; set; }
    public string FeedUrl { get; set; }
    public bool VR { get; set; }
}

internal static class LauncherData {
    internal const string Version = "0.2.0";
    internal const string LauncherFeed = "https://launcher-feed.example/downloads/windows/launcher-latest.json";
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FunGunLauncher");
    /// <summary>
    /// Shared by Load and Save; input longer than MaxJsonLength makes Deserialize throw, which Load
    /// turns into a fresh default state.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };
    internal static string StateFile { get { return Path.Combine(Root, "launcher.json"); } }

    internal static LauncherState Load() {
        // A missing file, unreadable JSON or a literal null all yield an empty default state, so
        // callers never receive null.
        try { return Json.Deserialize<LauncherState>(File.ReadAllText(StateFile)) ?? new LauncherState(); }
        catch { return new LauncherState(); }
    }

    internal static void Save(LauncherState state) {
        Directory.CreateDirectory(Root);
        string tmp = StateFile + ".new";
        // Writing to a side file first means an interrupted write leaves the previous state file
        // intact.
        File.WriteAllText(tmp, Json.Serialize(state));
        // File.Replace needs an existing destination, so the first save moves the side file into
        // place instead.
        if (File.Exists(StateFile)) File.Replace(tmp, StateFile, null); else File.Move(tmp, StateFile);
    }

    internal static string GameVersion(string executable) {
        // Takes the dotted number at the end of the file name, so "Game 1.2.3.exe" gives "1.2.3";
        // a name like "Game2" has no dot and comes back whole.
        var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileNameWithoutExtension(executable), @"(\d+\.\d+(?:\.\d+)*)$");
        return m.Success ? m.Value : Path.GetFileNameWithoutExtension(executable);
    }

    internal static bool Ready(InstalledGame game) { return game != null && ValidGame(game.Executable); }
    internal static bool ValidGame(string exe) {
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return false;
        string folder = Path.GetDirectoryName(exe);
        // Beyond existing, the file must be an .exe with the expected name prefix, sit beside the
        // player library, and have a sibling folder named after it with "_Data" appended.
        return Path.GetExtension(exe).Equals(".exe", StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(exe).StartsWith("Fun's Gun", StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(folder, "UnityPlayer.dll"))
            && Directory.Exists(Path.Combine(folder, Path.GetFileNameWithoutExtension(exe) + "_Data"));
    }

    internal static Uri Https(string text) {
        Uri u;
        // Rejects relative addresses, any scheme but https, and addresses carrying a user name or
        // password.
        if (!Uri.TryCreate(text, UriKind.Absolute, out u) || u.Scheme != "https" || !string.IsNullOrEmpty(u.UserInfo)) throw new InvalidDataException("Use a public HTTPS address.");
        return u;
    }

    internal static string Inside(string root, string relative) {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Contains("\0")) throw new InvalidDataException("Package contains an invalid path.");
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "C:\G2" matching root "C:\G"; "../x"
        // under "C:\G" resolves to "C:\x" and is refused.
        string marker = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(marker, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package path leaves its installation folder.");
        return full;
    }

    // Cleanup is deliberately limited to launcher-owned staging, never to a
    // player's game installation or save-data folder.
    internal static void CleanStaging(string folder) {
        // Only paths below the staging folder match this prefix.
        string marker = Path.GetFullPath(Path.Combine(Root, "staging")) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(folder);
        if (!full.StartsWith(marker, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Cleanup is limited to launcher staging folders.");
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }
}
