/*
 * Runs a WPF installer for the UpShow app, or a silent install when the options ask for one, and
 * returns a process exit code. Main takes a session-wide mutex so only one installer runs at a
 * time, parses the options, and then either calls Silent or shows InstallerWindow. ExistingInstall
 * reads the install location from the registry and picks the scope and folder an update should
 * reuse. Both the silent path and the window follow the same order: verify the payload against
 * BuildInfo.PayloadHash, run InstallerCore.RunNative, then confirm the installed version with
 * VerifyInstalled.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace UpShowInstaller;

internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        // The mutex is created already owned, and the using declaration holds it until Main
        // returns, which covers the whole window lifetime or silent run.
        using var mutex = new Mutex(true, @"Local\UpShow.BrandInstaller.3202cc8a", out var ownsInstance);
        if (!ownsInstance)
        {
            // Any "/S" argument suppresses UI here as in the catch below, whatever
            // InstallOptions.Parse makes of it.
            if (Array.IndexOf(args, "/S") < 0) MessageBox.Show("安装窗口已打开，请继续完成安装。", "映序 UpShow");
            return 1618;
        }

        try
        {
            // "--preview=STATE" alone opens the window in preview; it needs no payload.
            var preview = args.Length == 1 && args[0].StartsWith("--preview=", StringComparison.Ordinal);
            // Preview builds default options without parsing, so the payload check on the next
            // line is skipped for it.
            var options = preview ? new InstallOptions() : InstallOptions.Parse(args);
            if (!preview && string.IsNullOrEmpty(options.Payload)) throw new ArgumentException("请运行完整的映序安装包。");
            // Silent runs return before any Application is created, so they show no window.
            if (options.Silent) return Silent(options);
            var app = new Application();
            // Substring(10) strips the ten characters of "--preview=", so "--preview=error" gives
            // "error".
            var window = new InstallerWindow(options, preview, preview ? args[0].Substring(10) : null);
            app.Run(window.Window);
            // ExitCode stays 1602 unless Success() sets it to 0, so closing the window without a
            // finished install returns 1602.
            return window.ExitCode;
        }
        catch (Exception ex)
        {
            // Any failure during parsing, the silent install or window setup ends here with exit
            // code 1.
            if (Array.IndexOf(args, "/S") < 0) MessageBox.Show(ex.Message, "映序 UpShow · 无法安装", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    private static int Silent(InstallOptions options)
    {
        // With a scope given, only the registry hive for that scope is searched; otherwise both
        // hives are searched.
        var existing = ExistingInstall.Find(options.ScopeSpecified ? options.AllUsers : null);
        // A silent update keeps the previous scope unless a scope was given.
        if (existing.Found && !options.ScopeSpecified) options.AllUsers = existing.AllUsers;
        // An explicit directory wins; otherwise an update reuses the found folder, and a fresh
        // install uses the default for the chosen scope.
        if (options.Directory is null) options.Directory = existing.Found ? existing.Path : ExistingInstall.DefaultPath(options.AllUsers);
        // A payload that fails verification throws, and Main's catch turns that into exit code 1
        // before anything is installed.
        InstallerCore.VerifyPayloadAsync(options.Payload, BuildInfo.PayloadHash).GetAwaiter().GetResult();
        var code = InstallerCore.RunNative(options.Payload, options);
        if (code != 0) return code;
        // A zero code from the native installer is still treated as failure unless the expected
        // version is confirmed in the folder.
        if (!InstallerCore.VerifyInstalled(options.Directory, BuildInfo.Version)) return 1;
        if (options.ForceRun) Process.Start(new ProcessStartInfo(Path.Combine(options.Directory, InstallerCore.AppExe)) { UseShellExecute = true });
        return 0;
    }
}

/// <summary>
/// Result of a registry lookup; when Found is false, Path holds the per-user default and AllUsers
/// is false.
/// </summary>
internal sealed class ExistingInstall
{
    internal string? Path;
    internal bool AllUsers;
    internal bool Found;

    /// <summary>
    /// All users installs into Program Files\drama-studio, per user into
    /// LocalApplicationData\Programs\drama-studio.
    /// </summary>
    internal static string DefaultPath(bool allUsers) => System.IO.Path.Combine(
        Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.LocalApplicationData),
        allUsers ? "drama-studio" : @"Programs\drama-studio");

    /// <summary>
    /// CurrentUser is checked before LocalMachine, so when both hold a valid install the per-user
    /// one is returned.
    /// </summary>
    internal static ExistingInstall Find(bool? scope = null)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            // Skips the hive that does not match the requested scope: true keeps only
            // LocalMachine, false keeps only CurrentUser.
            if (scope is not null && (hive == RegistryHive.LocalMachine) != scope.Value) continue;
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(InstallerCore.RegistryPath);
            var location = key?.GetValue("InstallLocation") as string;
            try
            {
                // A location counts only if ValidatePath accepts it and the app executable exists
                // there; ValidatePath's ArgumentException just moves on to the next hive.
                if (!string.IsNullOrEmpty(location) && File.Exists(System.IO.Path.Combine(InstallerCore.ValidatePath(location), InstallerCore.AppExe))) return new ExistingInstall { Path = location, AllUsers = hive == RegistryHive.LocalMachine, Found = true };
            }
            catch (ArgumentException) { }
        }
        return new ExistingInstall { Path = DefaultPath(false) };
    }
}

/// <summary>
/// Loads the window from the "Layout" XAML resource and drives it as a small state machine over
/// "setup", "progress", "success" and "error". The busy flag guards against closing the window or
/// starting a second install while one runs.
/// </summary>
internal sealed class InstallerWindow
{
    internal Window Window;
    private readonly InstallOptions options;
    private readonly bool preview;
    private string state = "setup";
    internal int ExitCode = 1602;
    private bool busy;
    private readonly ExistingInstall existing;
    private bool changingScope;
    /// <summary>
    /// Last default path shown for the current scope; the scope toggle replaces the path text only
    /// while it still equals this value.
    /// </summary>
    private string previousDefault;

    /// <summary>
    /// Casts the named XAML element, so a missing or mistyped name in the layout fails here at run
    /// time.
    /// </summary>
    private T Get<T>(string name) where T : FrameworkElement => (T)Window.FindName(name);
    private void Text(string name, string text) => Get<TextBlock>(name).Text = text;

    internal InstallerWindow(InstallOptions options, bool preview, string previewState)
    {
        this.options = options;
        this.preview = preview;
        // Preview never reads the registry, so it always looks like a fresh per-user install.
        existing = preview ? new ExistingInstall { Path = ExistingInstall.DefaultPath(false) } : ExistingInstall.Find(options.ScopeSpecified ? options.AllUsers : null);
        var xaml = Assembly.GetExecutingAssembly().GetManifestResourceStream("Layout")!;
        using (var reader = new StreamReader(xaml))
            Window = (Window)XamlReader.Parse(reader.ReadToEnd());
        using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Icon")!)
            Window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (preview) Window.Title += " · 界面预览（不安装）";
        Text("Version", "Windows 64 位 · " + BuildInfo.Version + (preview ? " · 界面预览" : ""));
        // An existing per-machine install is always updated per-machine; its scope
        // toggle is disabled below so an update can never move it between scopes.
        options.AllUsers = options.AllUsers || existing.AllUsers;
        // The AllUsers Click handler returns early while this flag is set, so setting the checkbox
        // from code is not treated as a user choice.
        changingScope = true;
        Get<CheckBox>("AllUsers").IsChecked = options.AllUsers;
        changingScope = false;
        // For an update the default is the existing folder, so the path box starts there unless a
        // directory was passed in.
        previousDefault = existing.Found ? existing.Path! : ExistingInstall.DefaultPath(options.AllUsers);
        Get<TextBox>("InstallPath").Text = options.Directory ?? previousDefault;
        Get<CheckBox>("DesktopShortcut").IsChecked = !options.NoDesktopShortcut;
        Text("SpaceNote", "请预留 " + Math.Ceiling(BuildInfo.RequiredBytes / 1048576d) + " MB 可用空间");
        Get<TextBox>("InstallPath").TextChanged += (_, _) => UpdateSpace();
        UpdateSpace();
        if (existing.Found)
        {
            Text("SetupTitle", "更新映序 UpShow · 继续你的创作");
            Get<Button>("Primary").Content = "立即更新";
            Text("FooterNote", "更新保留本机授权与项目资料");
            Get<CheckBox>("AllUsers").IsEnabled = false;
        }
        Get<Button>("Close").Click += (_, _) => Window.Close();
        Get<Button>("Minimize").Click += (_, _) => Window.WindowState = WindowState.Minimized;
        Get<Border>("TitleBar").MouseLeftButtonDown += (_, _) => Window.DragMove();
        Window.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape && !busy) Window.Close();
        };
        // While an install runs, every close request is cancelled, including the title bar Close
        // button and Escape.
        Window.Closing += (_, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
            }
        };
        Get<Button>("More").Click += (_, _) => ToggleSettings();
        Get<Button>("Browse").Click += Browse;
        Get<CheckBox>("AllUsers").Click += (_, _) =>
        {
            if (changingScope) return;
            options.AllUsers = Get<CheckBox>("AllUsers").IsChecked == true;
            // The path follows the scope only if untouched; for example, a per-user default
            // switches to the Program Files\drama-studio path, while a path the user typed is left
            // alone.
            if (Get<TextBox>("InstallPath").Text == previousDefault) Get<TextBox>("InstallPath").Text = ExistingInstall.DefaultPath(options.AllUsers);
            previousDefault = ExistingInstall.DefaultPath(options.AllUsers);
        };
        Get<Button>("Primary").Click += async (_, _) =>
        {
            switch (state)
            {
                case "success":
                    if (!preview)
                    {
                        try
                        {
                            // options.Directory was set by Install() before the state could become
                            // "success".
                            Process.Start(new ProcessStartInfo(Path.Combine(options.Directory!, InstallerCore.AppExe)) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            ShowError("软件已安装，但暂时无法打开。请从桌面快捷方式打开。", ex.Message);
                            // Breaking here keeps the window open on the error panel instead of
                            // closing it.
                            break;
                        }
                    }
                    Window.Close();
                    break;
                default:
                    // Every state except "success", including "error" where the button reads as
                    // retry, starts a new install.
                    if (!busy) await Install();
                    break;
            }
        };
        Get<Button>("ChangeSettings").Click += (_, _) =>
        {
            Show("setup");
            ToggleSettings();
        };
        // Preview states are applied after load; "progress" sets busy and never clears it, so that
        // preview window cannot be closed from the UI.
        if (preview) Window.Loaded += (_, _) =>
        {
            if (previewState == "settings") ToggleSettings();
            else if (previewState == "progress")
            {
                busy = true;
                Get<Button>("Close").IsEnabled = false;
                Show("progress");
                PhaseInstall();
            }
            else if (previewState == "success") Success();
            else if (previewState == "error") ShowError("安装尚未完成", "磁盘可用空间不足。请更改安装位置或释放空间后重试。");
        };
    }

    private void Browse(object sender, RoutedEventArgs args)
    {
        // Uses the Windows Forms folder picker; NativeOwner hands it the WPF window handle so the
        // dialog is owned by the installer window.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        dialog.Description = "选择映序的安装位置";
        dialog.SelectedPath = Get<TextBox>("InstallPath").Text;
        var owner = new NativeOwner(new System.Windows.Interop.WindowInteropHelper(Window).Handle);
        if (dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK) Get<TextBox>("InstallPath").Text = dialog.SelectedPath;
    }

    /// <summary>
    /// Central state switch: it sets panel visibility, the primary button's label and enabled
    /// state, and window height, and always collapses the settings panel.
    /// </summary>
    private void Show(string next)
    {
        state = next;
        Get<StackPanel>("SetupPanel").Visibility = next == "setup" ? Visibility.Visible : Visibility.Collapsed;
        Get<StackPanel>("ProgressPanel").Visibility = next == "progress" ? Visibility.Visible : Visibility.Collapsed;
        Get<StackPanel>("ResultPanel").Visibility = next is "error" or "success" ? Visibility.Visible : Visibility.Collapsed;
        Get<Button>("Primary").IsEnabled = next != "progress";
        Get<Button>("Primary").Content = next == "success" ? "打开映序 UpShow" : next == "progress" ? "正在安装" : next == "error" ? "重新尝试" : (existing.Found ? "立即更新" : "立即安装");
        Get<Button>("ChangeSettings").Visibility = next == "error" ? Visibility.Visible : Visibility.Collapsed;
        Get<TextBox>("ErrorDetails").Visibility = next == "error" ? Visibility.Visible : Visibility.Collapsed;
        Get<Viewbox>("SuccessMark").Visibility = next == "success" ? Visibility.Visible : Visibility.Collapsed;
        Text("FooterNote", next == "progress" ? "可最小化窗口 · 安装期间请勿关闭电脑" : (existing.Found ? "更新保留本机授权与项目资料" : "首次使用需激活 · 模型 API 由你配置"));
        Get<Button>("More").Visibility = next == "setup" ? Visibility.Visible : Visibility.Collapsed;
        Get<Border>("Settings").Visibility = Visibility.Collapsed;
        ((RowDefinition)Window.FindName("MainBodyRow")).Height = new GridLength(next == "error" ? 320 : 256);
        Window.Height = next == "error" ? 456 : 376;
    }

    private void PhaseInstall()
    {
        Get<ProgressBar>("Progress").IsIndeterminate = true;
        Text("ProgressTitle", "正在安装应用");
        Text("ProgressDetail", "展开应用文件、创建快捷方式，完成后确认安装结果。");
        Text("StepPrepare", "准备 · 完成");
        Text("StepInstall", "安装 · 进行中");
        Text("StepFinish", "确认");
    }

    private void Success()
    {
        ExitCode = 0;
        Show("success");
        Text("ResultTitle", "你的工作台已就绪");
        Text("ResultDetail", "映序 UpShow " + BuildInfo.Version + " 已安装，开始你的下一场创作。");
    }

    private void ShowError(string title, string detail)
    {
        Show("error");
        Text("ResultTitle", title);
        Text("ResultDetail", "已保存的授权与项目资料保留。修正问题后可重试。");
        Get<TextBox>("ErrorDetails").Text = detail;
    }

    private void ToggleSettings()
    {
        var open = Get<Border>("Settings").Visibility != Visibility.Visible;
        Get<Border>("Settings").Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        Text("MoreLabel", open ? "收起设置" : "更多设置");
        Get<System.Windows.Shapes.Path>("MoreArrow").RenderTransform = new System.Windows.Media.ScaleTransform(1, open ? -1 : 1);
        // Opening settings grows the window to 488; closing it returns to the base height of 376
        // that setup uses.
        Window.Height = open ? 488 : 376;
        Get<TextBox>("InstallPath").ToolTip = Get<TextBox>("InstallPath").Text;
    }

    private void UpdateSpace()
    {
        // Sizes round up to whole MB, so 1048577 bytes shows as 2 MB.
        var required = "所需空间 " + Math.Ceiling(BuildInfo.RequiredBytes / 1048576d) + " MB";
        try
        {
            // An empty or rootless path throws from DriveInfo or gives a null root, and the catch
            // shows the size without free space.
            var drive = new DriveInfo(Path.GetPathRoot(Get<TextBox>("InstallPath").Text)!);
            // Free space is shown in GB with one decimal, so 5368709120 bytes reads "5.0".
            Text("SpaceNote", required + " · 可用 " + (drive.AvailableFreeSpace / 1073741824d).ToString("0.0") + " GB");
        }
        catch
        {
            Text("SpaceNote", required);
        }
    }

    /// <summary>
    /// Validates the chosen path, app state and disk space first and reports problems inline
    /// without leaving setup; only then does it set busy and run verification, the native install
    /// and confirmation.
    /// </summary>
    private async Task Install()
    {
        Text("Validation", "");
        try
        {
            // Saved into options before the install so that the success state and the app launch
            // use the validated folder.
            options.Directory = InstallerCore.ValidatePath(Get<TextBox>("InstallPath").Text);
            options.NoDesktopShortcut = Get<CheckBox>("DesktopShortcut").IsChecked != true;
            if (!preview && InstallerCore.IsAppRunning()) throw new IOException("请先保存项目并退出映序，再继续安装。安装器不会强制关闭软件。");
            var drive = new DriveInfo(Path.GetPathRoot(options.Directory)!);
            // A drive that is not ready counts as having too little space.
            if (!drive.IsReady || drive.AvailableFreeSpace < BuildInfo.RequiredBytes) throw new IOException("磁盘空间不足，请选择其他安装位置或先释放空间。");
        }
        catch (Exception ex)
        {
            Text("Validation", ex.Message);
            return;
        }
        busy = true;
        Get<Button>("Close").IsEnabled = false;
        Show("progress");
        Text("ProgressTitle", "正在准备安装包");
        Text("ProgressDetail", "读取本地安装文件，完成后开始安装。");
        Get<ProgressBar>("Progress").IsIndeterminate = false;
        Get<ProgressBar>("Progress").Value = 0;
        try
        {
            var lastProgress = 0L;
            await InstallerCore.VerifyPayloadAsync(options.Payload, BuildInfo.PayloadHash, (checkedBytes, total) =>
            {
                // The display updates only at the end or after at least 2 MiB more has been
                // checked; for a 10 MiB payload that is at 2, 4, 6, 8 and 10 MiB.
                if (checkedBytes == total || checkedBytes - lastProgress >= 2097152)
                {
                    lastProgress = checkedBytes;
                    Get<ProgressBar>("Progress").Value = checkedBytes * 100.0 / total;
                    Text("ProgressDetail", "校验安装包 " + checkedBytes / 1048576 + " / " + total / 1048576 + " MB");
                }
            });
            PhaseInstall();
            // The native install runs on a worker thread so the window stays responsive; the await
            // returns to the UI context before the window is touched again.
            var code = await Task.Run(() => InstallerCore.RunNative(options.Payload!, options));
            if (code != 0)
                throw new IOException(code == 1602 || code == 1223 ? "安装已取消，可以重新尝试。" : "安装程序未能完成（错误码 " + code + "）。请确认软件已关闭，并检查安装目录权限后重试。");
            Text("StepInstall", "安装 · 完成");
            Text("ProgressTitle", "正在确认安装结果");
            Get<ProgressBar>("Progress").IsIndeterminate = true;
            if (!InstallerCore.VerifyInstalled(options.Directory!, BuildInfo.Version)) throw new IOException("尚未确认新版本安装成功。请检查安装位置后重试。");
            Success();
        }
        catch (Win32Exception ex)
        {
            // A Win32Exception with native code 1223 gets a message about the cancelled
            // administrator prompt and points to the per-user option.
            ShowError("安装尚未完成", ex.NativeErrorCode == 1223 ? "管理员授权已取消。可以重新尝试，或返回设置选择仅当前用户。" : ex.Message);
        }
        catch (Exception ex)
        {
            ShowError("安装尚未完成", ex.Message);
        }
        finally
        {
            // Runs on every outcome after busy was set, so Close works again and the window can
            // shut after an error or success.
            if (busy)
            {
                busy = false;
                Get<Button>("Close").IsEnabled = true;
            }
        }
    }
}

// A window owner for the folder picker; it only carries the owner window handle.
internal sealed class NativeOwner : System.Windows.Forms.IWin32Window
{
    public IntPtr Handle { get; }
    internal NativeOwner(IntPtr handle) => Handle = handle;
}
