/*
 * Installs an application for the current user from a zip archive embedded in this assembly,
 * either silently from the command line or through a one-button window. Main reads the switches,
 * picks a target folder, and then either calls InstallerCore.RunInstall directly or hands the
 * folder to SetupForm. SetupForm runs the same method on a worker thread and feeds its progress
 * callback into a progress bar. RunInstall works in a fixed order: stop a running copy in the
 * target folder, extract the files, check that the executable exists, create shortcuts, write the
 * uninstall and autostart registry values, and optionally start the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace FlowKitSetup1Click
{
    static class Program
    {
        /// <summary>
        /// The default target is under the per-user local application data folder, so no
        /// administrator rights are needed to write there.
        /// </summary>
        public static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FlowKitEnterpriseOS");
        public const string ExeName = "FlowKit_Enterprise_OS.exe";
        public const string AppDisplayName = "FlowKit Enterprise OS v5.0 Pro";
        public const string PayloadResourceName = "FlowKitPayload.zip";

        /// <summary>
        /// A single-threaded apartment is required both by Windows Forms and by the WScript.Shell
        /// COM object used to create shortcuts.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            bool silent = false;
            bool autostart = false;
            bool nolaunch = false;
            string dir = null;

            // Switches are matched case-insensitively and unknown arguments are ignored. "--dir"
            // consumes the next argument as the folder and keeps its original case, but a trailing
            // "--dir" with no value is skipped.
            for (int i = 0; i < args.Length; i++)
            {
                string a = (args[i] ?? "").ToLowerInvariant();
                if (a == "--silent" || a == "/s" || a == "-s") silent = true;
                else if (a == "--autostart") autostart = true;
                else if (a == "--no-launch") nolaunch = true;
                else if (a == "--dir" && i + 1 < args.Length) dir = args[++i];
            }

            // A missing, empty or whitespace-only --dir value falls back to InstallDir.
            string targetDir = string.IsNullOrWhiteSpace(dir) ? InstallDir : dir;

            // Silent mode shows no window and reports no progress. The exit code is 0 on success
            // and 1 on any exception, with the message written to standard error.
            if (silent)
            {
                try
                {
                    // The program is started after installing unless --no-launch was given.
                    InstallerCore.RunInstall(targetDir, autostart, !nolaunch, null);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SETUP_ERROR: " + ex.Message);
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Application.Run blocks until the form closes, so a GUI run always returns 0, whether
            // or not installation succeeded.
            Application.Run(new SetupForm(targetDir));
            return 0;
        }
    }

    static class InstallerCore
    {
        // Callback progress(percent, message) + cài đặt dữ liệu riêng biệt, bảo lưu Key/Transaction cũ
        public static void RunInstall(string targetDir, bool enableAutoStart, bool launchAfter, Action<int, string> onProgress)
        {
            // Normalizing the path resolves a relative --dir against the current directory. It
            // also makes the later comparison with a running process's module path work on full
            // paths.
            targetDir = Path.GetFullPath(targetDir);
            // Wraps the optional callback so the steps below can report progress without null
            // checks; in silent mode the callback is null and reports are dropped.
            Action<int, string> report = (pct, msg) =>
            {
                if (onProgress != null) onProgress(pct, msg);
            };

            report(10, "Đang kiểm tra phiên bản đang chạy...");
            // Only processes whose executable path is exactly the target copy are killed; copies
            // run from elsewhere are left alone. Any failure, such as access denied on MainModule
            // or a process that already exited, is swallowed. Each kill waits up to three seconds
            // for exit so the files can be overwritten.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Program.ExeName)))
            {
                try
                {
                    string running = Path.Combine(targetDir, Program.ExeName);
                    if (string.Equals(p.MainModule.FileName, running, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                }
                catch { }
            }

            report(22, "Đang tạo thư mục cài đặt an toàn (không cần quyền Admin)...");
            Directory.CreateDirectory(targetDir);

            report(38, "Đang giải nén " + Program.AppDisplayName + " (giữ nguyên dữ liệu cũ)...");
            var asm = Assembly.GetExecutingAssembly();
            // A missing resource yields a null stream, which is turned into an exception so the
            // caller sees a failure instead of an empty install.
            using (Stream zipStream = asm.GetManifestResourceStream(Program.PayloadResourceName))
            {
                if (zipStream == null)
                {
                    throw new InvalidOperationException("Không tìm thấy gói dữ liệu nhúng " + Program.PayloadResourceName + "!");
                }

                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // Max(1, …) keeps the percentage division defined for an archive with no
                    // entries.
                    int total = Math.Max(1, zip.Entries.Count);
                    int done = 0;

                    foreach (var entry in zip.Entries)
                    {
                        // The counter advances before the skip, so directory entries (empty Name)
                        // still count toward progress even though nothing is written for them.
                        done++;
                        if (string.IsNullOrEmpty(entry.Name)) continue;

                        string relPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        string outPath = Path.Combine(targetDir, relPath);
                        string relPathLower = relPath.ToLowerInvariant();
                        // Giải nén thông minh: KHÔNG ghi đè CƠ SỞ DỮ LIỆU (*.db), KHÓA CƠ SỞ (*.pem)
                        if ((relPathLower.EndsWith(".db") || relPathLower.EndsWith(".pem")) && File.Exists(outPath)) continue;

                        // Entries may name nested folders that do not exist yet, so the parent
                        // directory is created before extracting.
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        entry.ExtractToFile(outPath, true);
                        // Extraction fills the range from 38 to 76 percent. For example, with 10
                        // entries, the fifth gives 38 + (int)(38.0 × 5 / 10) = 57.
                        int pct = 38 + (int)(38.0 * done / total);
                        report(pct, "Đang cài đặt: " + entry.Name);
                    }
                }
            }

            string exePath = Path.Combine(targetDir, Program.ExeName);
            // Fails before any shortcut or registry value is created if the archive did not supply
            // the executable.
            if (!File.Exists(exePath))
                throw new FileNotFoundException("Không tìm thấy tệp thực thi sau khi giải nén: " + exePath);

            report(82, "Đang tạo biểu tượng trên Desktop & Start Menu...");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            CreateShortcut(Path.Combine(desktop, Program.AppDisplayName + ".lnk"), exePath, targetDir,
                "FlowKit Enterprise OS v5.0 Pro — Quản Lý Nội Dung, Quảng Bá, Bán Phần Mềm & Thu Tiền");

            // The Start Menu shortcut goes into its own subfolder of the per-user Programs folder,
            // created first because the shortcut cannot be saved into a missing folder.
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FlowKit Enterprise OS");
            Directory.CreateDirectory(startMenu);
            CreateShortcut(Path.Combine(startMenu, Program.AppDisplayName + ".lnk"), exePath, targetDir,
                Program.AppDisplayName);

            report(90, "Đang đăng ký với Windows Apps & Features...");
            RegisterUninstallEntry(targetDir, exePath);

            if (enableAutoStart)
            {
                // CreateSubKey opens the Run key or creates it. The executable path is quoted so
                // paths with spaces survive, and the program is started with --minimized at logon.
                using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (run != null)
                        run.SetValue("FlowKitEnterpriseOS", "\"" + exePath + "\" --minimized");
                }
            }
            else
            {
                // With autostart off, any earlier Run value is removed. OpenSubKey returns null if
                // the key is absent, and passing false to DeleteValue avoids an exception when the
                // value is missing.
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (run != null)
                        run.DeleteValue("FlowKitEnterpriseOS", false);
                }
            }

            report(100, "Cài đặt hoàn tất 100%! Đang khởi chạy " + Program.AppDisplayName + "...");
            if (launchAfter)
            {
                var psi = new ProcessStartInfo(exePath)
                {
                    WorkingDirectory = targetDir,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
        }

        /// <summary>
        /// Uses the WScript.Shell COM object through late binding, so the shortcut properties are
        /// resolved at run time. Save overwrites an existing shortcut at the same path.
        /// </summary>
        static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string description)
        {
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            dynamic sc = shell.CreateShortcut(shortcutPath);
            sc.TargetPath = targetPath;
            sc.WorkingDirectory = workingDir;
            sc.Description = description;
            // ",0" selects the first icon embedded in the executable.
            sc.IconLocation = targetPath + ",0";
            sc.Save();
        }

        static void RegisterUninstallEntry(string targetDir, string exePath)
        {
            string batPath = Path.Combine(targetDir, "GO_CAI_DAT.bat");
            // The entry is written under the current user's hive, which lists the program in
            // Windows Apps & Features without administrator rights.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FlowKitEnterpriseOS"))
            {
                if (key == null) return;
                key.SetValue("DisplayName", Program.AppDisplayName);
                key.SetValue("DisplayVersion", "5.0.0");
                key.SetValue("Publisher", "JalneRex Software Hub");
                key.SetValue("InstallLocation", targetDir);
                key.SetValue("DisplayIcon", exePath);
                key.SetValue("UninstallString", "\"" + batPath + "\"");
                key.SetValue("URLInfoAbout", "https://software-hub.example/flowkit/");
                // Setting NoModify and NoRepair to 1 hides the Modify and Repair actions for this
                // entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
    }

    /// <summary>
    /// This is the interactive installer window. It holds the chosen folder and disables its button
    /// while RunInstall runs, so a second install cannot start; the button comes back only after a
    /// failure.
    /// </summary>
    class SetupForm : Form
    {
        private readonly string _targetDir;
        private readonly ProgressBar _bar;
        private readonly Label _statusLbl;
        private readonly CheckBox _chkAutoStart;
        private readonly Button _btnInstall;

        public SetupForm(string targetDir)
        {
            _targetDir = targetDir;
            Text = "Cài Đặt 1-Click — " + Program.AppDisplayName;
            Size = new Size(560, 390);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(10, 16, 32);
            ForeColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 10f);

            var header = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.FromArgb(18, 28, 52), Padding = new Padding(22, 16, 22, 12) };
            header.Controls.Add(new Label
            {
                Text = "FLOWKIT ENTERPRISE OS v5.0 PRO",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Color.FromArgb(52, 211, 153),
                AutoSize = true,
                Location = new Point(22, 16)
            });
            header.Controls.Add(new Label
            {
                Text = "Hệ Điều Hành Quản Lý Nội Dung · Quảng Bá · Xây & Bán Phần Mềm · Thu Tiền Toàn Cầu",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Location = new Point(22, 52)
            });
            Controls.Add(header);

            var info = new Label
            {
                Text =
                    "✓ Chạy độc lập 100% trên Windows 10 / 11 (x64) — KHÔNG cần Python hay quyền Admin\r\n" +
                    "✓ Tự tạo biểu tượng Desktop, Start Menu & Khay hệ thống (System Tray)\r\n" +
                    "✓ Hỗ trợ 8 ngôn ngữ, Key Ed25519 offline, VietQR 0% phí & Sổ Thuế S1-HKD 2026\r\n" +
                    "✓ Thư mục cài đặt: " + _targetDir,
                Location = new Point(24, 114),
                Size = new Size(500, 92),
                ForeColor = Color.FromArgb(203, 213, 225),
                Font = new Font("Segoe UI", 9.5f)
            };
            Controls.Add(info);

            _chkAutoStart = new CheckBox
            {
                Text = "Tự động khởi động gọn dưới khay hệ thống khi mở Windows",
                Checked = true,
                AutoSize = true,
                Location = new Point(24, 214),
                ForeColor = Color.FromArgb(147, 197, 253)
            };
            Controls.Add(_chkAutoStart);

            _bar = new ProgressBar
            {
                Location = new Point(24, 248),
                Size = new Size(498, 22),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100
            };
            Controls.Add(_bar);

            _statusLbl = new Label
            {
                Text = "Sẵn sàng cài đặt chỉ với 1 cú nhấp chuột (mất ~2 giây).",
                Location = new Point(24, 276),
                Size = new Size(498, 22),
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Segoe UI", 9f)
            };
            Controls.Add(_statusLbl);

            _btnInstall = new Button
            {
                Text = "⚡ CÀI ĐẶT NGAY (1-CLICK) & MỞ PHẦN MỀM",
                Location = new Point(24, 304),
                Size = new Size(498, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.FromArgb(2, 44, 34),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnInstall.FlatAppearance.BorderSize = 0;
            // The async lambda lets the click handler return at once while the install runs;
            // exceptions are caught inside StartInstallAsync.
            _btnInstall.Click += async (_, __) => await StartInstallAsync();
            Controls.Add(_btnInstall);
        }

        private async Task StartInstallAsync()
        {
            _btnInstall.Enabled = false;
            _btnInstall.Text = "ĐANG CÀI ĐẶT...";
            try
            {
                // The checkbox is read on the UI thread before switching to the worker thread,
                // because controls must not be touched from the worker.
                bool autoStart = _chkAutoStart.Checked;
                await Task.Run(() =>
                {
                    InstallerCore.RunInstall(_targetDir, autoStart, true, (pct, msg) =>
                    {
                        // Progress arrives on the worker thread, so updates are queued to the UI
                        // thread with BeginInvoke, skipped once the form is disposed.
                        if (IsDisposed) return;
                        BeginInvoke(new Action(() =>
                        {
                            // ProgressBar.Value throws outside 0 to 100, so the percentage is
                            // clamped first.
                            _bar.Value = Math.Max(0, Math.Min(100, pct));
                            _statusLbl.Text = msg;
                        }));
                    });
                });

                // After the await, execution resumes on the UI thread, so the button can be
                // updated directly. The window stays open briefly to show success, and closing it
                // ends Application.Run in Main.
                _btnInstall.Text = "✅ CÀI ĐẶT HOÀN TẤT 100%!";
                await Task.Delay(1200);
                Close();
            }
            catch (Exception ex)
            {
                // On failure the button is re-enabled with retry text, so the user can run the
                // whole install again.
                _btnInstall.Enabled = true;
                _btnInstall.Text = "⚡ THỬ CÀI ĐẶT LẠI";
                MessageBox.Show("Lỗi cài đặt: " + ex.Message, "FlowKit Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
