/*
 * Tests the uninstaller's reinstall-intro request file and its path screening. Calling
 * RequestReinstallIntro twice on a fresh folder shows that each call overwrites one JSON file with
 * a new request id.
 */
using System;
using System.IO;
using System.Text.Json;
using UpShowUninstaller;
using Xunit;

namespace UpShowTests;

public class UninstallerTests
{
    [Fact]
    public void RequestReinstallIntroWritesANewRequestEachTime()
    {
        // The folder is unique and does not exist yet, so the first call must create it.
        var folder = Path.Combine(Path.GetTempPath(), "UpShowTests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var file = Path.Combine(folder, "reinstall-intro.json");
            UninstallTarget.RequestReinstallIntro(folder);
            using var first = JsonDocument.Parse(File.ReadAllText(file));
            Assert.Equal(1, first.RootElement.GetProperty("version").GetInt32());
            var firstId = first.RootElement.GetProperty("requestId").GetString();
            Assert.False(string.IsNullOrEmpty(firstId));
            UninstallTarget.RequestReinstallIntro(folder);
            using var second = JsonDocument.Parse(File.ReadAllText(file));
            Assert.NotEqual(firstId, second.RootElement.GetProperty("requestId").GetString());
            // The second write replaces the file in place and leaves no other files behind.
            Assert.Equal(new[] { file }, Directory.GetFiles(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Only blank text, quotes and line breaks are checked here; relative and UNC forms are not
    /// exercised, unlike the installer's ValidatePath.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("  ")]
    [InlineData("C:\\Apps\\Up\"Show")]
    [InlineData("C:\\Apps\\Up\rShow")]
    [InlineData("C:\\Apps\\Up\nShow")]
    public void SafePathRefusesBlankTextQuotesAndLineBreaks(string path)
    {
        Assert.Throws<ArgumentException>(() => UninstallTarget.SafePath(path));
    }
}
