/*
 * Runs a single-instance uninstaller that finds a registered installation, copies itself into a
 * new temp work folder and relaunches from there with the target directory passed as Base64. The
 * relaunched copy shows a XAML window, and its primary button drives the uninstall. Main chooses
 * between relaunch, preview and the real window. UninstallerWindow switches between progress,
 * success and error panels and runs UninstallTarget.Run on a worker thread. UninstallTarget checks
 * paths against the registry InstallLocation, runs a copy of the native uninstaller silently, then
 * confirms that the files and the registry entry are gone. After success, a request file is
 * written under the user's application data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Microsoft.Win32;

namespace UpShowUninstaller {
    internal static class Program {
        [STAThread]
        internal static int Main(string[] args) {
            // The out value reports whether this call created the named mutex; if another process
            // already has it, this instance shows nothing and returns 1618.
            using (var mutex = new Mutex(true, @"Local\UpShow.BrandUninstaller.3202cc8a", out bool owner)) {
                if (!owner) return 1618;
                try {
                    string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    bool handoff = false;
                    // Each "--target=" argument replaces the directory, so the last one wins.
                    // Substring(9) strips the nine-character prefix. Malformed Base64 throws
                    // FormatException, which the catch below shows in the error window.
                    foreach (string argument in args) {
                        if (argument.StartsWith("--target=", StringComparison.Ordinal)) {
                            directory = Encoding.UTF8.GetString(Convert.FromBase64String(argument.Substring(9)));
                            handoff = true;
                        }
                    }
                    // The target is checked before relaunching, so a bad or unregistered directory
                    // is reported from the first launch.
                    // "--preview=STATE" alone opens the window in preview, with no target and no relaunch.
                    bool preview = args.Length == 1 && args[0].StartsWith("--preview=", StringComparison.Ordinal);
                    // Find throws when the directory is unsafe or unregistered, and that message
                    // reaches the error window. In preview there is no target at all.
                    UninstallTarget target = preview ? null : UninstallTarget.Find(directory);
                    string current = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // True only when this executable already runs from a folder named like the
                    // work folders created below.
                    bool temporary = current.StartsWith(Path.Combine(Path.GetTempPath(), "UpShow-Uninstall-"), StringComparison.OrdinalIgnoreCase);
                    // Relaunch unless this is a handoff that is already running from a temp work
                    // folder. Launched plainly from the install folder, handoff is false, so a
                    // copy is made. Launched with --target but outside temp, a copy is still made.
                    if (!preview && (!handoff || !temporary)) {
                        string work = Path.Combine(Path.GetTempPath(), "UpShow-Uninstall-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(work);
                        string copy = Path.Combine(work, "UpShow-Uninstall.exe");
                        File.Copy(Assembly.GetExecutingAssembly().Location, copy);
                        mutex.ReleaseMutex();
                        // Passes target.Directory, the normalized path that Find matched, rather
                        // than the raw argument. The mutex is released first so the copy is not
                        // turned away as a second instance.
                        Process.Start(new ProcessStartInfo(copy, "--target=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(target.Directory))) { UseShellExecute = true, WorkingDirectory = work });
                        return 0;
                    }
                    var application = new Application();
                    // Substring(10) strips "--preview=", so "--preview=success" opens in the
                    // success state. "setup" matches no branch in the constructor, so the layout's
                    // own setup panel stays visible.
                    var window = new UninstallerWindow(target, preview, preview ? args[0].Substring(10) : "setup", null);
                    application.Run(window.Window);
                    return window.ExitCode;
                } catch (Exception failure) {
                    var application = new Application();
                    var window = new UninstallerWindow(null, false, "error", failure.Message);
                    application.Run(window.Window);
                    return 1;
                }
            }
        }
    }

    /// <summary>
    /// Wraps the loaded XAML window. It maps button clicks to the uninstall and swaps the visible
    /// panels for each state.
    /// </summary>
    internal sealed class UninstallerWindow {
        internal readonly Window Window;
        /// <summary>
        /// Stays 1 unless Success runs; Main returns it once the window closes.
        /// </summary>
        internal int ExitCode = 1;
        private readonly UninstallTarget target;
        private readonly bool preview;
        /// <summary>
        /// busy blocks Escape and closing while Run is in progress. finished makes the primary
        /// button close the window.
        /// </summary>
        private bool busy, finished;

        internal UninstallerWindow(UninstallTarget target, bool preview, string state, string error) {
            this.target = target;
            this.preview = preview;
            // Every named element is found with FindName. A name that is missing from the layout
            // makes Get return null, and the Text or Visible call that follows then throws.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Layout")) Window = (Window)XamlReader.Load(stream);
            Window.Title = preview ? "映序 UpShow · 卸载 · 界面预览（不卸载）" : "映序 UpShow · 卸载";
            Visible("More", false); Visible("Settings", false); Text("SetupTitle", "确定卸载映序 UpShow？"); Text("Version", "仅移除软件和快捷方式，项目、授权与模型配置保留。"); Text("FooterNote", ""); Visible("FooterNote", false);
            Get<Button>("Primary").Content = "确认卸载";
            AutomationProperties.SetName(Get<ProgressBar>("Progress"), "卸载进度");
            Get<Button>("Close").Click += delegate { Window.Close(); };
            Get<Button>("Minimize").Click += delegate { Window.WindowState = WindowState.Minimized; };
            Get<FrameworkElement>("TitleBar").MouseLeftButtonDown += delegate { Window.DragMove(); };
            Window.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape && !busy) Window.Close(); };
            Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (busy) e.Cancel = true; };
            Get<Button>("Primary").Click += async delegate {
                // && binds tighter than ||, so the window closes when finished, or when it has no
                // target outside preview (the error window from Main). Otherwise it starts
                // Uninstall unless one is already running.
                if (finished || target == null && !preview) Window.Close();
                else if (!busy) await Uninstall();
            };
            if (state == "progress") Progress();
            else if (state == "success") Success(null);
            else if (state == "warning") Success("重新安装后的自动引导暂不可用，可向 AI 助手询问软件用法。");
            else if (state == "error") Error(error ?? "软件仍在运行，请先保存项目并退出映序后重试。");
        }

        private T Get<T>(string name) where T : FrameworkElement { return (T)Window.FindName(name); }
        private void Text(string name, string text) { Get<TextBlock>(name).Text = text; }
        private void Visible(string name, bool show) { Get<FrameworkElement>(name).Visibility = show ? Visibility.Visible : Visibility.Collapsed; }

        private void Progress() {
            Visible("SetupPanel", false); Visible("ResultPanel", false); Visible("ProgressPanel", true);
            Text("ProgressTitle", "正在卸载映序"); Text("ProgressDetail", "正在移除软件文件和快捷方式，请稍候。\n本机创作资料不会删除。");
            Text("StepPrepare", "检查");
            Text("StepInstall", "卸载");
            Text("StepFinish", "确认");
            Get<ProgressBar>("Progress").IsIndeterminate = true;
            // Disabling the button during progress keeps a second Uninstall from starting.
            Get<Button>("Primary").Content = "正在卸载…"; Get<Button>("Primary").IsEnabled = false;
        }

        private void Success(string note) {
            finished = true; ExitCode = 0;
            Visible("SetupPanel", false); Visible("ProgressPanel", false); Visible("ResultPanel", true);
            Visible("SuccessMark", true); Visible("ErrorDetails", false); Text("ResultTitle", "映序已卸载");
            Text("ResultDetail", "项目、激活信息与模型配置仍保留在本机。\n重新安装后，可以继续原有创作。");
            Text("FooterNote", note ?? ""); Visible("FooterNote", note != null);
            Get<Button>("Primary").Content = "完成"; Get<Button>("Primary").IsEnabled = true;
        }

        private void Error(string message) {
            Visible("SetupPanel", false); Visible("ProgressPanel", false); Visible("ResultPanel", true);
            Visible("SuccessMark", false); Visible("ErrorDetails", false); Text("ResultTitle", "卸载未完成");
            // With nothing to retry the button just closes. Otherwise finished stays false, so
            // clicking it again calls Uninstall once more.
            Text("ResultDetail", message); Get<Button>("Primary").Content = target == null && !preview ? "关闭" : "重试卸载"; Get<Button>("Primary").IsEnabled = true;
        }

        private async Task Uninstall() {
            // Preview jumps straight to success and never touches the system.
            if (preview) { Success(null); return; }
            busy = true;
            Progress();
            try {
                // Runs on the thread pool so the window stays responsive. The folder passed is
                // this executable's own, which after relaunch is the temp work folder that Run
                // requires.
                int code = await Task.Run(delegate { return target.Run(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)); });
                // A nonzero code becomes an exception for the catch below. 1618 gets the
                // quit-the-app message, and other codes are shown by number.
                if (code != 0) throw new IOException(code == 1618 ? "请先保存项目并退出映序，再重试卸载。" : "卸载程序没有完成（" + code + "），请重试。");
                string warning = null;
                // The software is already removed at this point, so a failure here only adds a
                // footer note instead of reporting an error.
                try { UninstallTarget.RequestReinstallIntro(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI短剧工坊")); }
                catch { warning = "重新安装后的自动引导暂不可用，可向 AI 助手询问软件用法。"; }
                Success(warning);
            } catch (Exception failure) {
                Error(failure.Message);
            } finally {
                // Clearing busy lets Escape and the window's Closing handler work again.
                busy = false; Get<Button>("Close").IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Holds one verified installation directory and whether it was registered per-machine or
    /// per-user.
    /// </summary>
    internal sealed class UninstallTarget {
        internal const string AppExe = "映序 UpShow.exe";
        internal const string NativeExe = "Uninstall 映序 UpShow.exe";
        internal const string RegistryPath = @"Software\3202cc8a-41fd-5887-90ce-b79aa1a686c5";
        internal string Directory;
        internal bool AllUsers;
        /// <summary>
        /// Rejects blank input, quotes, CR, LF and NUL, normalizes the path and trims trailing
        /// backslashes, then requires drive-letter form. For example, "D:\Apps\UpShow\" becomes
        /// "D:\Apps\UpShow", while "D:\" trims to "D:", which fails the length check, and UNC paths
        /// fail the drive test.
        /// </summary>
        internal static string SafePath(string value) {
            if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0) throw new ArgumentException("卸载目录无效。");
            string full = Path.GetFullPath(value).TrimEnd('\\');
            if (full.Length < 4 || !char.IsLetter(full[0]) || full[1] != ':' || full[2] != '\\') throw new ArgumentException("卸载目录必须是完整的本机目录。");
            if (full.Equals(Path.GetPathRoot(full).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("不能卸载磁盘根目录。");
            return full;
        }
        /// <summary>
        /// Reads InstallLocation from the 64-bit view of HKCU or HKLM. It returns null when the key
        /// is missing or the value is not a string.
        /// </summary>
        internal static string RegisteredPath(bool allUsers) {
            using (var hive = RegistryKey.OpenBaseKey(allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key = hive.OpenSubKey(RegistryPath)) return key == null ? null : key.GetValue("InstallLocation") as string;
        }
        /// <summary>
        /// Checks current-user registration before all-users. A match needs the same normalized
        /// path ignoring case, both executables present, and no reparse point. An invalid
        /// registered path throws from SafePath instead of falling through to the next hive.
        /// </summary>
        internal static UninstallTarget Find(string value) {
            string wanted = SafePath(value);
            foreach (bool allUsers in new[] { false, true }) {
                string registered = RegisteredPath(allUsers);
                if (string.IsNullOrWhiteSpace(registered) || !SafePath(registered).Equals(wanted, StringComparison.OrdinalIgnoreCase)) continue;
                if (!File.Exists(Path.Combine(wanted, AppExe)) || !File.Exists(Path.Combine(wanted, NativeExe))) continue;
                if ((new DirectoryInfo(wanted).Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("安装目录是外部链接，请先联系供应商核对位置。");
                return new UninstallTarget { Directory = wanted, AllUsers = allUsers };
            }
            throw new InvalidOperationException("没有找到与此卸载程序对应的映序安装记录。请从系统的已安装应用中选择映序卸载。");
        }
        internal static string NativeArguments(UninstallTarget target) {
            // Yields, for example, "/S /currentuser _?=D:\Apps\UpShow". The directory goes last
            // and unquoted; SafePath is what keeps quotes and line breaks out of it.
            return "/S " + (target.AllUsers ? "/allusers" : "/currentuser") + " _?=" + SafePath(target.Directory);
        }
        internal bool StillRegistered() {
            string registered = RegisteredPath(AllUsers);
            return !string.IsNullOrWhiteSpace(registered) && SafePath(registered).Equals(Directory, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Repeats Find because the registry or folder may have changed since the window opened,
        /// and refuses to continue while the app has a live process. It then runs a copy of the
        /// native uninstaller from the work folder and waits for it. A nonzero exit code is
        /// returned unchanged. Exit code zero still counts as failure if the app executable or a
        /// matching registration remains.
        /// </summary>
        internal int Run(string work) {
            // Appending a backslash to the temp prefix keeps a sibling such as "Temp2" from
            // passing as inside temp.
            if (!Path.GetFullPath(work).StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)) throw new IOException("卸载工作目录必须位于临时目录。");
            Find(Directory);
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppExe))) using (process) if (!process.HasExited) throw new InvalidOperationException("请先保存项目并退出映序，再重试卸载。");
            string nativeCopy = Path.Combine(work, "native-uninstaller.exe");
            // Overwrites any earlier copy left in the same work folder by a retry.
            File.Copy(Path.Combine(Directory, NativeExe), nativeCopy, true);
            try {
                using (Process process = Process.Start(new ProcessStartInfo(nativeCopy, NativeArguments(this)) { UseShellExecute = true, WorkingDirectory = work })) {
                    process.WaitForExit();
                    if (process.ExitCode != 0) return process.ExitCode;
                }
                if (File.Exists(Path.Combine(Directory, AppExe)) || StillRegistered()) throw new IOException("卸载尚未完成。请退出映序后重试，或从系统的已安装应用继续卸载。");
                return 0;
            } finally { try { File.Delete(nativeCopy); } catch { } }
        }

        /// <summary>
        /// Writes the JSON to a uniquely named temp file first, then moves or replaces it into
        /// place, so readers never see a half-written file. Each call carries a fresh requestId.
        /// The finally block removes the temp file if the swap failed.
        /// </summary>
        internal static void RequestReinstallIntro(string userData) {
            System.IO.Directory.CreateDirectory(userData);
            string path = Path.Combine(userData, "reinstall-intro.json");
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, "{\"version\":1,\"requestId\":\"" + Guid.NewGuid().ToString("N") + "\"}");
            try { if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
