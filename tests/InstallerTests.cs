/*
 * Drives the built setup program end to end as a child process and checks what it leaves behind:
 * files unpacked into the --dir folder, registry values read back from Mono's file-based registry,
 * plain-text shortcut files, exit codes and standard error. Each test instance gets a fresh
 * temporary root, which the constructor fills with HOME and working-directory folders and Dispose
 * deletes. Start launches setup with that folder layout, and Run waits for it and collects its
 * exit code and output. The two window tests use xdotool to find visible windows by name and
 * click, so they need a display with xdotool available.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace FlowKitSetup1Click.Tests
{
    // Runs the built setup program as a child process, with HOME (registry, Desktop) and the working
    // directory (Start Menu folder under Mono) in a temporary folder of each test's own.
    public class InstallerTests : IDisposable
    {
        const string ExeName = "FlowKit_Enterprise_OS.exe";
        const string ShortcutName = "FlowKit Enterprise OS v5.0 Pro.lnk";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FlowKitEnterpriseOS";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// ClickInstall searches window names for this text to find the window it clicks.
        /// </summary>
        const string InstallButton = "NGAY";

        static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlowKitSetup1Click.exe");
        /// <summary>
        /// A new GUID per instance, and xUnit makes one instance per test, so no two tests share
        /// folders.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "flowkit-test-" + Guid.NewGuid().ToString("N"));
        string Home { get { return Path.Combine(_root, "home"); } }
        string WorkDir { get { return Path.Combine(_root, "cwd"); } }
        /// <summary>
        /// The constructor does not create this folder, so setup must create it; the failure tests
        /// put a file at this path instead.
        /// </summary>
        string Dir { get { return Path.Combine(_root, "app"); } }
        /// <summary>
        /// The leading space lets it be appended to other flags, and the quotes keep a path with
        /// spaces as one argument.
        /// </summary>
        string DirArg { get { return " --dir \"" + Dir + "\""; } }

        public InstallerTests()
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(WorkDir);
        }

        public void Dispose()
        {
            // Any failure to delete is swallowed so Dispose never throws.
            try { Directory.Delete(_root, true); } catch { }
        }

        Process Start(string args)
        {
            var psi = new ProcessStartInfo(SetupExe, args)
            {
                UseShellExecute = false,
                WorkingDirectory = WorkDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Redirects the child's registry and Desktop into this test's own root.
            psi.EnvironmentVariables["HOME"] = Home;
            return Process.Start(psi);
        }

        (int Code, string Output, string Error) Run(string args)
        {
            using (var p = Start(args))
            {
                // Both pipes are drained concurrently before waiting, so a child that fills one
                // pipe's buffer cannot stall while the test waits on exit.
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                // A setup that hangs fails the test after 60 seconds instead of blocking the run.
                Assert.True(p.WaitForExit(60000), "setup did not finish");
                return (p.ExitCode, output.Result, error.Result);
            }
        }

        // Mono keeps Registry.CurrentUser as one values.xml a key under $HOME/.mono/registry.
        string RegistryValue(string key, string name)
        {
            // For example, UninstallKey maps to
            // home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/flowkitenterpriseos/values.xml.
            string file = Path.Combine(Home, ".mono", "registry", "CurrentUser",
                key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            // A key that was never written gives null, which the autostart check relies on.
            if (!File.Exists(file)) return null;
            return XDocument.Load(file).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        static string Xdotool(string args)
        {
            var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                // On timeout the process is killed and null is returned, which ClickInstall's
                // NotNull assertion turns into a failure.
                if (!p.WaitForExit(30000)) { p.Kill(); return null; }
                return output.Result;
            }
        }

        static void ClickInstall()
        {
            // --sync waits until a matching visible window exists, %1 targets the first match, and
            // the click lands 100,20 pixels inside that window.
            Assert.NotNull(Xdotool("search --sync --onlyvisible --name " + InstallButton + " mousemove --window %1 100 20 click 1"));
        }

        [Fact]
        public void SilentInstall_UnpacksPayloadAndRegistersUninstallEntry()
        {
            var r = Run("--silent --no-launch" + DirArg);

            Assert.Equal(0, r.Code);
            foreach (var file in new[] { ExeName, "GO_CAI_DAT.bat", "flowkit.db" })
                Assert.True(File.Exists(Path.Combine(Dir, file)), file);
            Assert.Equal("FlowKit Enterprise OS v5.0 Pro", RegistryValue(UninstallKey, "DisplayName"));
            Assert.Equal(Dir, RegistryValue(UninstallKey, "InstallLocation"));
            Assert.Equal("\"" + Path.Combine(Dir, "GO_CAI_DAT.bat") + "\"", RegistryValue(UninstallKey, "UninstallString"));
            // Without --autostart no Run entry may be written.
            Assert.Null(RegistryValue(RunKey, "FlowKitEnterpriseOS"));
            // With --no-launch the installed app's line must never appear.
            Assert.DoesNotContain(ExeName + " ran", r.Output);
        }

        [Fact]
        public void SilentInstall_WithAutostart_WritesRunEntry()
        {
            // /S works as the silent flag too.
            Assert.Equal(0, Run("/S --autostart --no-launch" + DirArg).Code);

            Assert.Equal("\"" + Path.Combine(Dir, ExeName) + "\" --minimized", RegistryValue(RunKey, "FlowKitEnterpriseOS"));
        }

        [Fact]
        public void SilentInstall_CreatesDesktopAndStartMenuShortcuts()
        {
            Assert.Equal(0, Run("--silent --no-launch" + DirArg).Code);

            var desktop = File.ReadAllLines(Path.Combine(Home, "Desktop", ShortcutName));
            Assert.Contains("TargetPath=" + Path.Combine(Dir, ExeName), desktop);
            Assert.Contains("WorkingDirectory=" + Dir, desktop);
            // Under Mono the Start Menu folder resolves inside the working directory.
            Assert.Contains("TargetPath=" + Path.Combine(Dir, ExeName),
                File.ReadAllLines(Path.Combine(WorkDir, "FlowKit Enterprise OS", ShortcutName)));
        }

        [Fact]
        public void SilentInstall_ThatFails_ExitsWithCode1AndSetupError()
        {
            // A file where the install folder should be makes the install fail.
            File.WriteAllText(Dir, "a file, not a folder");

            var r = Run("--silent --no-launch" + DirArg);

            Assert.Equal(1, r.Code);
            Assert.StartsWith("SETUP_ERROR: ", r.Error);
        }

        [Fact]
        public void Reinstall_KeepsDatabaseAndRewritesProgramFiles()
        {
            string db = Path.Combine(Dir, "flowkit.db"), exe = Path.Combine(Dir, ExeName);
            Assert.Equal(0, Run("--silent --no-launch" + DirArg).Code);
            // Kept to prove the second install restores the shipped program bytes.
            byte[] shipped = File.ReadAllBytes(exe);
            File.WriteAllText(db, "customer data");
            File.WriteAllText(exe, "changed");

            Assert.Equal(0, Run("--silent --no-launch" + DirArg).Code);

            Assert.Equal("customer data", File.ReadAllText(db));
            Assert.Equal(shipped, File.ReadAllBytes(exe));
        }

        [Fact]
        public void SilentInstall_StartsInstalledAppInItsFolder()
        {
            // Without --no-launch setup starts the installed app, whose output line shows the
            // directory it ran in.
            var r = Run("-s" + DirArg);

            Assert.Equal(0, r.Code);
            Assert.Contains(ExeName + " ran in " + Dir + " ", r.Output);
        }

        [Fact]
        public void SetupWindow_InstallButton_InstallsAndCloses()
        {
            using (var p = Start(DirArg))
            {
                ClickInstall();
                Assert.True(p.WaitForExit(60000), "the setup window did not close");
                Assert.Equal(0, p.ExitCode);
            }
            Assert.True(File.Exists(Path.Combine(Dir, ExeName)));
        }

        [Fact]
        public void SetupWindow_FailedInstall_ShowsErrorMessageAndStaysOpen()
        {
            File.WriteAllText(Dir, "a file, not a folder");
            using (var p = Start(DirArg))
            {
                ClickInstall();
                // Finding a visible window named "FlowKit Setup" after the click shows the window
                // is still up; the process is then killed since it would not exit by itself.
                Assert.False(string.IsNullOrEmpty(Xdotool("search --sync --onlyvisible --name \"FlowKit Setup\"")));
                Assert.False(p.HasExited);
                p.Kill();
            }
        }
    }
}
