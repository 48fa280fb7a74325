/*
 * Handles the installer's file and process work: checking a local install directory, copying a
 * payload stream to disk while hashing it, re-hashing an existing payload, running the payload
 * silently and waiting for its exit code, reading the installed executable's version, and removing
 * the temporary extraction folder. ValidatePath is the shared check that NativeArguments,
 * VerifyInstalled and InstallOptions.Parse all call. Hashes are compared as lowercase hex without
 * separators, so expected hashes must use that form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace UpShowInstaller;

internal static class InstallerCore
{
    internal const string AppExe = "映序 UpShow.exe";
    internal const string RegistryPath = @"Software\3202cc8a-41fd-5887-90ce-b79aa1a686c5";

    internal static string ValidatePath(string path)
    {
        // Quotes, CR, LF and NUL are refused because NativeArguments appends the directory
        // unquoted to a command line.
        if (string.IsNullOrWhiteSpace(path) || path != path.Trim() || path.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0)
            throw new ArgumentException("请选择有效的本机安装位置。");
        // Only drive-letter paths such as "C:\Apps" pass. UNC and relative paths fail because
        // path[1] must be ':'.
        if (path.Length < 4 || !char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\')
            throw new ArgumentException("安装位置需要是本机磁盘上的完整目录。");
        // IndexOf(':', 2) finds any colon after the drive letter.
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.IndexOf(':', 2) >= 0)
            throw new ArgumentException("安装目录包含不能使用的字符。");
        // Validate raw user segments before canonicalization can accept names that
        // Windows itself cannot create, such as a trailing dot or space.
        var rawRelative = path.Substring(3);
        foreach (var part in rawRelative.Split('\\'))
            if (part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("安装目录包含不能使用的字符。");
        // GetFullPath resolves "." and ".." segments, so the segment check runs again on its
        // result. TrimEnd makes "C:\Apps\" and "C:\Apps" alike.
        var full = Path.GetFullPath(path).TrimEnd('\\');
        // Anything that resolves to a drive root is refused, because after trimming it is just
        // "C:" at two characters.
        if (full.Length <= 3) throw new ArgumentException("请选择具体的文件夹，不要直接安装到磁盘根目录。");
        var relative = full.Substring(3);
        foreach (var part in relative.Split('\\'))
        {
            if (part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("安装目录包含不能使用的字符。");
        }
        // Walks from the target up to the drive root and refuses any existing directory that is a
        // reparse point. Ancestors not created yet are skipped, and GetDirectoryName of the root
        // returns null, which ends the loop.
        for (var portion = full; !string.IsNullOrEmpty(portion); portion = Path.GetDirectoryName(portion))
        {
            if (Directory.Exists(portion) && (File.GetAttributes(portion) & FileAttributes.ReparsePoint) != 0)
                throw new ArgumentException("请选择普通目录，不要使用目录链接。");
        }
        return full;
    }

    /// <summary>
    /// Builds the payload's command line in the layout Parse accepts, with the revalidated
    /// directory last and unquoted.
    /// </summary>
    internal static string NativeArguments(InstallOptions options)
    {
        var directory = ValidatePath(options.Directory);
        return "/S " + (options.AllUsers ? "/allusers" : "/currentuser") +
               (options.NoDesktopShortcut ? " --no-desktop-shortcut" : "") +
               (options.Updated ? " --updated" : "") + " /D=" + directory;
    }

    internal static async Task ExtractAsync(Stream input, string file, string expectedHash, Action<long, long>? progress)
    {
        using var sha = SHA256.Create();
        // CreateNew throws if the file already exists, so an existing file is never overwritten.
        using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
        var buffer = new byte[128 * 1024];
        // input.Length is read up front, so the stream must support Length.
        var total = input.Length;
        long copied = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await output.WriteAsync(buffer, 0, read);
            // The same bytes just written are hashed, so the digest describes exactly what went to
            // disk.
            sha.TransformBlock(buffer, 0, read, buffer, 0);
            copied += read;
            progress?.Invoke(copied, total);
        }
        sha.TransformFinalBlock(new byte[0], 0, 0);
        var actual = BitConverter.ToString(sha.Hash!).Replace("-", "").ToLowerInvariant();
        // copied != total catches a stream that ended early or delivered more than its stated
        // length.
        if (actual != expectedHash || copied != total)
            throw new InvalidDataException("安装包校验失败，请重新下载完整安装包。");
        // Flushing happens only after the hash and length checks pass.
        await output.FlushAsync();
    }

    internal static async Task VerifyPayloadAsync(string file, string expectedHash, Action<long, long>? progress = null)
    {
        // FileShare.Read lets others read the file but not write to it while it is hashed. Unlike
        // ExtractAsync, only the hash is compared.
        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
        using var sha = SHA256.Create();
        var buffer = new byte[128 * 1024];
        var total = input.Length;
        long checkedBytes = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            sha.TransformBlock(buffer, 0, read, buffer, 0);
            checkedBytes += read;
            progress?.Invoke(checkedBytes, total);
        }
        sha.TransformFinalBlock(new byte[0], 0, 0);
        if (BitConverter.ToString(sha.Hash!).Replace("-", "").ToLowerInvariant() != expectedHash)
            throw new InvalidDataException("安装文件校验失败，请重新下载完整安装包。");
    }

    internal static bool IsAppRunning()
    {
        // Process names carry no ".exe", so the extension is stripped before matching.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppExe));
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            // Every Process object returned is disposed, whatever the count.
            foreach (var process in processes) process.Dispose();
        }
    }

    internal static int RunNative(string payload, InstallOptions options, Func<bool>? isAppRunning = null)
    {
        // The optional delegate replaces the real running-process check.
        var appRunning = isAppRunning ?? IsAppRunning;
        if (appRunning()) throw new IOException("请先保存项目并退出映序，再继续安装。安装器不会强制关闭软件。");
        var startInfo = new ProcessStartInfo(payload, NativeArguments(options)) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(payload)! };
        // The "runas" verb asks Windows for elevation, and it only takes effect because
        // UseShellExecute is true.
        if (options.AllUsers) startInfo.Verb = "runas";
        using var process = Process.Start(startInfo);
        if (process == null) throw new IOException("无法启动安装程序。");
        // Blocks until the payload exits and returns its exit code unchanged.
        process.WaitForExit();
        return process.ExitCode;
    }

    internal static bool VerifyInstalled(string path, string version)
    {
        var target = Path.Combine(ValidatePath(path), AppExe);
        if (!File.Exists(target)) return false;
        var productVersion = FileVersionInfo.GetVersionInfo(target).ProductVersion;
        return productVersion == version || productVersion == version + ".0";
    }

    internal static void Cleanup(string tempDirectory, string payload)
    {
        // The trailing backslash stops a sibling such as "Temp2" from matching the temp prefix.
        var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\";
        var target = Path.GetFullPath(tempDirectory).TrimEnd('\\');
        // The folder name must be "UpShow-Installer-" plus exactly 32 characters, otherwise
        // nothing is deleted.
        if (!target.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(target).Length != "UpShow-Installer-".Length + 32 ||
            !Path.GetFileName(target).StartsWith("UpShow-Installer-", StringComparison.Ordinal)) return;
        var random = Path.GetFileName(target).Substring("UpShow-Installer-".Length);
        // Format "N" requires 32 hex digits with no hyphens.
        if (!Guid.TryParseExact(random, "N", out _)) return;
        // Never recurse through a changed path or a reparse point.
        if (!Directory.Exists(target) || (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) return;
        // Only a payload named "payload.exe" directly inside that folder is accepted.
        if (Path.GetFullPath(payload) != Path.Combine(target, "payload.exe")) return;
        try
        {
            if (File.Exists(payload) && (File.GetAttributes(payload) & FileAttributes.ReparsePoint) == 0)
                File.Delete(payload);
            // The delete is non-recursive, so it fails if other files remain. That failure and any
            // access error are swallowed, and the folder stays.
            Directory.Delete(target, false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
