using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Serves a folder with stubs/feed-server.py and lays out feeds in it with stubs/sample-feed.py.
public sealed class FeedServer : IDisposable
{
    /// <summary>
    /// Four levels up from a base folder such as tests/bin/Debug/net48 reaches the folder that
    /// holds both tests and stubs.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    internal static readonly string Game = Path.Combine(Stubs, "game/bin/Debug/net48/game.exe");
    /// <summary>
    /// The GUID in "N" form makes the folder unique per fixture; the data folder is this path plus
    /// "-data".
    /// </summary>
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "fun-gun-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Random.Next excludes its upper bound, so the port falls in 20000 to 59999.
    /// </summary>
    internal readonly int Port = new Random().Next(20000, 60000);
    readonly Process server;

    public FeedServer()
    {
        // No message loop runs here, so awaits must not post to the window's thread.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        // Set before the tests first touch LauncherData, whose Root is read once.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder + "-data");
        server = Python("feed-server.py", Folder, Port.ToString());
        // Polls the port every 100 ms and rethrows the SocketException once i passes 600, about a
        // minute, so tests never start before the server accepts connections.
        for (int i = 0; ; i++)
            try { using (new TcpClient("127.0.0.1", Port)) break; }
            catch (SocketException) { if (i > 600) throw; Thread.Sleep(100); }
    }

    static Process Python(params string[] arguments)
    {
        // Quotes each argument and prefixes only the first with the stubs folder:
        // ("feed-server.py", "/tmp/f", "3000") becomes "<Stubs>/feed-server.py" "/tmp/f" "3000".
        return Process.Start(new ProcessStartInfo("python3", "\"" + Stubs + "/" + string.Join("\" \"", arguments) + "\"") { UseShellExecute = false });
    }

    internal string Lay(string name, string version)
    {
        string address = "https://localhost:" + Port + "/" + name + "/";
        // Waits for the script to exit so the feed files exist before the address is handed out;
        // the trailing slash lets callers append names like game.json.
        Python("sample-feed.py", Path.Combine(Folder, name), address, version).WaitForExit();
        return address;
    }

    /// <summary>
    /// Stops the server once every test in the class has run.
    /// </summary>
    public void Dispose() { server.Kill(); }
}

/// <summary>
/// xUnit builds one FeedServer for the whole class but a new LauncherTests for every test, so the
/// constructor runs before each test.
/// </summary>
public sealed class LauncherTests : IClassFixture<FeedServer>
{
    readonly FeedServer feed;

    public LauncherTests(FeedServer feed)
    {
        this.feed = feed;
        // Deleting and recreating Root gives each test an empty data folder regardless of what
        // earlier tests left.
        if (Directory.Exists(LauncherData.Root)) Directory.Delete(LauncherData.Root, true);
        Directory.CreateDirectory(LauncherData.Root);
    }

    static Task Update(LauncherForm form, string address)
    {
        form.Feed.Text = address;
        // The returned task finishes only after UpdateGame has run, so callers can read Status
        // right after awaiting it.
        return form.Run(form.UpdateGame);
    }

    /// <summary>
    /// Lays out a folder shaped like a player build: for "1.2.4" it writes Root/1.2.4/Fun's Gun
    /// 1.2.4.exe, a sibling Fun's Gun 1.2.4_Data folder (ChangeExtension with null drops ".exe")
    /// and an empty UnityPlayer.dll.
    /// </summary>
    static string MakeGame(string version)
    {
        string exe = Path.Combine(LauncherData.Root, version, "Fun's Gun " + version + ".exe");
        Directory.CreateDirectory(Path.ChangeExtension(exe, null) + "_Data");
        File.WriteAllText(Path.Combine(LauncherData.Root, version, "UnityPlayer.dll"), "");
        File.Copy(FeedServer.Game, exe);
        return exe;
    }

    // Waits for the game stand-in's record of its arguments, then removes it.
    static string Recorded(string folder)
    {
        string file = Path.Combine(folder, "arguments.txt");
        for (int i = 0; i < 600 && !File.Exists(file); i++) Thread.Sleep(100);
        Thread.Sleep(500);
        string text = File.ReadAllText(file);
        // Deleting the record makes the next call wait for a fresh start rather than read the old
        // one.
        File.Delete(file);
        return text;
    }

