/*
 * Turns installer command-line switches into an InstallOptions object. The "/D=" switch must come
 * last: it takes every remaining argument as part of the directory, then checks the result with
 * InstallerCore.ValidatePath. Any unrecognised argument throws instead of being ignored.
 */
using System;
using System.IO;

namespace UpShowInstaller;

internal sealed class InstallOptions
{
    internal bool Silent;
    internal bool AllUsers;
    internal bool ScopeSpecified;
    internal bool NoDesktopShortcut;
    internal bool ForceRun;
    internal bool Updated;
    internal string Directory;
    internal string Payload;

    internal static InstallOptions Parse(string[] args)
    {
        var result = new InstallOptions();
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            // Substring(10) skips the ten-character "--payload=" prefix, and GetFullPath resolves
            // the rest against the current directory.
            if (arg.StartsWith("--payload=", StringComparison.Ordinal)) result.Payload = Path.GetFullPath(arg.Substring(10));
            else if (arg == "/S") result.Silent = true;
            else if (arg is "/allusers" or "--allusers") { result.AllUsers = true; result.ScopeSpecified = true; }
            else if (arg is "/currentuser" or "--currentuser") { result.AllUsers = false; result.ScopeSpecified = true; }
            else if (arg == "--no-desktop-shortcut") result.NoDesktopShortcut = true;
            else if (arg == "--force-run") result.ForceRun = true;
            else if (arg == "--updated") result.Updated = true;
            else if (arg.StartsWith("/D=", StringComparison.Ordinal))
            {
                result.Directory = arg.Substring(3);
                // Rejoins a directory the shell split at spaces: "/D=C:\Program", "Files\UpShow"
                // becomes "C:\Program Files\UpShow". The break then stops all further parsing.
                for (index++; index < args.Length; index++) result.Directory += " " + args[index];
                InstallerCore.ValidatePath(result.Directory);
                break;
            }
            else throw new ArgumentException("不支持的安装参数：" + arg);
        }
        return result;
    }
}
