// Stand-in for the Windows shell's WScript.Shell COM object, compiled in only where the build is not on Windows.
// Interaction.CreateObject("WScript.Shell") finds it by its ProgId; Save() writes the shortcut as plain text lines.
using System.IO;
using System.Runtime.InteropServices;

namespace FlowKitSetup1Click.Stubs
{
    [ProgId("WScript.Shell")]
    public class WScriptShell
    {
        public WshShortcut CreateShortcut(string path)
        {
            return new WshShortcut { FullName = path };
        }
    }

    public class WshShortcut
    {
        public string FullName { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FullName));
            File.WriteAllLines(FullName, new[]
            {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "Description=" + Description,
                "IconLocation=" + IconLocation
            });
        }
    }
}
