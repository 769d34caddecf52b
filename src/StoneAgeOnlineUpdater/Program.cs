/*
 * Updates the game files from an online JSON manifest. UpdateAsync runs the whole sequence, both
 * when the form is first shown and when the update button is clicked. It validates the manifest
 * and skips the update if the local version file already holds the same version. Otherwise
 * Download fetches the archive in four parallel range requests and checks its SHA-256. Extract
 * then verifies each listed file in a temp staging folder before any file is moved into the
 * application directory. Temporary files are removed in finally.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace StoneAgeOnlineUpdater;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Must run before the first control is created, so styles apply to the whole form.
        ApplicationConfiguration.Initialize();
        Application.Run(new UpdaterForm());
    }
}

internal sealed class UpdaterForm : Form
{
    /// <summary>
    /// 更新清单的唯一地址。
    /// </summary>
    private const string ManifestUrl = "https://updates.example/releases/windows/stoneage2.5/manifest.json";
    private readonly Label status = new() { AutoSize = false, Dock = DockStyle.Top, Height = 46, TextAlign = ContentAlignment.MiddleLeft, Padding = new(14, 4, 14, 4) };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Top, Height = 24, Style = ProgressBarStyle.Marquee };
    private readonly Button update = new() { Text = "开始更新", Width = 110, Height = 32 };
    private readonly Button close = new() { Text = "关闭", Width = 80, Height = 32 };
    /// <summary>
    /// An infinite timeout keeps large archive downloads from being cut off by HttpClient's default
    /// 100-second limit.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public UpdaterForm()
    {
        Text = "石器时代 2.5 在线更新器";
        ClientSize = new(490, 135);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new(10), Controls = { close, update } });
        Controls.Add(progress);
        Controls.Add(status);
        status.Text = "正在自动检查 updates.example 更新…";
        close.Click += (_, _) => Close();
        update.Click += async (_, _) => await UpdateAsync();
        // Starts disabled; the finally block of the automatic first run enables it.
        update.Enabled = false;
        // Shown fires after the window first appears, so the check starts without user action.
        Shown += async (_, _) => await UpdateAsync();
    }

    private async Task UpdateAsync()
    {
        // Both buttons stay disabled during a run, so runs cannot overlap and the window cannot be
        // closed mid-update.
        update.Enabled = close.Enabled = false;
        // zip and stage stay null until created, so finally deletes only what this run made.
        string? zip = null;
        string? stage = null;
        try
        {
            status.Text = "正在读取更新清单…";
            using var response = await http.GetAsync(ManifestUrl);
            if (!response.IsSuccessStatusCode)
                throw new InvalidDataException($"更新清单请求失败（HTTP {(int)response.StatusCode}）。");
            // A missing or non-JSON content type, such as an HTML error page, is rejected before
            // parsing.
            if (response.Content.Headers.ContentType?.MediaType?.Equals("application/json", StringComparison.OrdinalIgnoreCase) != true)
                throw new InvalidDataException("更新服务器尚未发布 JSON 更新清单，请联系管理员配置 Cloudflare 下载路径。");
            var manifest = await response.Content.ReadFromJsonAsync<Manifest>() ?? throw new InvalidDataException("更新清单格式错误。");
            Validate(manifest);
            var root = AppContext.BaseDirectory;
            var versionFile = Path.Combine(root, "OnlineUpdater.version");
            // Trimmed exact string equality; any other value, older or newer, triggers a download.
            if (File.Exists(versionFile) && File.ReadAllText(versionFile).Trim() == manifest.Version) { Done("当前已是最新版本。"); return; }
            zip = Path.Combine(Path.GetTempPath(), $"sa-{Guid.NewGuid():N}.zip");
            await Download(manifest.Archive, zip);
            if (!Hash(zip, manifest.Archive.Sha256)) throw new InvalidDataException("压缩包校验失败，请重试。");
            stage = Path.Combine(Path.GetTempPath(), $"sa-stage-{Guid.NewGuid():N}");
            Directory.CreateDirectory(stage);
            // Only entries listed in the manifest are extracted; other archive entries are
            // ignored.
            Extract(zip, stage, manifest.Archive.Files);
            // These moves start only after every file has passed the size and hash checks in
            // Extract.
            foreach (var item in manifest.Archive.Files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, item.Path))!);
                File.Move(Path.Combine(stage, item.Path), Path.Combine(root, item.Path), true);
            }
            // Written last, so a failed run keeps the old version and the next run tries again.
            File.WriteAllText(versionFile, manifest.Version);
            Done(manifest.Archive.Files.Count == 0 ? "版本登记完成：当前没有需要下载的文件。" : "更新完成，请启动游戏。");
        }
        catch (Exception ex)
        {
            status.Text = "更新失败：" + ex.Message;
            MessageBox.Show(this, "更新失败，原游戏文件未被不完整覆盖。\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            if (zip is not null && File.Exists(zip)) File.Delete(zip);
            if (stage is not null && Directory.Exists(stage)) Directory.Delete(stage, true);
            // Download switched the bar to Continuous; this restores the idle marquee.
            progress.Style = ProgressBarStyle.Marquee;
            update.Enabled = close.Enabled = true;
        }
    }

    /// <summary>
    /// Splits the archive into four contiguous byte ranges by integer division; for Size 10 they
    /// are 0-1, 2-4, 5-6 and 7-9.
    /// </summary>
    private async Task Download(Archive a, string output)
    {
        status.Text = "正在以 4 线程下载更新压缩包…";
        progress.Style = ProgressBarStyle.Continuous;
        progress.Maximum = 1000;
        progress.Value = 0;
        // CreateNew fails if the file exists, which the GUID name makes unlikely.
        using var handle = File.OpenHandle(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileOptions.Asynchronous);
        // Preallocating the full length lets each task write at its own offset independently.
        RandomAccess.SetLength(handle, a.Size);
        // Shared by all four tasks and updated only through Interlocked.Add.
        var done = 0L;
        await Task.WhenAll(Enumerable.Range(0, 4).Select(async i =>
        {
            var start = a.Size * i / 4;
            var end = a.Size * (i + 1) / 4 - 1;
            using var req = new HttpRequestMessage(HttpMethod.Get, a.Url);
            req.Headers.Range = new(start, end);
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            // A plain 200 response with the whole file is rejected; each part must be 206.
            if (res.StatusCode != HttpStatusCode.PartialContent) throw new InvalidDataException("服务器不支持多线程 Range 下载。");
            using var s = await res.Content.ReadAsStreamAsync();
            var buffer = new byte[1024 * 1024];
            var offset = start;
            while (await s.ReadAsync(buffer) is > 0 and var n)
            {
                await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, n), offset);
                offset += n;
                var total = Interlocked.Add(ref done, n);
                // Posted to the UI thread; progress is scaled to 0-1000, so 5 MB of 20 MB gives
                // 250.
                BeginInvoke(() => progress.Value = (int)Math.Min(1000, total * 1000 / a.Size));
            }
            // Each part must have supplied exactly end - start + 1 bytes.
            if (offset != end + 1) throw new InvalidDataException("压缩包长度不正确。");
        }));
    }

    private static void Extract(string zip, string stage, List<Item> files)
    {
        using var arch = ZipFile.OpenRead(zip);
        foreach (var f in files)
        {
            // Zip entry names use forward slashes, so manifest backslashes are converted.
            var e = arch.GetEntry(f.Path.Replace('\\', '/')) ?? throw new InvalidDataException("压缩包缺少 " + f.Path + "。");
            var output = Path.GetFullPath(Path.Combine(stage, f.Path));
            // Rejects any path that resolves outside the staging folder.
            if (!output.StartsWith(Path.GetFullPath(stage), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("压缩包路径无效。");
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            e.ExtractToFile(output, true);
            if (!Matches(output, f)) throw new InvalidDataException("解压后的 " + f.Path + " 校验失败。");
        }
    }

    private void Done(string s)
    {
        status.Text = s;
        MessageBox.Show(this, s, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Checks existence, then length, then the hash; it stops at the first failure.
    /// </summary>
    private static bool Matches(string p, Item f) => File.Exists(p) && new FileInfo(p).Length == f.Size && Hash(p, f.Sha256);

    private static bool Hash(string p, string expected)
    {
        using var s = File.OpenRead(p);
        // ToHexString gives uppercase hex, so the comparison ignores case.
        return string.Equals(Convert.ToHexString(SHA256.HashData(s)), expected, StringComparison.OrdinalIgnoreCase);
    }

    private static void Validate(Manifest m)
    {
        // Requires a positive size, a 64-character hash and an absolute HTTPS URL.
        if (m.Archive is null || m.Archive.Size <= 0 || m.Archive.Sha256.Length != 64 || !Uri.TryCreate(m.Archive.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("更新清单无效。");
        // Each path must be non-blank and relative with no "..", and each size non-negative.
        foreach (var f in m.Archive.Files)
            if (string.IsNullOrWhiteSpace(f.Path) || Path.IsPathRooted(f.Path) || f.Path.Contains("..") || f.Size < 0 || f.Sha256.Length != 64)
                throw new InvalidDataException("更新清单含有不安全的文件路径。");
    }
}

/// <summary>
/// Bound by ReadFromJsonAsync with web defaults, which match property names without case.
/// </summary>
internal sealed class Manifest { public string Version { get; set; } = ""; public Archive Archive { get; set; } = new(); }
internal sealed class Archive { public long Size { get; set; } public string Url { get; set; } = ""; public string Sha256 { get; set; } = ""; public List<Item> Files { get; set; } = []; }
internal sealed class Item { public string Path { get; set; } = ""; public long Size { get; set; } public string Sha256 { get; set; } = ""; }
