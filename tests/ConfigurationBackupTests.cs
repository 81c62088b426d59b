/*
 * Checks that two saves in a row leave the newest text at the target, the previous text in a .bak
 * file beside it, and no leftover .tmp file.
 */
using Xunit;

namespace DalleRio.Tests;

public class ConfigurationBackupTests
{
    [Fact]
    public void SavesReplaceTheTargetAndKeepThePreviousFileAsBackup()
    {
        // This folder does not exist yet, so the first save has to create it, and the finally
        // block deletes it with everything inside.
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var path = Path.Combine(folder, "settings.json");
        try
        {
            // The first save creates the folder and the file.
            ConfigurationBackup.SaveSettingsAtomically(path, "first");
            Assert.Equal("first", File.ReadAllText(path));

            ConfigurationBackup.SaveSettingsAtomically(path, "second");
            Assert.Equal("second", File.ReadAllText(path));
            Assert.Equal("first", File.ReadAllText(path + ".bak"));
            Assert.False(File.Exists(path + ".tmp"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
