/*
 * Applies a zipped release or patch package to an installed client or server product. Start
 * validates the package in-process, writes an embedded PowerShell script to a local app-data
 * folder and launches it hidden in its own process. The script waits for the calling process to
 * exit, extracts the package into a temporary stage and copies files over the install directory,
 * backing up each replaced file and skipping protected data paths, then restarts the given
 * executable. CombinePatchPackages folds an ordered chain of patch packages into one package
 * spanning the whole version range. ReadPatchManifest serves both paths: it checks product,
 * versions, per-file size and SHA-256, and that the archive holds exactly the declared files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace IntegratedManagement.Shared;

public static class SoftwareUpdateInstaller
{
    /// <summary>
    /// The script runs in its own process so it can overwrite files the caller holds open. It waits
    /// up to 180 seconds for ParentPid to exit and re-checks entry paths for rooted or '..'
    /// segments. Protected file and directory paths are matched by case-insensitive prefix. Every
    /// copied relative path is recorded, so a mid-copy failure restores backed-up files or deletes
    /// newly added ones before rethrowing. Any failure, including one before copying, is only
    /// appended to the error log and no restart happens. The timestamped backup folder is kept
    /// after success.
    /// </summary>
    private const string UpdaterScript = """
        param([string]$PackagePath,[string]$InstallDir,[int]$ParentPid,[string]$Product,[string]$RestartExecutable,[string]$RestartArguments)
        $ErrorActionPreference = 'Stop'
        $backup = Join-Path $env:LOCALAPPDATA (Join-Path 'Quanobex\UpdateBackups' ($Product + '-' + (Get-Date -Format 'yyyyMMdd-HHmmss')))
        $stage = Join-Path $env:TEMP ('QuanobexUpdate-' + [guid]::NewGuid().ToString('N'))
        $failureLog = Join-Path $env:LOCALAPPDATA 'Quanobex\software-update-error.log'
        try {
            $parent = Get-Process -Id $ParentPid -ErrorAction SilentlyContinue
            if ($parent) { Wait-Process -Id $ParentPid -Timeout 180 }
            if (Get-Process -Id $ParentPid -ErrorAction SilentlyContinue) { throw '原程序未能在 180 秒内退出。' }
            if (-not (Test-Path -LiteralPath $PackagePath -PathType Leaf)) { throw '更新压缩包不存在。' }
            Add-Type -AssemblyName System.IO.Compression.FileSystem
            $archive = [System.IO.Compression.ZipFile]::OpenRead($PackagePath)
            try {
                foreach ($entry in $archive.Entries) {
                    $relative = $entry.FullName.Replace('/', '\')
                    if ([IO.Path]::IsPathRooted($relative) -or ($relative -split '\\' | Where-Object { $_ -eq '..' })) { throw '压缩包包含不安全的路径。' }
                }
            } finally { $archive.Dispose() }
            New-Item -ItemType Directory -Force -Path $stage,$backup | Out-Null
            [System.IO.Compression.ZipFile]::ExtractToDirectory($PackagePath, $stage)
            $expectedExe = if ($Product -eq 'client') { 'IntegratedManagement.Client.exe' } else { 'IntegratedManagement.Server.exe' }
            if (-not (Test-Path -LiteralPath (Join-Path $stage $expectedExe) -PathType Leaf)) { throw "发布包根目录缺少 $expectedExe。" }
            $protectedFiles = @('Service\external-access.bin','Service\frp\client.toml','Service\xiaogpt\config.yaml')
            $protectedDirectories = @('logs\','storage\','wwwroot\uploads\','Service\mysql\data\','Service\data-protection-keys\')
            $copied = [System.Collections.Generic.List[string]]::new()
            try {
                foreach ($file in Get-ChildItem -LiteralPath $stage -Recurse -File) {
                    $relative = $file.FullName.Substring($stage.Length).TrimStart('\')
                    if ($relative -ieq 'update-manifest.json') { continue }
                    if ($protectedFiles -contains $relative -or ($protectedDirectories | Where-Object { $relative.StartsWith($_,[StringComparison]::OrdinalIgnoreCase) })) { continue }
                    $target = Join-Path $InstallDir $relative
                    $saved = Join-Path $backup $relative
                    if (Test-Path -LiteralPath $target -PathType Leaf) {
                        New-Item -ItemType Directory -Force -Path (Split-Path -Parent $saved) | Out-Null
                        Copy-Item -LiteralPath $target -Destination $saved -Force
                    }
                    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $target) | Out-Null
                    Copy-Item -LiteralPath $file.FullName -Destination $target -Force
                    $copied.Add($relative)
                }
            } catch {
                foreach ($relative in $copied) {
                    $saved = Join-Path $backup $relative
                    if (Test-Path -LiteralPath $saved -PathType Leaf) { Copy-Item -LiteralPath $saved -Destination (Join-Path $InstallDir $relative) -Force }
                    else { Remove-Item -LiteralPath (Join-Path $InstallDir $relative) -Force -ErrorAction SilentlyContinue }
                }
                throw
            }
            if (-not (Test-Path -LiteralPath $RestartExecutable -PathType Leaf)) { throw '更新后的启动程序不存在。' }
            if ([string]::IsNullOrWhiteSpace($RestartArguments)) { Start-Process -FilePath $RestartExecutable -WorkingDirectory $InstallDir }
            else { Start-Process -FilePath $RestartExecutable -WorkingDirectory $InstallDir -ArgumentList $RestartArguments }
            Remove-Item -LiteralPath $PackagePath -Force -ErrorAction SilentlyContinue
            Remove-Item -LiteralPath $stage -Recurse -Force -ErrorAction SilentlyContinue
        } catch {
            New-Item -ItemType Directory -Force -Path (Split-Path -Parent $failureLog) | Out-Null
            Add-Content -LiteralPath $failureLog -Value "[$(Get-Date -Format o)] $($_.Exception.Message)"
        }
        """;

    /// <summary>
    /// Returns as soon as PowerShell has started and never observes the script's outcome. The
    /// script then blocks on parentProcessId until that process exits. expectedFromVersion and
    /// expectedVersion only take effect when the package contains patch-manifest.json.
    /// </summary>
    public static void Start(
        string packagePath,
        string installDirectory,
        string product,
        int parentProcessId,
        string restartExecutable,
        string restartArguments = "",
        string? expectedFromVersion = null,
        string? expectedVersion = null)
    {
        // Must be exactly "client" or "server", because the script picks the executable it
        // requires at the stage root from this value.
        if (product is not "client" and not "server")
        {
            throw new ArgumentOutOfRangeException(nameof(product));
        }

        if (!File.Exists(packagePath))
        {
            throw new FileNotFoundException("找不到更新压缩包。", packagePath);
        }

        // Runs before anything is written or launched, so a bad package throws to the caller here
        // instead of ending up only in the script's log file.
        ValidateUpdatePackage(packagePath, product, expectedFromVersion, expectedVersion);
        var workDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quanobex", "Updater");
        Directory.CreateDirectory(workDirectory);
        var scriptPath = Path.Combine(workDirectory, "apply-update.ps1");
        // The script is rewritten at the same fixed path on every call, without a byte-order mark.
        File.WriteAllText(scriptPath, UpdaterScript, new System.Text.UTF8Encoding(false));
        var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Uses the full path under the Windows directory rather than resolving powershell.exe
        // through PATH.
        var powerShell = Path.Combine(
            windowsDirectory,
            "System32",
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");
        if (!File.Exists(powerShell))
        {
            throw new FileNotFoundException("找不到系统 PowerShell，无法启动独立更新程序。", powerShell);
        }

        // UseShellExecute must be false for ArgumentList to be used. ArgumentList quotes each item
        // on its own, so paths containing spaces reach the script's parameters intact.
        var startInfo = new ProcessStartInfo(powerShell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = workDirectory
        };
        // -NoProfile keeps user profile scripts out of the run. -ExecutionPolicy Bypass applies
        // only to this process and lets the freshly written script run.
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-File");
        startInfo.ArgumentList.Add(scriptPath);
        startInfo.ArgumentList.Add("-PackagePath");
        // Full paths are passed because the script runs with workDirectory as its current
        // directory, where a relative path from the caller would resolve elsewhere.
        startInfo.ArgumentList.Add(Path.GetFullPath(packagePath));
        startInfo.ArgumentList.Add("-InstallDir");
        startInfo.ArgumentList.Add(Path.GetFullPath(installDirectory));
        startInfo.ArgumentList.Add("-ParentPid");
        startInfo.ArgumentList.Add(parentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("-Product");
        startInfo.ArgumentList.Add(product);
        startInfo.ArgumentList.Add("-RestartExecutable");
        startInfo.ArgumentList.Add(Path.GetFullPath(restartExecutable));
        startInfo.ArgumentList.Add("-RestartArguments");
        // An empty string is still passed as an argument. The script's IsNullOrWhiteSpace check
        // then starts the executable without -ArgumentList.
        startInfo.ArgumentList.Add(restartArguments);
        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("无法启动独立更新程序。当前安装目录可能需要管理员权限，请手动下载并解压发布包。");
        }
    }

    /// <summary>
    /// packagePaths must be in chain order: the first patch's fromVersion equals fromVersion, and
    /// each later one starts at the previous one's version. A later patch overwrites same-path
    /// files from earlier ones. Example: 1.0→1.1 touches a.dll and b.dll, then 1.1→1.2 touches
    /// b.dll; the result holds a.dll from the first, b.dll from the second and a 1.0→1.2 manifest.
    /// </summary>
    public static void CombinePatchPackages(
        IReadOnlyList<string> packagePaths,
        string product,
        string fromVersion,
        string targetVersion,
        string destinationPath)
    {
        if (packagePaths.Count == 0)
        {
            throw new InvalidDataException("缺少补丁链。");
        }

        // A GUID-named temp folder keeps concurrent calls apart. The finally block deletes it on
        // success and failure alike.
        var work = Path.Combine(Path.GetTempPath(), "QuanobexPatch-" + Guid.NewGuid().ToString("N"));
        var mergedFiles = Path.Combine(work, "files");
        Directory.CreateDirectory(mergedFiles);
        try
        {
            var currentVersion = fromVersion;
            foreach (var packagePath in packagePaths)
            {
                using var archive = ZipFile.OpenRead(packagePath);
                // No target version is imposed per step. Chaining is enforced only through
                // currentVersion, and the last step's version is compared with targetVersion
                // afterwards.
                var manifest = ReadPatchManifest(archive, product, currentVersion, null);
                foreach (var file in manifest.Files)
                {
                    // Zip entry names use forward slashes, so manifest paths are converted before
                    // lookup.
                    var entry = archive.GetEntry(file.Path.Replace('\\', '/'))
                        ?? throw new InvalidDataException("补丁清单中的文件缺失：" + file.Path + "。");
                    // Manifest paths are untrusted, so they are resolved to a location that must
                    // stay inside mergedFiles.
                    var destination = ResolveSafeChildPath(mergedFiles, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    using var source = entry.Open();
                    // FileMode.Create truncates any copy left by an earlier patch in the chain, so
                    // the newest version of a file wins.
                    using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                    source.CopyTo(output);
                }

                currentVersion = manifest.Version;
            }

            // Ordinal comparison, so "1.2" and "1.2.0" count as different versions.
            if (!string.Equals(currentVersion, targetVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("补丁链最终版本不匹配。");
            }

            // Hashes and sizes are recomputed from the merged files rather than copied from the
            // input manifests. Paths use forward slashes and are sorted case-insensitively so the
            // manifest order is stable.
            var mergedFilesResult = Directory.GetFiles(mergedFiles, "*", SearchOption.AllDirectories)
                .Select(file =>
                {
                    using var stream = File.OpenRead(file);
                    using var sha256 = SHA256.Create();
                    return new PatchFile(
                        Path.GetRelativePath(mergedFiles, file).Replace('\\', '/'),
                        Convert.ToHexString(sha256.ComputeHash(stream)),
                        stream.Length);
                })
                .OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Web defaults produce camelCase names. PatchFile therefore serializes as path, sha256
            // and size, the same property names ReadPatchManifest reads back.
            var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(
                new { product, fromVersion, version = targetVersion, files = mergedFilesResult },
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
            // The manifest entry is written first, then one entry per merged file.
            using var package = ZipFile.Open(destinationPath, ZipArchiveMode.Create);
            using (var manifestEntry = package.CreateEntry("patch-manifest.json", CompressionLevel.Optimal).Open())
            {
                manifestEntry.Write(manifestBytes);
            }

            foreach (var file in Directory.GetFiles(mergedFiles, "*", SearchOption.AllDirectories))
            {
                // Entry names are built the same way as the manifest paths, so the SetEquals check
                // in ReadPatchManifest matches them when this package is later validated.
                var relativePath = Path.GetRelativePath(mergedFiles, file).Replace('\\', '/');
                package.CreateEntryFromFile(file, relativePath, CompressionLevel.Optimal);
            }
        }
        finally
        {
            if (Directory.Exists(work))
            {
                Directory.Delete(work, recursive: true);
            }
        }
    }

    /// <summary>
    /// Every package, full or patch, must have the product executable as an entry at the archive
    /// root. That is why a patch passed to Start must include it.
    /// </summary>
    private static void ValidateUpdatePackage(string packagePath, string product, string? expectedFromVersion, string? expectedVersion)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count == 0)
        {
            throw new InvalidDataException("更新压缩包为空。");
        }

        foreach (var entry in archive.Entries)
        {
            var normalizedName = entry.FullName.Replace('\\', '/');
            var parts = normalizedName.Split('/');
            // Backslashes are normalized first, so rooted names and "." or ".." segments are
            // caught whichever separator the archive used.
            if (Path.IsPathRooted(normalizedName) || parts.Any(part => part is ".." or "."))
            {
                throw new InvalidDataException("更新压缩包包含不安全路径。");
            }
        }

        var expected = product == "client" ? "IntegratedManagement.Client.exe" : "IntegratedManagement.Server.exe";
        // Requires an exact full-name match, so the executable inside a subfolder does not satisfy
        // the check.
        if (!archive.Entries.Any(entry => string.Equals(
            entry.FullName.Replace('\\', '/'),
            expected,
            StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("更新包根目录缺少 " + expected + "。");
        }

        // Without a manifest the archive is treated as a full release, and both expected-version
        // arguments are ignored.
        if (archive.GetEntry("patch-manifest.json") is not null)
        {
            ReadPatchManifest(archive, product, expectedFromVersion, expectedVersion);
        }
    }

    /// <summary>
    /// Returns only after every declared file has been found, size-checked and hashed. GetProperty
    /// and GetInt64 throw on a missing or mistyped field, so a malformed manifest fails here as
    /// well.
    /// </summary>
    private static PatchManifest ReadPatchManifest(
        ZipArchive archive,
        string product,
        string? expectedFromVersion,
        string? expectedVersion)
    {
        using var manifestStream = (archive.GetEntry("patch-manifest.json")
            ?? throw new InvalidDataException("更新包缺少补丁清单。")).Open();
        using var document = JsonDocument.Parse(manifestStream);
        var root = document.RootElement;
        var productName = root.GetProperty("product").GetString() ?? string.Empty;
        var fromVersion = root.GetProperty("fromVersion").GetString() ?? string.Empty;
        var version = root.GetProperty("version").GetString() ?? string.Empty;
        var files = root.GetProperty("files").EnumerateArray().Select(file => new PatchFile(
            file.GetProperty("path").GetString() ?? string.Empty,
            file.GetProperty("sha256").GetString() ?? string.Empty,
            file.GetProperty("size").GetInt64())).ToArray();
        // Product must match exactly. An empty versions field or an empty files array makes the
        // manifest invalid.
        if (!string.Equals(productName, product, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(fromVersion) ||
            string.IsNullOrWhiteSpace(version) ||
            files.Length == 0)
        {
            throw new InvalidDataException("补丁清单无效。");
        }

        if (expectedFromVersion is not null &&
            !string.Equals(fromVersion, expectedFromVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("补丁基准版本 " + fromVersion + " 不匹配当前版本 " + expectedFromVersion + "。");
        }

        if (expectedVersion is not null &&
            !string.Equals(version, expectedVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("补丁目标版本 " + version + " 与服务器版本 " + expectedVersion + " 不匹配。");
        }

        // Paths are keyed case-insensitively, so "A.dll" and "a.dll" both listed count as a
        // duplicate. Only the SHA-256 length is checked here: 64 hex characters for 32 bytes. The
        // content is compared below.
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var normalized = NormalizeRelative(file.Path);
            if (!declared.Add(normalized) || file.Size < 0 || file.Sha256.Length != 64)
            {
                throw new InvalidDataException("补丁清单中的文件信息无效。");
            }

            var entry = archive.GetEntry(normalized.Replace('\\', '/'))
                ?? throw new InvalidDataException("补丁清单中的文件缺失：" + normalized + "。");
            // Uncompressed length is compared before hashing, so a size mismatch fails without
            // reading the entry.
            if (entry.Length != file.Size)
            {
                throw new InvalidDataException("补丁文件大小不匹配：" + normalized);
            }

            using var stream = entry.Open();
            using var sha256 = SHA256.Create();
            var actual = Convert.ToHexString(sha256.ComputeHash(stream));
            // Convert.ToHexString yields uppercase, so the comparison ignores case to accept
            // lowercase hashes in the manifest.
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("补丁文件 SHA256 不匹配：" + normalized);
            }
        }

        // Directory entries have an empty Name and are skipped. Every remaining entry name also
        // goes through NormalizeRelative, which throws on unsafe names.
        var packageFiles = archive.Entries
            .Where(entry => !string.IsNullOrEmpty(entry.Name))
            .Select(entry => NormalizeRelative(entry.FullName))
            .Where(path => !string.Equals(path, "patch-manifest.json", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Fails on undeclared extra entries as well as missing ones. As a result, the root
        // executable required by ValidateUpdatePackage must also be listed in the manifest.
        if (!packageFiles.SetEquals(declared))
        {
            throw new InvalidDataException("补丁包文件列表与清单不一致。");
        }

        return new PatchManifest(version, files);
    }

    /// <summary>
    /// Converts to backslashes and rejects blank paths, rooted paths, any colon, and empty, "." or
    /// ".." segments. Example: "sub/a.dll" becomes "sub\a.dll", while "sub//a.dll" yields an empty
    /// segment and throws.
    /// </summary>
    private static string NormalizeRelative(string path)
    {
        var normalized = path.Replace('/', '\\');
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(normalized) ||
            normalized.Split('\\').Any(part => part is "" or "." or "..") || normalized.Contains(':'))
        {
            throw new InvalidDataException("补丁清单包含不安全路径。");
        }

        return normalized;
    }

    /// <summary>
    /// A second guard after NormalizeRelative: the resolved full path must start with the root plus
    /// a separator. That way a root such as ...\files does not accept a sibling such as
    /// ...\files2\x.
    /// </summary>
    private static string ResolveSafeChildPath(string root, string relativePath)
    {
        var normalized = NormalizeRelative(relativePath);
        var destination = Path.GetFullPath(Path.Combine(root, normalized));
        var rootWithSeparator = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        if (!destination.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("补丁路径逃逸目标目录。");
        }

        return destination;
    }

    /// <summary>
    /// Path is as written in the manifest, Sha256 is hex text, and Size is the uncompressed byte
    /// count.
    /// </summary>
    private sealed record PatchFile(string Path, string Sha256, long Size);
    /// <summary>
    /// Only the target version and files are kept. Product and fromVersion are checked in
    /// ReadPatchManifest and then dropped.
    /// </summary>
    private sealed record PatchManifest(string Version, PatchFile[] Files);
}
