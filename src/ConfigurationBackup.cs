using System.IO;

namespace DalleRio;

internal static class ConfigurationBackup {
    public static void SaveSettingsAtomically(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The text goes to a file beside the target first, so a crash mid-write leaves only the
        // temporary file half-written and the target untouched.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        // Replace swaps the new file in and keeps the previous one as the .bak backup; the first
        // save has nothing to replace.
        if (File.Exists(path)) {
            File.Replace(temporary, path, path + ".bak");
        }
        else {
            File.Move(temporary, path);
        }
    }
}
