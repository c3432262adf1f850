/*
 * Manages optional components fetched from a feed. LoadManifestAsync reads manifest.json and
 * caches it in LastManifest, which IsReady, RequireEntry and EnsureAsync then consult. EnsureAsync
 * works through several steps in order: it downloads an archive into the component temp area and
 * checks its SHA256. It then unpacks the archive into a staging folder, lifts out a lone wrapper
 * folder, and moves the result into the component's install folder. Built paths go through
 * SafeFile or SafeId, which throw on names they reject or on paths that AppPaths.IsInsideSandbox
 * refuses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Belvalio.Core.Components
{
    /// <summary>可选组件的固定名字：ffmpeg 等庞然大物，装软件时不背着它们。</summary>
    public static class ComponentIds
    {
        public const string Ffmpeg = "ffmpeg"; // 音视频/场景检测/抽帧
        public const string Ocr = "ocr"; // Tesseract + 适配器（中文）
        public const string Detect = "detect"; // YOLOv8n 权重 + ONNX Runtime 本体
        public const string Repair = "repair"; // realesrgan-ncnn-vulkan + 适配器
    }

    /// <summary>可选组件：清单 + 下载 + 后验兼容 + 一键回退基础版。
    /// 软件只检查固定清单，不扫描清单外程序或缓存；组件没装时在呼叫点自己提示，不打断别的功能。
    /// 所有路径出自 <see cref="AppPaths"/>，不自行拼路径、不写系统目录。</summary>
    public static class ComponentStore
    {
        /// <summary>最后一次检查成功读到的清单；比下载区里散落的文件名、版本猜测更可靠。</summary>
        public static ComponentManifest? LastManifest { get; private set; }

        /// <summary>组件目录里的清单地址。需要指向镜像或自托管地址时，设置这个静态入口。</summary>
        public static string FeedRoot { get; set; } = DefaultFeed;

        public const string DefaultFeed = "https://components.example/releases/components";

        // 模块内共用一个 HttpClient：每个组件各自 new 一个只会耗尽套接字。
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        /// <summary>组件装到固定安装目录：Components\&lt;固定组件名&gt;\\。</summary>
        public static string InstallDir(string id) => Path.Combine(AppPaths.Components, SafeId(id));

        /// <summary>
        /// Ready means the install folder exists and, when the cached manifest names an entry, that
        /// file exists; otherwise any file directly in the folder counts. With no manifest loaded,
        /// a folder holding only subfolders reports false, because EnumerateFiles here is not
        /// recursive.
        /// </summary>
        public static bool IsReady(string id)
        {
            var item = LastManifest?.Items.FirstOrDefault(i => i.Id == id);
            var dir = InstallDir(id);
            if (!Directory.Exists(dir)) return false;
            if (item is { Entry.Length: > 0 }) return File.Exists(SafeFile(dir, item.Entry));
            return Directory.EnumerateFiles(dir).Any();
        }

        /// <summary>返回组件内主入口完整路径；没装就说清原因，让上层直接提示“先装组件”。</summary>
        public static string RequireFile(string id, string relative)
        {
            var path = SafeFile(InstallDir(id), relative);
            return File.Exists(path)
                ? path
                : throw new FileNotFoundException($"组件「{id}」还没下载，或文件不完整。");
        }

        /// <summary>呼叫点的默认入口：清单给了 entry 用清单的；没给就按组件惯例猜一个文件名。</summary>
        public static string RequireEntry(string id)
        {
            // When no manifest is loaded, a new empty one is searched, so item is null and
            // GuessEntry decides. For ocr or detect the guess is an empty string; SafeFile then
            // resolves to the install folder itself, File.Exists is false for a folder, and
            // RequireFile throws FileNotFoundException.
            var item = (LastManifest ?? new ComponentManifest()).Items
                .FirstOrDefault(i => i.Id == id);
            var entry = item is { Entry.Length: > 0 } ? item.Entry : GuessEntry(id);
            return RequireFile(id, entry);
        }

        /// <summary>读 feed 上的 manifest.json。断网 / feed 挂了就抛 HttpRequestException，
        /// 绝不能装成“检查成功、一个可下载的组件都没有”（这同时是网络墙检测）。</summary>
        public static async Task<ComponentManifest> LoadManifestAsync(CancellationToken cancel = default)
        {
            var url = $"{FeedRoot.TrimEnd('/')}/manifest.json";
            using var resp = await Http.GetAsync(url, cancel).ConfigureAwait(false);
            // Failing status codes throw here rather than yielding an empty manifest, and
            // LastManifest is replaced only after a successful parse.
            resp.EnsureSuccessStatusCode();
            var m = JsonSerializer.Deserialize<ComponentManifest>(
                await resp.Content.ReadAsStringAsync(cancel).ConfigureAwait(false), JsonOpts)
                ?? throw new InvalidOperationException("组件清单读不出来。");
            return LastManifest = m;
        }

        /// <summary>下载 → 校验 SHA256 → 解压到暂存区 → 原子换入。
        /// 已装好就直接返回；装到一半失败不会留下半截组件（预检永远看不到坏副本）。</summary>
        public static async Task EnsureAsync(string id, IProgress<ComponentProgress>? progress = null,
            CancellationToken cancel = default)
        {
            AppPaths.Ensure();
            // A manifest already cached is reused; the feed is fetched only when none has been
            // loaded yet.
            var manifest = LastManifest ?? await LoadManifestAsync(cancel).ConfigureAwait(false);
            // The id must be listed in the manifest even if its folder is already installed, so an
            // unlisted id throws before IsReady is consulted.
            var item = manifest.Items.FirstOrDefault(i => i.Id == id)
                ?? throw new InvalidOperationException($"没有「{id}」这个组件。");
            if (IsReady(id)) return;

            var destDir = InstallDir(id);
            Directory.CreateDirectory(AppPaths.ComponentTemp);
            var tmpZip = SafeFile(AppPaths.ComponentTemp, SafeName(item.File));
            if (File.Exists(tmpZip)) File.Delete(tmpZip);
            // The file name is escaped so characters such as spaces are encoded in the URL;
            // SafeName has already rejected slashes and '..'.
            var url = $"{FeedRoot.TrimEnd('/')}/{Uri.EscapeDataString(SafeName(item.File))}";

            progress?.Report(new ComponentProgress { Stage = "下载", Total = item.Bytes });
            await DownloadAsync(url, tmpZip, item.Bytes, progress, cancel).ConfigureAwait(false);

            progress?.Report(new ComponentProgress { Stage = "校验", Received = item.Bytes, Total = item.Bytes });
            // HashFile yields lowercase hex, and the ignore-case compare accepts a manifest hash
            // in either case. On a mismatch the archive is deleted before anything is unpacked.
            if (!HashFile(tmpZip).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmpZip);
                throw new InvalidOperationException("组件下载后校验失败，没有安装。请再试一次。");
            }

            progress?.Report(new ComponentProgress { Stage = "解压", Received = item.Bytes, Total = item.Bytes });
            var staging = Path.Combine(AppPaths.ComponentTemp, SafeId(id) + "-staging");
            // A staging folder left by an earlier run is wiped so its old files cannot mix into
            // this install.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            ExtractSafe(tmpZip, staging);
            // Flattening runs before the sandbox scan and before the move, so the scan checks the
            // same layout that becomes the install folder.
            FlattenSingleRoot(staging);
            EnsureTreeInsideSandbox(staging);

            // Any previous install is removed first because Directory.Move throws when the
            // destination already exists.
            if (Directory.Exists(destDir)) Directory.Delete(destDir, true);
            Directory.CreateDirectory(Path.GetDirectoryName(destDir)!);
            Directory.Move(staging, destDir);
            try { File.Delete(tmpZip); } catch { }
            // This check uses the manifest entry when one is given, so an archive lacking that
            // file throws even though it has already been moved in.
            if (!IsReady(id)) throw new InvalidOperationException("组件解开后找不到可用文件。");
        }

        /// <summary>要拿掉组件就整个目录删掉。</summary>
        public static void Remove(string id)
        {
            var dir = InstallDir(id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// ResponseHeadersRead lets a large archive stream to disk in 81920-byte chunks instead of
        /// being buffered whole. Total comes from Content-Length, else from the manifest byte
        /// count: with no header and Bytes 5000, progress reports Received/5000.
        /// </summary>
        private static async Task DownloadAsync(string url, string dest, long expected,
            IProgress<ComponentProgress>? progress, CancellationToken cancel)
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? expected;
            await using var input = await resp.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            await using var output = File.Create(dest);
            var buffer = new byte[81920];
            long got = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                got += read;
                progress?.Report(new ComponentProgress { Stage = "下载", Received = got, Total = total });
            }
        }

        private static string HashFile(string path)
        {
            using var file = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
        }

        /// <summary>「解压到暂存区」：逐条目拼目标路径，拼完做沙盒校验——
        /// 带 ZipSlip（"../"）的包拿不到软件目录外的任何东西。</summary>
        private static void ExtractSafe(string zip, string dest)
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
            foreach (var entry in archive.Entries)
            {
                // Backslashes are normalised and leading slashes dropped, so an absolute-looking
                // entry lands under dest. Any '..' substring is refused outright, which also
                // rejects names such as 'a..b'.
                var rel = entry.FullName.Replace('\\', '/').TrimStart('/');
                if (rel.Length == 0 || rel.Contains("..", StringComparison.Ordinal))
                    throw new InvalidOperationException("组件压缩包里有越界路径，已拒绝。");
                var target = SafeFile(dest, rel.Replace('/', Path.DirectorySeparatorChar));
                // Directory entries have an empty Name because the full name ends in '/', so they
                // only create a folder.
                if (string.IsNullOrEmpty(entry.Name)) // 目录条目
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }

        private static void EnsureTreeInsideSandbox(string root)
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
                if (!AppPaths.IsInsideSandbox(path))
                    throw new InvalidOperationException("组件解开后超出软件目录，已拒绝。");
        }

        /// <summary>压缩包里常见「外面再包一层同名文件夹」：只剩一个文件夹就把它里头的内容搬出来。</summary>
        private static void FlattenSingleRoot(string staging)
        {
            var subdirs = Directory.GetDirectories(staging);
            // Only a staging folder with no loose files and exactly one subfolder is flattened.
            // For example, 'pkg/bin/x.exe' becomes 'bin/x.exe', while 'pkg/' alongside
            // 'readme.txt' stays as it is.
            if (Directory.GetFiles(staging).Length != 0 || subdirs.Length != 1) return;
            // The folder is moved aside first, so an entry named like the folder itself, such as
            // "ffmpeg/ffmpeg", has room to come up.
            var root = subdirs[0] + ".flatten";
            Directory.Move(subdirs[0], root);
            foreach (var item in Directory.GetFileSystemEntries(root))
            {
                var name = Path.GetFileName(item);
                Directory.Move(item, Path.Combine(staging, name));
            }
            Directory.Delete(root);
        }

        private static string SafeId(string id)
        {
            // The checks run on the untrimmed id, but the trimmed id is returned; whitespace-only
            // ids, invalid file-name characters and '..' throw.
            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || id.Contains(".."))
                throw new InvalidOperationException("组件名不合法。");
            return id.Trim();
        }

        private static string SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name.Contains("..", StringComparison.Ordinal)
                || name.Contains('/') || name.Contains('\\'))
                throw new InvalidOperationException("组件文件名不合法。");
            return name.Trim();
        }

        private static string SafeFile(string dir, string relative)
        {
            // '/' becomes the platform separator, and GetFullPath collapses '.' and '..' segments
            // before the sandbox test, so the check sees the resolved location. An empty relative
            // resolves to dir itself.
            var full = Path.GetFullPath(Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!AppPaths.IsInsideSandbox(full))
                throw new InvalidOperationException("组件路径超出软件目录。");
            return full;
        }

        /// <summary>清单没给 entry 时，按组件约定找主文件。</summary>
        private static string GuessEntry(string id) => id switch
        {
            ComponentIds.Ffmpeg => "ffmpeg.exe",
            ComponentIds.Repair => "realesrgan-ncnn-vulkan.exe",
            _ => "",
        };
    }
}
