/*
 * Exercises the installer library: argument parsing into InstallOptions, rejection of malformed
 * install paths, SHA-256 payload verification with progress reporting, the refusal path of
 * RunNative, and the embedded resources in both the installer and uninstaller assemblies.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UpShowInstaller;
using Xunit;

namespace UpShowTests;

public class InstallerTests
{
    [Fact]
    public void ParseSetsEachSwitchAndMakesThePayloadAbsolute()
    {
        // Mixes slash and double-dash switches, and the relative payload must come back resolved
        // against the current directory.
        var options = InstallOptions.Parse(new[] { "/S", "/allusers", "--no-desktop-shortcut", "--force-run", "--updated", "--payload=setup.exe" });
        Assert.True(options.Silent && options.AllUsers && options.ScopeSpecified && options.NoDesktopShortcut && options.ForceRun && options.Updated);
        Assert.Equal(Path.GetFullPath("setup.exe"), options.Payload);
        // When both scope switches appear, the later /currentuser wins while ScopeSpecified stays
        // set.
        var current = InstallOptions.Parse(new[] { "/allusers", "/currentuser" });
        Assert.True(current.ScopeSpecified && !current.AllUsers);
        // An unrecognised switch such as /quiet makes parsing throw, even when it follows a valid
        // one.
        Assert.Throws<ArgumentException>(() => InstallOptions.Parse(new[] { "--payload=setup.exe", "/quiet" }));
    }

    /// <summary>
    /// Each case breaks one rule: blank text, a leading space, a quote or line break, a relative or
    /// UNC root, a colon past the drive, or a folder name ending in a dot or space.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData(" C:\\Apps\\UpShow")]
    [InlineData("C:\\Apps\\Up\"Show")]
    [InlineData("C:\\Apps\\Up\nShow")]
    [InlineData("Apps\\UpShow")]
    [InlineData("\\\\server\\share\\UpShow")]
    [InlineData("C:\\Apps\\UpShow:stream")]
    [InlineData("C:\\Apps.\\UpShow")]
    [InlineData("C:\\Apps \\UpShow")]
    public void ValidatePathRefusesBadInput(string path)
    {
        Assert.Throws<ArgumentException>(() => InstallerCore.ValidatePath(path));
    }

    [Fact]
    public async Task VerifyPayloadChecksTheHashAndReportsProgress()
    {
        var file = Path.GetTempFileName();
        try
        {
            // Writes 300000 bytes whose values cycle through 0 to 255, and the expected hash is
            // lowercase hex with no dashes.
            File.WriteAllBytes(file, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            var hash = BitConverter.ToString(SHA256.HashData(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            long last = 0;
            // The callback's first argument is a running byte count, so its last value must equal
            // the file length.
            await InstallerCore.VerifyPayloadAsync(file, hash, (copied, _) => last = copied);
            Assert.Equal(300000, last);
            // Appending one byte changes the digest, so the same expected hash must now be
            // rejected.
            File.AppendAllText(file, "x");
            await Assert.ThrowsAsync<InvalidDataException>(() => InstallerCore.VerifyPayloadAsync(file, hash));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void RunNativeRefusesWhileTheAppIsRunning()
    {
        var ran = false;
        // With a setup path that does not exist, the supplied delegate is still invoked and the
        // call ends in an IOException whose message holds the expected text.
        var error = Assert.Throws<IOException>(() => InstallerCore.RunNative("missing-setup.exe", new InstallOptions(), () => ran = true));
        Assert.True(ran);
        Assert.Contains("退出映序", error.Message);
    }

    [Fact]
    public void BothProgramsEmbedTheirResources()
    {
        // Resources are looked up by bare logical names, so the project files must embed them
        // under exactly these names.
        Assert.NotNull(typeof(InstallOptions).Assembly.GetManifestResourceStream("Layout"));
        Assert.NotNull(typeof(InstallOptions).Assembly.GetManifestResourceStream("Icon"));
        Assert.NotNull(typeof(UpShowUninstaller.UninstallTarget).Assembly.GetManifestResourceStream("Layout"));
    }
}
