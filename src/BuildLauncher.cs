using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class LauncherButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        Color bg = Enabled ? BackColor : Color.FromArgb(25, 33, 44);
        e.Graphics.Clear(bg);
        using (Pen border = new Pen(Enabled ? Color.FromArgb(81,111,141) : Color.FromArgb(49,63,79)))
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(139,153,170), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4));
    }
}

sealed class LauncherUpdateReceipt
{
    public string target { get; set; }
    public string originalSha256 { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
    public int parentProcess { get; set; }
}

static class LauncherSelfUpdate
{
    internal static string Root
    {
        get { return Path.Combine(LauncherData.Root, "launcher-updates"); }
    }

    internal static string Hash(string file)
    {
        using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create())
        {
            // Uppercase hex with no dashes, 64 characters; comparisons ignore case.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }

    internal static void Verify(string file, long bytes, string hash)
    {
        // The size must be 1,024 to 33,554,432 bytes and match the file before the hash is
        // computed.
        if (bytes < 1024L || bytes > 32L * 1024L * 1024L || new FileInfo(file).Length != bytes || !string.Equals(Hash(file), hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Launcher download verification failed. Your current launcher is unchanged.");
        // Executables start with the bytes "MZ".
        using (FileStream stream = File.OpenRead(file))
            if (stream.ReadByte() != 0x4D || stream.ReadByte() != 0x5A)
                throw new InvalidDataException("Download is not a Windows executable.");
    }

    internal static string Quote(string path)
    {
        // Quotes and line breaks would split or break the single quoted argument.
        if (path.IndexOfAny(new[] {'"','\r','\n'}) >= 0) throw new InvalidDataException("Invalid update path.");
        return "\"" + path + "\"";
    }

    internal static void StartHelper(string folder, Release release)
    {
        string download = Path.Combine(folder, "download.exe");
        Verify(download, release.bytes, release.sha256);
        string helper = Path.Combine(folder, "updater.exe");
        // Overwrite is false, so this throws if the folder already has a helper.
        File.Copy(Application.ExecutablePath, helper, false);
        // originalSha256 records the running launcher so the helper can detect a later change.
        LauncherUpdateReceipt receipt = new LauncherUpdateReceipt { target = Path.GetFullPath(Application.ExecutablePath), originalSha256 = Hash(Application.ExecutablePath), sha256 = release.sha256, bytes = release.bytes, parentProcess = Process.GetCurrentProcess().Id };
        string receiptPath = Path.Combine(folder, "receipt.json");
        File.WriteAllText(receiptPath, LauncherData.Json.Serialize(receipt));
        Process.Start(new ProcessStartInfo(helper, "--apply-launcher-update " + Quote(receiptPath)) { WorkingDirectory = folder, UseShellExecute = false });
    }

    internal static bool Handle(string[] args)
    {
        // Returns true whenever the flag is present, even after a failure.
        if (args.Length == 0 || args[0] != "--apply-launcher-update") return false;
        try
        {
            if (args.Length != 2) throw new InvalidDataException("Missing launcher update receipt.");
            string receiptPath = Path.GetFullPath(args[1]);
            string staging = Path.GetDirectoryName(receiptPath);
            string roots = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar);
            Guid receiptId;
            if (!string.Equals(Path.GetDirectoryName(staging), roots, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(staging), "N", out receiptId) || Path.GetFileName(receiptPath) != "receipt.json" || !string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.Combine(staging, "updater.exe"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update helper must run from its own launcher staging folder.");
            // The receipt is capped at 8 KiB before it is read.
            if (new FileInfo(receiptPath).Length > 8192L) throw new InvalidDataException("Invalid launcher update receipt.");
            LauncherUpdateReceipt receipt = LauncherData.Json.Deserialize<LauncherUpdateReceipt>(File.ReadAllText(receiptPath));
            if (receipt == null || string.IsNullOrEmpty(receipt.target) || !Path.IsPathRooted(receipt.target) || !Path.GetExtension(receipt.target).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid launcher target.");
            string target = Path.GetFullPath(receipt.target);
            // A target inside the staging root is refused, so one helper cannot overwrite another
            // staging copy.
            if (target.StartsWith(roots + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update cannot target another staging executable.");
            try
            {
                // GetProcessById throws ArgumentException when that process id is no longer
                // running; the catch below treats that as already exited.
                using (Process original = Process.GetProcessById(receipt.parentProcess))
                {
                    if (!original.HasExited)
                    {
                        try
                        {
                            if (!string.Equals(Path.GetFullPath(original.MainModule.FileName), target, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Update parent does not match the launcher.");
                        }
                        catch (InvalidOperationException) { if (!original.HasExited) throw; }
                        if (!original.WaitForExit(20000)) throw new IOException("Close the original launcher before retrying the update.");
                    }
                }
            }
            catch (ArgumentException) { }
            string download = Path.Combine(staging, "download.exe");
            Verify(download, receipt.bytes, receipt.sha256);
            // The target must still hash to what was recorded at preparation, or nothing is
            // touched.
            if (!File.Exists(target) || !string.Equals(Hash(target), receipt.originalSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("The launcher changed after this update was prepared. No files were replaced.");
            string pending = target + ".update-" + Guid.NewGuid().ToString("N");
            string previous = Path.Combine(staging, "previous-launcher.exe");
            try
            {
                // The pending copy sits beside the target so File.Replace swaps within one folder.
                File.Copy(download, pending, false);
                File.Copy(target, previous, false);
                // Re-hashing both files after the copies catches a change between the earlier
                // check and the backup.
                if (!string.Equals(Hash(previous), receipt.originalSha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(Hash(target), receipt.originalSha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Another launcher update changed the target. No replacement was performed.");
                // Up to 20 tries, 250 ms apart (19 sleeps, about 4.75 s), while the target is
                // still locked.
                int attempt = 0;
                while (true)
                {
                    try { File.Replace(pending, target, null); break; }
                    catch (IOException) { if (attempt++ >= 19) throw; Thread.Sleep(250); }
                }
                Process.Start(new ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = false });
            }
            finally { try { if (File.Exists(pending)) File.Delete(pending); } catch { } }
        }
        catch (Exception error)
        {
            MessageBox.Show("Launcher update could not finish. Your game files and saves were not changed.\n\n" + error.Message + "\n\nYou can still use the game EXE directly. A previous-launcher.exe backup is kept if replacement completed.", "Fun's Gun launcher update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        return true;
    }
}
