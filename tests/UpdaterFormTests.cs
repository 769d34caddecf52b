/*
 * Drives UpdaterForm end to end, checking what reaches the game folder after each run. Each test
 * builds a release with Publish, which writes a zip into the web root and returns its manifest,
 * and then calls Write to serve that manifest as manifest.json. Run then shows the window and uses
 * a timer to record the status line at each message box and to click the buttons. The tests share
 * the game folder, the version file and the web root, and clear them in Dispose before and after
 * each test. Every sa-* entry in the temp folder is captured when a test starts, so a test can
 * check that a run left none behind.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using StoneAgeOnlineUpdater;
using Xunit;

namespace OnlineUpdater.Tests;

/// <summary>
/// Runs the real window as Program does, against the nginx stand-in of stubs/setup, on releases that each
/// test publishes into its web root. The game folder is this assembly's folder, as it is the updater's.
/// </summary>
public sealed class UpdaterFormTests : IDisposable
{
    /// <summary>
    /// Reads the form's private constant by reflection, so the tests always serve the manifest at
    /// the address the form requests.
    /// </summary>
    private static readonly string ManifestUrl = (string)typeof(UpdaterForm).GetField("ManifestUrl", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue();
    /// <summary>
    /// Maps the URL's path onto a folder under the served root, minus the file name, so files
    /// written here are served beside manifest.json.
    /// </summary>
    private static readonly string Release = Path.GetDirectoryName("/srv/updates.example" + new Uri(ManifestUrl).AbsolutePath)!;
    private static readonly string Game = AppContext.BaseDirectory;
    private static readonly string VersionFile = Path.Combine(Game, "OnlineUpdater.version");
    /// <summary>
    /// Field initializers run before the constructor body, so this snapshot is taken before Dispose
    /// clears anything.
    /// </summary>
    private readonly string[] temp = TempFiles();

    public UpdaterFormTests()
    {
        Dispose();
        Directory.CreateDirectory(Release);
        // Applies the WinForms startup settings Program applies, which must come before the first
        // window is created.
        ApplicationConfiguration.Initialize();
    }

    /// <summary>Removes what a test wrote; run first as well, after a run that was cut short.</summary>
    public void Dispose()
    {
        if (Directory.Exists(Release)) Directory.Delete(Release, true);
        File.Delete(VersionFile);
        File.Delete(Path.Combine(Game, "readme.txt"));
        if (Directory.Exists(Path.Combine(Game, "data"))) Directory.Delete(Path.Combine(Game, "data"), true);
    }

    [Fact]
    public void Update_InstallsEveryFileAndRecordsTheVersion()
    {
        Write(Publish("2.0", ("readme.txt", "石器"), ("data\\map.bin", "map")));
        Assert.Equal(["更新完成，请启动游戏。"], Run());
        Assert.Equal("石器", File.ReadAllText(Path.Combine(Game, "readme.txt")));
        Assert.Equal("map", File.ReadAllText(Path.Combine(Game, "data", "map.bin")));
        Assert.Equal("2.0", File.ReadAllText(VersionFile));
        // Equal snapshots mean the run deleted every sa-* temp entry it made.
        Assert.Equal(temp, TempFiles());
    }

    [Fact]
    public void UpToDate_SkipsTheDownload()
    {
        // The trailing newline must not make the recorded version differ from the manifest's
        // version.
        File.WriteAllText(VersionFile, "2.0\n");
        Write(Publish("2.0", ("readme.txt", "new")));
        // With the zip gone, any download attempt would fail, so the up-to-date status proves
        // nothing was fetched.
        File.Delete(Path.Combine(Release, "release.zip"));
        Assert.Equal(["当前已是最新版本。"], Run());
        Assert.False(File.Exists(Path.Combine(Game, "readme.txt")));
    }

    [Fact]
    public void VersionOnly_RecordsTheVersion()
    {
        Write(Publish("3.0"));
        Assert.Equal(["版本登记完成：当前没有需要下载的文件。"], Run());
        Assert.Equal("3.0", File.ReadAllText(VersionFile));
    }

    [Fact]
    public void Buttons_UpdateRunsAgainAndCloseClosesTheWindow()
    {
        var zip = Path.Combine(Release, "release.zip");
        Write(Publish("2.0", ("readme.txt", "new")));
        // Hiding the zip makes the first download fail; Run's callback restores it before the
        // second click.
        File.Move(zip, zip + ".later");
        Assert.Equal(["更新失败：服务器不支持多线程 Range 下载。", "更新完成，请启动游戏。"], Run(() => File.Move(zip + ".later", zip)));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Game, "readme.txt")));
    }

    [Fact]
    public void Failures_LeaveTheGameAndVersionAsTheyWere()
    {
        // The null case must stay first: no manifest.json has been written yet, so the server
        // answers 404. Every later case rewrites the manifest.
        var cases = new (Action<Manifest>? Change, string Status)[]
        {
            (null, "更新失败：更新清单请求失败（HTTP 404）。"),
            (m => m.Archive.Url = m.Archive.Url.Replace("https:", "http:"), "更新失败：更新清单无效。"),
            (m => m.Archive.Sha256 = m.Archive.Sha256.Substring(1), "更新失败：更新清单无效。"),
            (m => m.Archive.Files[1].Path = "..\\data\\map.bin", "更新失败：更新清单含有不安全的文件路径。"),
            (m => m.Archive.Sha256 = new string('0', 64), "更新失败：压缩包校验失败，请重试。"),
            (m => m.Archive.Files[1].Size++, "更新失败：解压后的 data\\map.bin 校验失败。"),
            (m => m.Archive.Files[1].Sha256 = new string('0', 64), "更新失败：解压后的 data\\map.bin 校验失败。"),
        };
        File.WriteAllText(VersionFile, "1.0");
        File.WriteAllText(Path.Combine(Game, "readme.txt"), "old");
        foreach (var (change, status) in cases)
        {
            // Republishes the zip for each case, so one case's changes never carry over to the
            // next.
            var manifest = Publish("2.0", ("readme.txt", "new"), ("data\\map.bin", "map"));
            if (change is not null)
            {
                change(manifest);
                Write(manifest);
            }
            Assert.Equal([status], Run());
            Assert.Equal("old", File.ReadAllText(Path.Combine(Game, "readme.txt")));
            Assert.False(Directory.Exists(Path.Combine(Game, "data")));
            Assert.Equal("1.0", File.ReadAllText(VersionFile));
            Assert.Equal(temp, TempFiles());
        }
    }

    /// <summary>
    /// Shows the window and answers each message box: returns the status line seen with each box, marked
    /// where a button was enabled while its run was still active. After the first box <paramref name="then"/>
    /// runs and "开始更新" is clicked; at the end "关闭" closes the window. A run is bounded to a minute.
    /// </summary>
    private static List<string> Run(Action? then = null)
    {
        var seen = new List<string>();
        using var form = new UpdaterForm();
        var buttons = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToDictionary(b => b.Text);
        var status = form.Controls.OfType<Label>().Single();
        var clock = Stopwatch.StartNew();
        // A WinForms timer ticks on the UI thread, including inside the nested loop a modal
        // message box runs.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Any open form other than the updater window is taken to be a message box.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form) is { } box)
            {
                // The status is read while the box is up, before the run can change it again.
                seen.Add(status.Text + (buttons.Values.Any(b => b.Enabled) ? " (a button was enabled)" : ""));
                box.Close();
            }
            else if (clock.Elapsed > TimeSpan.FromMinutes(1))
            {
                seen.Add("timed out");
                form.Close();
            }
            else if (seen.Count > 0 && buttons["关闭"].Enabled)
            {
                // Clicks the update button only after the first box, so a second run happens just
                // once.
                if (seen.Count == 1 && then is not null)
                {
                    then();
                    buttons["开始更新"].PerformClick();
                }
                else buttons["关闭"].PerformClick();
            }
        };
        timer.Start();
        // Blocks until the window closes, either through the close button or after the timeout.
        Application.Run(form);
        return seen;
    }

    /// <summary>Publishes a zip of the given files and returns the manifest that describes it.</summary>
    private static Manifest Publish(string version, params (string Path, string Text)[] files)
    {
        var zip = Path.Combine(Release, "release.zip");
        File.Delete(zip);
        // Zip entry names use forward slashes, while the manifest keeps the backslash paths that
        // the form checks.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (path, text) in files)
                using (var writer = new StreamWriter(archive.CreateEntry(path.Replace('\\', '/')).Open()))
                    writer.Write(text);
        // Sizes are UTF-8 byte counts, so "石器" counts as 6 bytes, not 2.
        return new()
        {
            Version = version,
            Archive = new()
            {
                Size = new FileInfo(zip).Length,
                Url = new Uri(new Uri(ManifestUrl), "release.zip").ToString(),
                Sha256 = Sha256(File.ReadAllBytes(zip)),
                Files = files.Select(f => new Item { Path = f.Path, Size = Encoding.UTF8.GetByteCount(f.Text), Sha256 = Sha256(Encoding.UTF8.GetBytes(f.Text)) }).ToList(),
            },
        };
    }

    /// <summary>
    /// The web defaults give camelCase property names.
    /// </summary>
    private static void Write(Manifest manifest) =>
        File.WriteAllText(Path.Combine(Release, "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    private static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        // Yields 64 uppercase hex digits with the dashes removed, the length the invalid-hash case
        // breaks by dropping one digit.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    /// <summary>
    /// Lists the updater's temp entries, which are named with the sa- prefix.
    /// </summary>
    private static string[] TempFiles() => Directory.GetFileSystemEntries(Path.GetTempPath(), "sa-*");
}
