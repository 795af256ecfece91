/*
 * A Windows Forms launcher that installs, switches between and starts versions of a game, and that
 * can replace its own executable. Main first passes its arguments to LauncherSelfUpdate.Handle;
 * when the process was started as the update helper, Handle applies the update and the process
 * ends without showing a window. Otherwise LauncherForm runs, and every button goes through Run,
 * which shows any exception in the status label and then refreshes the buttons from LauncherState.
 * A game update downloads a zip described by a release feed, checks its length and SHA-256,
 * extracts it into a fresh staging folder and moves it under games. A launcher update downloads an
 * exe and copies the running launcher into a staging folder as a helper; the helper waits for the
 * launcher to exit, checks the hashes again and swaps the file in with File.Replace.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Owner-drawn button that paints its own background, border, centred text and focus rectangle,
/// with fixed dim colours when disabled instead of the default disabled rendering.
/// </summary>
sealed class LauncherButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        // When disabled, the background is the same colour as LauncherForm.BackColor, so the
        // button blends into the form.
        e.Graphics.Clear(Enabled ? BackColor : Color.FromArgb(25, 33, 44));
        // Width - 1 and Height - 1 keep the one-pixel border inside the control, because
        // DrawRectangle covers one pixel more than the given size.
        using (Pen border = new Pen(Enabled ? Color.FromArgb(81,111,141) : Color.FromArgb(49,63,79)))
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // EndEllipsis cuts off text that does not fit the button and adds an ellipsis.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(139,153,170), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // The focus rectangle is inset 4 pixels and is drawn only when keyboard cues are showing.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4));
    }
}

/// <summary>
/// Data the running launcher passes to the helper through receipt.json; JavaScriptSerializer uses
/// these property names as the JSON keys.
/// </summary>
sealed class LauncherUpdateReceipt
{
    public string target { get; set; }
    /// <summary>
    /// Hash of the launcher exe when the update was prepared; the helper refuses to replace a
    /// target that no longer has this hash.
    /// </summary>
    public string originalSha256 { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
    /// <summary>
    /// Id of the launcher process that started the helper; the helper waits for it to exit before
    /// replacing its file.
    /// </summary>
    public int parentProcess { get; set; }
}

static class LauncherSelfUpdate
{
    /// <summary>
    /// Each launcher update gets a GUID-named subfolder here, and Handle requires the receipt to
    /// sit in a direct child of this folder.
    /// </summary>
    internal static string Root
    {
        get { return Path.Combine(LauncherData.Root, "launcher-updates"); }
    }

    internal static string Hash(string file)
    {
        using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create())
        {
            // Gives 64 uppercase hex characters with no dashes; every comparison of these hashes
            // ignores case.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }

    internal static void Verify(string file, long bytes, string hash)
    {
        // The declared size must be between 1 KiB and 32 MiB and equal the file length, and the
        // file must match the hash; for example, bytes = 512 fails before the file is hashed.
        if (bytes < 1024L || bytes > 32L * 1024L * 1024L || new FileInfo(file).Length != bytes || !string.Equals(Hash(file), hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Launcher download verification failed. Your current launcher is unchanged.");
        // The first two bytes must be "MZ", the header every Windows executable starts with.
        using (FileStream stream = File.OpenRead(file))
            if (stream.ReadByte() != 0x4D || stream.ReadByte() != 0x5A)
                throw new InvalidDataException("Download is not a Windows executable.");
    }

    internal static string Quote(string path)
    {
        // Rejecting quotes and line breaks keeps the quoted path a single command-line argument.
        if (path.IndexOfAny(new[] {'"','\r','\n'}) >= 0) throw new InvalidDataException("Invalid update path.");
        return "\"" + path + "\"";
    }

    /// <summary>
    /// Expects download.exe to be in the folder already. It verifies the download, copies the
    /// running exe as updater.exe (this fails if that file exists), writes the receipt and starts
    /// the helper; the caller must then close so the helper's wait ends.
    /// </summary>
    internal static void StartHelper(string folder, Release release)
    {
        string download = Path.Combine(folder, "download.exe");
        Verify(download, release.bytes, release.sha256);
        string helper = Path.Combine(folder, "updater.exe");
        File.Copy(Application.ExecutablePath, helper, false);
        LauncherUpdateReceipt receipt = new LauncherUpdateReceipt { target = Path.GetFullPath(Application.ExecutablePath), originalSha256 = Hash(Application.ExecutablePath), sha256 = release.sha256, bytes = release.bytes, parentProcess = Process.GetCurrentProcess().Id };
        string receiptPath = Path.Combine(folder, "receipt.json");
        File.WriteAllText(receiptPath, LauncherData.Json.Serialize(receipt));
        Process.Start(new ProcessStartInfo(helper, "--apply-launcher-update " + Quote(receiptPath)) { WorkingDirectory = folder, UseShellExecute = false });
    }

    /// <summary>
    /// Returns false for a normal start. Once the first argument is the flag, it returns true even
    /// after a failure, so Main exits without opening the form.
    /// </summary>
    internal static bool Handle(string[] args)
    {
        if (args.Length == 0 || args[0] != "--apply-launcher-update") return false;
        try
        {
            if (args.Length != 2) throw new InvalidDataException("Missing launcher update receipt.");
            string receiptPath = Path.GetFullPath(args[1]);
            string staging = Path.GetDirectoryName(receiptPath);
            // TrimEnd lets this match GetDirectoryName output, which has no trailing separator.
            string root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar);
            Guid receiptId;
            // The staging folder's parent must be Root, its name must be a 32-digit "N" GUID, the
            // file must be receipt.json, and this process must be that folder's updater.exe.
            if (!string.Equals(Path.GetDirectoryName(staging), root, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(staging), "N", out receiptId) || Path.GetFileName(receiptPath) != "receipt.json" || !string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.Combine(staging, "updater.exe"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update helper must run from its own launcher staging folder.");
            // The receipt is capped at 8192 bytes before it is deserialized.
            if (new FileInfo(receiptPath).Length > 8192L) throw new InvalidDataException("Invalid launcher update receipt.");
            LauncherUpdateReceipt receipt = LauncherData.Json.Deserialize<LauncherUpdateReceipt>(File.ReadAllText(receiptPath));
            if (receipt == null || string.IsNullOrEmpty(receipt.target) || !Path.IsPathRooted(receipt.target) || !Path.GetExtension(receipt.target).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid launcher target.");
            string target = Path.GetFullPath(receipt.target);
            // A target inside launcher-updates is refused, so one helper cannot overwrite another
            // helper.
            if (target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update cannot target another staging executable.");
            try
            {
                // If the parent has already exited, GetProcessById throws ArgumentException; the
                // empty catch below swallows it and the update goes on.
                using (Process original = Process.GetProcessById(receipt.parentProcess))
                {
                    if (!original.HasExited)
                    {
                        try
                        {
                            // MainModule can throw InvalidOperationException if the parent exits
                            // during the check; that is ignored only when the parent really has
                            // exited.
                            if (!string.Equals(Path.GetFullPath(original.MainModule.FileName), target, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Update parent does not match the launcher.");
                        }
                        catch (InvalidOperationException) { if (!original.HasExited) throw; }
                        // Waits up to 20 seconds for the original launcher to close.
                        if (!original.WaitForExit(20000)) throw new IOException("Close the original launcher before retrying the update.");
                    }
                }
            }
            catch (ArgumentException) { }
            string download = Path.Combine(staging, "download.exe");
            Verify(download, receipt.bytes, receipt.sha256);
            // The target must still hash to the value it had when the receipt was written.
            if (!File.Exists(target) || !string.Equals(Hash(target), receipt.originalSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("The launcher changed after this update was prepared. No files were replaced.");
            // The random suffix keeps each helper's pending copy separate, in the same folder as
            // the target.
            string pending = target + ".update-" + Guid.NewGuid().ToString("N");
            string previous = Path.Combine(staging, "previous-launcher.exe");
            // The finally block deletes the pending copy if File.Replace never consumed it.
            try
            {
                File.Copy(download, pending, false);
                // Because overwrite is false, a second run in the same staging folder fails here,
                // leaving the first backup as it was.
                File.Copy(target, previous, false);
                // Hashing both files again catches a change to the target between the earlier
                // check and the backup copy.
                if (!string.Equals(Hash(previous), receipt.originalSha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(Hash(target), receipt.originalSha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Another launcher update changed the target. No replacement was performed.");
                // Retries on IOException while the file is locked: the check attempt++ >= 19
                // allows 20 tries with 250 ms pauses, about 5 seconds in all.
                int attempt = 0;
                while (true)
                {
                    // With a null backup, File.Replace puts pending in place of target, and
                    // pending no longer exists afterwards.
                    try { File.Replace(pending, target, null); break; }
                    catch (IOException) { if (attempt++ >= 19) throw; Thread.Sleep(250); }
                }
                // Starts the replaced launcher from its own folder.
                Process.Start(new ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = false });
            }
            finally { try { if (File.Exists(pending)) File.Delete(pending); } catch { } }
        }
        catch (Exception error)
        {
            // Any failure, including a bad receipt, ends in this box, and then the helper exits.
            MessageBox.Show("Launcher update could not finish. Your game files and saves were not changed.\n\n" + error.Message + "\n\nYou can still use the game EXE directly. A previous-launcher.exe backup is kept if replacement completed.", "Fun's Gun launcher update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        return true;
    }
}

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The helper path returns before visual styles are enabled or a form is created.
        if (LauncherSelfUpdate.Handle(args)) return;
        Application.EnableVisualStyles();
        Application.Run(new LauncherForm());
    }
}

/// <summary>
/// Fixed-size 484×210 window; every control has hard-coded bounds.
/// </summary>
sealed class LauncherForm : Form
{
    internal const string Game = "Fun's Gun";
    internal const string Launcher = Game + " launcher";
    /// <summary>
    /// A single static HttpClient serves every feed request and download.
    /// </summary>
    static readonly HttpClient Http = new HttpClient();
    internal readonly LauncherState State = LauncherData.Load();
    internal readonly Label Installed = new Label { Bounds = new Rectangle(12, 12, 460, 20) };
    internal readonly TextBox Feed = new TextBox { Bounds = new Rectangle(12, 58, 460, 22), BackColor = Color.FromArgb(49, 63, 79), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
    internal readonly CheckBox VR = new CheckBox { Text = "VR", Bounds = new Rectangle(12, 88, 100, 22) };
    internal readonly Label Status = new Label { Bounds = new Rectangle(12, 160, 460, 40) };
    /// <summary>
    /// Only these two buttons are kept, because ShowState changes their Enabled state.
    /// </summary>
    readonly LauncherButton play, rollBack;

    public LauncherForm()
    {
        Text = Launcher + " " + LauncherData.Version;
        ClientSize = new Size(484, 210);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(25, 33, 44);
        ForeColor = Color.FromArgb(220, 228, 236);
        Feed.Text = State.FeedUrl;
        VR.Checked = State.VR;
        // Saving VR goes through Run, so a save error appears in Status.
        VR.CheckedChanged += async (sender, e) => await Run(SaveVR);
        Controls.AddRange(new Control[] { Installed, new Label { Text = "Game feed address", Bounds = new Rectangle(12, 38, 460, 18) }, Feed, VR, Status });
        // Column sets x = 12 + column * 93; column 4 gives x 384 and a right edge of 472, level
        // with the 460-wide controls that start at 12.
        play = Add("Play", 0, Play);
        Add("Update game", 1, UpdateGame);
        rollBack = Add("Roll back", 2, RollBack);
        Add("Locate game", 3, LocateGame);
        Add("Update launcher", 4, UpdateLauncher);
        // Must come after play and rollBack are assigned, because ShowState reads both.
        ShowState();
    }

    LauncherButton Add(string text, int column, Func<Task> action)
    {
        LauncherButton button = new LauncherButton { Text = text, Bounds = new Rectangle(12 + column * 93, 118, 88, 30), BackColor = Color.FromArgb(38, 52, 68), ForeColor = Color.White };
        button.Click += async (sender, e) => await Run(action);
        Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Every exception becomes the status text, and ShowState runs after success and after failure
    /// alike.
    /// </summary>
    internal async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception error) { Status.Text = error.Message; }
        ShowState();
    }

    void ShowState()
    {
        // Play is enabled only when LauncherData.Ready accepts the current game, and Roll back
        // only when it accepts the previous one.
        play.Enabled = LauncherData.Ready(State.Current);
        Installed.Text = play.Enabled ? "Installed: " + Game + " " + State.Current.Version : "No game installed.";
        rollBack.Enabled = LauncherData.Ready(State.Previous);
    }

    Task SaveVR()
    {
        State.VR = VR.Checked;
        LauncherData.Save(State);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The release must name the expected product, use schema 1 and be available; the feed address
    /// is turned into a Uri by LauncherData.Https.
    /// </summary>
    static async Task<Release> Fetch(string feed, string product)
    {
        Release release = LauncherData.Json.Deserialize<Release>(await Http.GetStringAsync(LauncherData.Https(feed)));
        if (release == null || release.product != product || release.schema != 1) throw new InvalidDataException("The feed does not hold a " + product + " release.");
        if (!release.available) throw new InvalidDataException("No release is available right now.");
        return release;
    }

    // The url, or each of the parts in order, is appended into the one file that bytes and
    // sha256 describe; each caller checks them.
    static async Task Download(Release release, string file)
    {
        // When parts is set it replaces url, and the parts are appended in array order.
        Uri[] addresses = Array.ConvertAll(release.parts ?? new[] { release.url }, LauncherData.Https);
        using (FileStream output = File.Create(file))
            foreach (Uri address in addresses)
                using (Stream input = await Http.GetStreamAsync(address))
                    await input.CopyToAsync(output);
    }

    internal async Task UpdateGame()
    {
        // The feed typed in the box is saved only after an install or a same-version check
        // succeeds.
        string feed = Feed.Text;
        Release release = await Fetch(feed, Game);
        // Same version: only the feed address is stored, and nothing is downloaded.
        if (LauncherData.Ready(State.Current) && State.Current.Version == release.version)
        {
            State.FeedUrl = feed;
            LauncherData.Save(State);
            Status.Text = "The game is up to date.";
            return;
        }
        // A unique staging folder that the finally block cleans whether the install succeeds or
        // fails.
        string staging = Path.Combine(LauncherData.Root, "staging", Guid.NewGuid().ToString("N"));
        try
        {
            string game = Path.Combine(staging, "game");
            Directory.CreateDirectory(game);
            string package = Path.Combine(staging, "package.zip");
            await Download(release, package);
            // The whole package must match the release's byte count and SHA-256 before any entry
            // is extracted.
            if (new FileInfo(package).Length != release.bytes || !string.Equals(LauncherSelfUpdate.Hash(package), release.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Download verification failed.");
            using (ZipArchive zip = ZipFile.OpenRead(package))
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string path = LauncherData.Inside(game, entry.FullName);
                    // Entries with an empty Name are directory entries; for file entries, only the
                    // parent folder is created.
                    Directory.CreateDirectory(entry.Name.Length == 0 ? path : Path.GetDirectoryName(path));
                    // ExtractToFile without overwrite throws if the zip holds two entries with the
                    // same path.
                    if (entry.Name.Length > 0) entry.ExtractToFile(path);
                }
            if (!LauncherData.ValidGame(LauncherData.Inside(game, release.executable))) throw new InvalidDataException("The package does not hold a " + Game + " game.");
            // The install folder is named after the version under games; Directory.Move throws if
            // it already exists.
            string folder = LauncherData.Inside(Path.Combine(LauncherData.Root, "games"), release.version);
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            Directory.Move(game, folder);
            // Only one older install is kept: the old Current replaces whatever Previous held.
            State.Previous = State.Current;
            State.Current = new InstalledGame { Version = release.version, Executable = LauncherData.Inside(folder, release.executable) };
            State.FeedUrl = feed;
            LauncherData.Save(State);
            Status.Text = "Installed " + Game + " " + release.version + ". " + release.notes;
        }
        finally { LauncherData.CleanStaging(staging); }
    }

    internal Task Play()
    {
        string exe = State.Current.Executable;
        // Adds -vr when the box is checked; the Process object is disposed at once and the
        // launcher does not wait for the game.
        Process.Start(new ProcessStartInfo(exe, VR.Checked ? "-vr" : "") { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false }).Dispose();
        Status.Text = "Started " + Game + " " + State.Current.Version + ".";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Swaps Current and Previous, so a second press returns to the starting version.
    /// </summary>
    internal Task RollBack()
    {
        InstalledGame older = State.Previous;
        Status.Text = "Now using " + Game + " " + older.Version + ".";
        State.Previous = State.Current;
        State.Current = older;
        LauncherData.Save(State);
        return Task.CompletedTask;
    }

    Task LocateGame()
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = Game + " (*.exe)|*.exe" })
            if (dialog.ShowDialog(this) == DialogResult.OK) Locate(dialog.FileName);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the version from the file with LauncherData.GameVersion, and moves the old Current
    /// into Previous as an install does.
    /// </summary>
    internal void Locate(string file)
    {
        if (!LauncherData.ValidGame(file)) throw new InvalidDataException("That file is not a " + Game + " game.");
        State.Previous = State.Current;
        State.Current = new InstalledGame { Version = LauncherData.GameVersion(file), Executable = file };
        LauncherData.Save(State);
        Status.Text = "Now using " + Game + " " + State.Current.Version + ".";
    }

    internal async Task UpdateLauncher()
    {
        Release release = await Fetch(LauncherData.LauncherFeed, Launcher);
        // Version compares numerically, so "1.2.10" is newer than "1.2.9"; a malformed string
        // throws, and Run shows the error.
        if (new Version(release.version) <= new Version(LauncherData.Version))
        {
            Status.Text = "The launcher is up to date.";
            return;
        }
        // A 32-digit "N" GUID folder under Root, the shape Handle requires.
        string folder = Path.Combine(LauncherSelfUpdate.Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        await Download(release, Path.Combine(folder, "download.exe"));
        LauncherSelfUpdate.StartHelper(folder, release);
        // Closing the form ends the message loop, so this process exits and the helper's
        // WaitForExit returns.
        Close();
    }
}