    [Fact]
    public void WindowStartsFreshFromGarbageAndKeepsVR()
    {
        // An unreadable state file must still yield a working window with no game installed.
        File.WriteAllText(LauncherData.StateFile, "garbage");
        using (LauncherForm form = new LauncherForm())
        {
            Assert.Equal("Fun's Gun launcher 0.2.0", form.Text);
            Assert.Equal("No game installed.", form.Installed.Text);
            form.VR.Checked = true;
        }
        // The second form must show the VR choice made on the first, so the choice has to be saved
        // by the time the first form is disposed.
        using (LauncherForm form = new LauncherForm()) Assert.True(form.VR.Checked);
    }

    [Fact]
    public async Task UpdateGameInstallsFromUrlOrPartsAndKeepsPrevious()
    {
        // Two feeds, the second one version newer.
        string first = feed.Lay("first", "1.2.3"), second = feed.Lay("second", "1.2.4");
        using (LauncherForm form = new LauncherForm())
        {
            await Update(form, first + "game.json");
            Assert.Equal("Installed Fun's Gun 1.2.3. Sample release 1.2.3.", form.Status.Text);
            await Update(form, second + "game-parts.json");
            // Asking again for the version just installed from parts must report that nothing
            // changed.
            await Update(form, second + "game.json");
            Assert.Equal("The game is up to date.", form.Status.Text);
        }
        LauncherState saved = LauncherData.Load();
        Assert.True(LauncherData.Ready(saved.Current));
        Assert.Equal("1.2.4", saved.Current.Version);
        Assert.Equal("1.2.3", saved.Previous.Version);
        // A finished install must leave nothing behind in staging.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(LauncherData.Root, "staging")));
    }

