/*
 * Stand-in for the WScript.Shell COM object (Windows supplies it), compiled into BlueBat off
 * Windows, where CreateObject finds it by its ProgId. CreateShortcut returns a shortcut whose Save
 * writes a plain-text shortcut file with the target, arguments, working folder, icon and description.
 */
using System.Runtime.InteropServices;

namespace BlueBat.Stubs;

[ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public Shortcut CreateShortcut(string path) => new(path);

    public sealed class Shortcut(string path)
    {
        public string TargetPath { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string IconLocation { get; set; } = "";
        public string Description { get; set; } = "";

        public void Save()
        {
            // Mono has no Start menu folder, so a bare file name lands in the working folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllLines(path,
            [
                "[Shortcut]",
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
                "Description=" + Description,
            ]);
        }
    }
}