    [Fact]
    public async Task UpdateGameRefusesBadFeedsAndChangesNothing()
    {
        string address = feed.Lay("bad", "1.2.3"), evil = Path.Combine(feed.Folder, "bad", "evil.zip");
        // An entry named "../x" would land outside the folder it is unpacked into.
        using (ZipArchive zip = ZipFile.Open(evil, ZipArchiveMode.Create)) zip.CreateEntry("../x");
        // Each variant copies the good release, bumps it to 9.9.9 so it would count as newer,
        // applies one change and saves it under its own name.
        string Variant(string name, Action<Release> change)
        {
            Release release = LauncherData.Json.Deserialize<Release>(File.ReadAllText(Path.Combine(feed.Folder, "bad", "game.json")));
            release.version = "9.9.9";
            change(release);
            File.WriteAllText(Path.Combine(feed.Folder, "bad", name + ".json"), LauncherData.Json.Serialize(release));
            return address + name + ".json";
        }
        // Pairs of feed address and expected status, read two at a time by the loop.
        string[] cases =
        {
            "http://localhost:" + feed.Port + "/bad/game.json", "Use a public HTTPS address.",
            Variant("off", r => r.available = false), "No release is available right now.",
            Variant("sha", r => r.sha256 = new string('0', 64)), "Download verification failed.",
            Variant("evil", r => { r.url = address + "evil.zip"; r.bytes = new FileInfo(evil).Length; r.sha256 = LauncherSelfUpdate.Hash(evil); }), "Package path leaves its installation folder.",
            Variant("exe", r => r.executable = "other.exe"), "The package does not hold a Fun's Gun game.",
        };
        using (LauncherForm form = new LauncherForm())
        {
            await Update(form, address + "game.json");
            // Snapshot after one good install; every refused feed must leave the state file
            // byte-identical and staging empty.
            string saved = File.ReadAllText(LauncherData.StateFile);
            for (int i = 0; i < cases.Length; i += 2)
            {
                await Update(form, cases[i]);
                Assert.Equal(cases[i + 1], form.Status.Text);
                Assert.Equal(saved, File.ReadAllText(LauncherData.StateFile));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(LauncherData.Root, "staging")));
            }
        }
    }

    [Fact]
    public async Task PlayStartsTheCurrentGameWithTheVRChoice()
    {
        using (LauncherForm form = new LauncherForm())
        {
            form.Locate(MakeGame("1.2.4"));
            form.VR.Checked = true;
            await form.Play();
            // With VR checked the game gets "-vr"; unchecked it gets no arguments.
            Assert.Equal("-vr", Recorded(Path.Combine(LauncherData.Root, "1.2.4")));
            form.VR.Checked = false;
            await form.Play();
            Assert.Equal("", Recorded(Path.Combine(LauncherData.Root, "1.2.4")));
        }
    }

    [Fact]
    public async Task RollBackSwapsCurrentAndPrevious()
    {
        using (LauncherForm form = new LauncherForm())
        {
            form.Locate(MakeGame("1.2.3"));
            // Locating 1.2.3 and then 1.2.4 makes 1.2.4 current and 1.2.3 previous; each RollBack
            // swaps the two.
            form.Locate(MakeGame("1.2.4"));
            await form.RollBack();
            Assert.Equal("1.2.4", LauncherData.Load().Previous.Version);
            await form.RollBack();
            Assert.Equal("1.2.3", LauncherData.Load().Previous.Version);
        }
    }

    [Fact]
    public void LocateGameTakesAGameAndRefusesAPlainExe()
    {
        using (LauncherForm form = new LauncherForm())
        {
            form.Locate(MakeGame("1.2.4"));
            form.Locate(MakeGame("2.0.1"));
            string saved = File.ReadAllText(LauncherData.StateFile);
            Assert.Throws<InvalidDataException>(() => form.Locate(FeedServer.Game));
            Assert.Equal(saved, File.ReadAllText(LauncherData.StateFile));
        }
        Assert.Equal("2.0.1", LauncherData.Load().Current.Version);
        Assert.Equal("1.2.4", LauncherData.Load().Previous.Version);
    }

    [Fact]
    public void UpdateHelperReplacesTheLauncherAndStartsIt()
    {
        string launcher = typeof(LauncherForm).Assembly.Location, target = Path.Combine(LauncherData.Root, "FunGunLauncher.exe");
        string folder = Path.Combine(LauncherSelfUpdate.Root, Guid.NewGuid().ToString("N")), download = Path.Combine(folder, "download.exe");
        Directory.CreateDirectory(folder);
        File.Copy(launcher, target);
        File.Copy(launcher, Path.Combine(folder, "updater.exe"));
        File.Copy(FeedServer.Game, download);
        // "true" exits at once, giving the receipt a parent process id that is no longer running.
        Process gone = Process.Start("true");
        gone.WaitForExit();
        // originalSha256 describes the launcher being replaced, while sha256 and bytes describe
        // the download that replaces it.
        LauncherUpdateReceipt receipt = new LauncherUpdateReceipt { target = target, originalSha256 = LauncherSelfUpdate.Hash(target), sha256 = LauncherSelfUpdate.Hash(download), bytes = new FileInfo(download).Length, parentProcess = gone.Id };
        File.WriteAllText(Path.Combine(folder, "receipt.json"), LauncherData.Json.Serialize(receipt));
        Process helper = Process.Start(new ProcessStartInfo(Path.Combine(folder, "updater.exe"), "--apply-launcher-update \"" + folder + "/receipt.json\"") { UseShellExecute = false });
        // Caps the wait at a minute and kills the helper if it hangs.
        if (!helper.WaitForExit(60000)) helper.Kill();
        Assert.Equal(receipt.sha256, LauncherSelfUpdate.Hash(target));
        // The replaced launcher must be kept as previous-launcher.exe beside the receipt.
        Assert.Equal(receipt.originalSha256, LauncherSelfUpdate.Hash(Path.Combine(folder, "previous-launcher.exe")));
        // The new launcher here is the game stand-in, which records that it was started.
        Assert.Equal("", Recorded(LauncherData.Root));
    }

    [Fact]
    public void LauncherDownloadCheckRefusesWrongFiles()
    {
        string file = Path.Combine(LauncherData.Root, "download.exe");
        File.Copy(FeedServer.Game, file);
        // A correct size and a lower-case hash are accepted.
        LauncherSelfUpdate.Verify(file, new FileInfo(file).Length, LauncherSelfUpdate.Hash(file).ToLowerInvariant());
        Assert.Throws<InvalidDataException>(() => LauncherSelfUpdate.Verify(file, new FileInfo(file).Length, new string('0', 64)));
        File.WriteAllBytes(file, new byte[2048]);
        // Even with matching size and hash, 2048 zero bytes are refused, so Verify also judges the
        // file's contents.
        Assert.Throws<InvalidDataException>(() => LauncherSelfUpdate.Verify(file, 2048, LauncherSelfUpdate.Hash(file)));
    }
}
