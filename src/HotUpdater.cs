/*
 * Checks a remote JSON manifest for a newer version and, when the user agrees, downloads the
 * package, checks its SHA-256, unpacks it to a temp folder and hands the file replacement to a
 * PowerShell script that runs once this process has exited. CheckForUpdateAsync yields the
 * manifest that ShowUpdateDialog takes. The dialog's update button calls
 * DownloadAndApplyUpdateAsync, which feeds status text back through a callback and, on success,
 * shuts the application down so the script can overwrite the program files. Both network methods
 * run on thread-pool tasks and report failures as result values rather than thrown exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace NorleRio
{
    /// <summary>热更新：读取远程版本清单，比较版本，下载更新包并替换程序目录。</summary>
    public static class HotUpdater
    {
        /// <summary>
        /// Compared with the manifest version through System.Version, so it must stay parseable
        /// (two to four dot-separated numbers) or no update is ever reported.
        /// </summary>
        public const string CurrentVersion = "1.3.1";

        /// <summary>
        /// Returns only the environment-variable URL when it is set and non-empty, otherwise the
        /// built-in list, which CheckForUpdateAsync tries in order.
        /// </summary>
        private static string[] GetManifestUrls()
        {
            string configured = Environment.GetEnvironmentVariable("NORLERIO_UPDATE_URL");
            if (!string.IsNullOrEmpty(configured)) return new[] { configured };
            return new[]
            {
                "https://updates.example/downloads/version.json",
                "https://203.0.113.10/downloads/version.json",
            };
        }

        private static void EnsureTls()
        {
            // ORs TLS 1.2 into the process-wide protocol set, keeping any protocols already
            // enabled, and is called before each download.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Succeeds with the first manifest that has a non-blank version; if every URL throws or
        /// yields no usable manifest, it returns Success false with an error message.
        /// </summary>
        public static Task<UpdateCheckResult> CheckForUpdateAsync()
        {
            return Task.Run(() =>
            {
                EnsureTls();
                // Stays as the reported error when no URL throws but none returns a usable
                // manifest.
                string lastError = "无法连接更新服务器";

                foreach (var url in GetManifestUrls())
                {
                    try
                    {
                        using (var wc = new WebClient())
                        {
                            wc.Encoding = Encoding.UTF8;
                            wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                            // Appends the current Unix time in seconds as a query string, so
                            // caches see each check as a new URL.
                            var raw = wc.DownloadString(url + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                            var ser = new JavaScriptSerializer();
                            var manifest = ser.Deserialize<UpdateManifest>(raw);

                            // A null manifest or blank version moves on to the next URL without
                            // recording an error.
                            if (manifest == null || string.IsNullOrWhiteSpace(manifest.version))
                                continue;

                            bool hasUpdate = false;
                            Version remote, local;
                            // Version compares numerically by component: remote "1.3.2" against
                            // local 1.3.1 gives true, and "1.10.0" beats "1.9.0". If either string
                            // fails to parse, hasUpdate stays false while Success is still true.
                            if (Version.TryParse(manifest.version.Trim(), out remote)
                                && Version.TryParse(CurrentVersion, out local))
                                hasUpdate = remote > local;

                            return new UpdateCheckResult
                            {
                                Success = true,
                                HasUpdate = hasUpdate,
                                Manifest = manifest
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the most recent failure's message is kept, so after trying every
                        // URL the last one's error is returned.
                        lastError = ex.Message;
                    }
                }

                return new UpdateCheckResult { Success = false, HasUpdate = false, Error = lastError };
            });
        }

        /// <summary>下载热更新包并替换程序目录，完成后由安装脚本重新启动。</summary>
        public static Task<string> DownloadAndApplyUpdateAsync(UpdateManifest manifest, Action<string> onStatus)
        {
            // Returns null on success and a user-facing error string on any failure, so callers
            // test the string rather than catch exceptions.
            return Task.Run(() =>
            {
                // The download URL and hash are required; the version is not checked here, and a
                // null version simply adds nothing to the file names below.
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.downloadUrl) || string.IsNullOrWhiteSpace(manifest.sha256))
                    return "无效的更新清单";

                EnsureTls();
                var tempRoot = Path.GetTempPath();
                // For version 1.3.2 this gives pridenix_update_1.3.2.zip and folder
                // pridenix_update_1.3.2_dir in the user's temp folder.
                var zipPath = Path.Combine(tempRoot, "pridenix_update_" + manifest.version + ".zip");
                var stagingDir = Path.Combine(tempRoot, "pridenix_update_" + manifest.version + "_dir");

                try
                {
                    onStatus?.Invoke("正在下载更新包 v" + manifest.version + "...");
                    // Removes a zip left by an earlier attempt for the same version before
                    // downloading again.
                    if (File.Exists(zipPath)) File.Delete(zipPath);

                    using (var wc = new WebClient())
                        wc.DownloadFile(manifest.downloadUrl, zipPath);

                    onStatus?.Invoke("正在校验安装包完整性...");
                    // ComputeSha256 yields lowercase hex; the manifest hash is trimmed and
                    // compared ignoring case, so uppercase or padded hashes still match.
                    var actual = ComputeSha256(zipPath);
                    if (!string.Equals(actual, manifest.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // A failed delete is ignored so the checksum message is what gets
                        // returned.
                        try { File.Delete(zipPath); } catch { }
                        return "更新包 SHA-256 校验失败，已取消更新";
                    }

                    onStatus?.Invoke("正在解压热更新文件...");
                    // ZipFile.ExtractToDirectory throws when a target file already exists, so a
                    // staging folder from an earlier attempt is removed first.
                    if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
                    ZipFile.ExtractToDirectory(zipPath, stagingDir);

                    // Trailing separators are trimmed so the destination written into the script
                    // is a bare folder path.
                    var appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                    var exePath = Process.GetCurrentProcess().MainModule.FileName;
                    // The process ID lets the script wait for this exact process to exit before
                    // copying over its files.
                    var currentPid = Process.GetCurrentProcess().Id;
                    var scriptPath = Path.Combine(tempRoot, "pridenix_apply_update.ps1");

                    // The script waits up to 15 seconds for this process, pauses, copies the
                    // staged files over the program folder, restarts the executable, then deletes
                    // the zip, the staging folder and itself; errors are silenced so later steps
                    // still run.
                    var script = new StringBuilder();
                    script.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
                    script.AppendLine("Wait-Process -Id " + currentPid + " -Timeout 15");
                    script.AppendLine("Start-Sleep -Milliseconds 400");
                    // Single quotes are doubled because that is the escape inside PowerShell
                    // single-quoted strings: a folder named it's becomes it''s.
                    script.AppendLine("Copy-Item -Path '" + stagingDir.Replace("'", "''") + "\\*' -Destination '" + appDir.Replace("'", "''") + "' -Recurse -Force");
                    script.AppendLine("Start-Process -FilePath '" + exePath.Replace("'", "''") + "'");
                    script.AppendLine("Remove-Item -Path '" + zipPath.Replace("'", "''") + "' -Force");
                    script.AppendLine("Remove-Item -Path '" + stagingDir.Replace("'", "''") + "' -Recurse -Force");
                    script.AppendLine("Remove-Item -Path $MyInvocation.MyCommand.Path -Force");

                    // Written as UTF-8 without a byte-order mark.
                    File.WriteAllText(scriptPath, script.ToString(), new UTF8Encoding(false));

                    onStatus?.Invoke("即将重启以完成热更新...");
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // Started without waiting; the script stays blocked in Wait-Process until the
                    // shutdown below lets this process exit.
                    Process.Start(psi);

                    // This runs on a pool thread, so Shutdown is queued to the UI dispatcher; the
                    // null return reaches the caller while that shutdown is still pending.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Application.Current.Shutdown();
                    }));

                    return null;
                }
                catch (Exception ex)
                {
                    // Any exception from downloading, extracting, writing the script or starting
                    // PowerShell becomes an error string here.
                    return "热更新失败: " + ex.Message;
                }
            });
        }

        /// <summary>
        /// Streams the file through SHA-256 and writes two lowercase hex digits per byte, giving a
        /// 64-character string.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                var hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>暗色主题「发现新版本」对话框</summary>
        public static void ShowUpdateDialog(Window owner, UpdateManifest manifest)
        {
            // No dialog is shown without a manifest.
            if (manifest == null) return;

            // Borderless and transparent, so the rounded Border with its drop shadow below forms
            // the visible frame; its 12-pixel margin leaves room for the shadow.
            var win = new Window
            {
                Title = "肆玩修改器 · 发现新版本",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner
            };

            var outer = new Border
            {
                Background = new SolidColorBrush(DarkTheme.BgSurface),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(12),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 22,
                    ShadowDepth = 4,
                    Opacity = 0.65
                }
            };

            var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };

            // 标题栏
            var titleBar = new Grid
            {
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 0, 14)
            };
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // With no system title bar, dragging is wired by hand; DragMove is only valid while
            // the left button is down.
            titleBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed) win.DragMove();
            };

            var titleLeft = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(32, 250, 204, 21)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(90, 250, 204, 21)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = new TextBlock
            {
                Text = "⚡ 热更新",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.BrandGold)
            };
            titleLeft.Children.Add(badge);
            titleLeft.Children.Add(new TextBlock
            {
                Text = "发现肆玩修改器新版本",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                VerticalAlignment = VerticalAlignment.Center
            });
            titleBar.Children.Add(titleLeft);

            var closeBtn = new Button
            {
                Content = "✕",
                Width = 28,
                Height = 28,
                FontSize = 13,
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            closeBtn.Click += (s, e) => win.Close();
            // The title fills the star-width first column and the close button sits in the
            // auto-width second one.
            Grid.SetColumn(closeBtn, 1);
            titleBar.Children.Add(closeBtn);
            panel.Children.Add(titleBar);

            // 版本对比
            var verRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 14)
            };
            verRow.Children.Add(CreateVerPill("当前版本 v" + CurrentVersion,
                DarkTheme.BgCard, DarkTheme.TextMuted, DarkTheme.BorderSubtle));
            verRow.Children.Add(new TextBlock
            {
                Text = "  →  ",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Shows the manifest version as given, without the trimming used when comparing.
            verRow.Children.Add(CreateVerPill("最新版本 v" + manifest.version,
                Color.FromArgb(28, 16, 185, 129), DarkTheme.AccentEmerald,
                Color.FromArgb(90, 16, 185, 129)));
            panel.Children.Add(verRow);

            // 更新说明
            var notesCard = new Border
            {
                Background = new SolidColorBrush(DarkTheme.BgCard),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var notesStack = new StackPanel();
            notesStack.Children.Add(new TextBlock
            {
                Text = "更新内容说明",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                Margin = new Thickness(0, 0, 0, 6)
            });
            // Blank or missing release notes fall back to a generic message.
            var notesText = string.IsNullOrWhiteSpace(manifest.notes)
                ? "优化客户端性能与稳定性，建议立即更新。"
                : manifest.notes;
            // Caps the notes at 160 pixels so long text scrolls instead of growing the
            // height-sized window.
            var notesScroll = new ScrollViewer
            {
                MaxHeight = 160,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            notesScroll.Content = new TextBlock
            {
                Text = notesText,
                FontSize = 12.8,
                LineHeight = 20,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                TextWrapping = TextWrapping.Wrap
            };
            notesStack.Children.Add(notesScroll);
            notesCard.Child = notesStack;
            panel.Children.Add(notesCard);

            // Hidden until an update starts, then reused for progress and error text.
            var statusText = new TextBlock
            {
                Text = "",
                FontSize = 12,
                Foreground = new SolidColorBrush(DarkTheme.AccentCyan),
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(statusText);

            // 按钮
            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var laterBtn = new Button
            {
                Content = "稍后更新",
                Padding = new Thickness(16, 8, 16, 8),
                FontSize = 12.5,
                Background = new SolidColorBrush(DarkTheme.BgInput),
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                Cursor = Cursors.Hand
            };
            laterBtn.Click += (s, e) => win.Close();

            var updateNowBtn = new Button
            {
                Content = "⚡ 立即热更新",
                Padding = new Thickness(20, 8, 20, 8),
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(DarkTheme.BrandGold),
                Foreground = new SolidColorBrush(Color.FromRgb(12, 14, 20)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // Disables all three buttons so the dialog cannot be closed or the update started
            // twice while it runs.
            updateNowBtn.Click += async (s, e) =>
            {
                updateNowBtn.IsEnabled = false;
                laterBtn.IsEnabled = false;
                closeBtn.IsEnabled = false;
                updateNowBtn.Content = "正在更新...";
                statusText.Visibility = Visibility.Visible;
                statusText.Foreground = new SolidColorBrush(DarkTheme.AccentCyan);
                statusText.Text = "正在连接服务器下载更新包...";

                // The status callback fires on a pool thread, so each message is marshalled to the
                // window's dispatcher; the await itself resumes on the UI thread.
                var err = await DownloadAndApplyUpdateAsync(manifest, msg =>
                {
                    win.Dispatcher.BeginInvoke(new Action(() => statusText.Text = msg));
                });

                // On success nothing is undone because the application is shutting down; on
                // failure the error shows in the danger colour and the buttons return, the main
                // one relabelled for retry.
                if (!string.IsNullOrEmpty(err))
                {
                    statusText.Foreground = new SolidColorBrush(DarkTheme.AccentDanger);
                    statusText.Text = err;
                    updateNowBtn.IsEnabled = true;
                    laterBtn.IsEnabled = true;
                    closeBtn.IsEnabled = true;
                    updateNowBtn.Content = "重试热更新";
                }
            };

            btnRow.Children.Add(laterBtn);
            btnRow.Children.Add(updateNowBtn);
            panel.Children.Add(btnRow);

            outer.Child = panel;
            win.Content = outer;
            // Blocks until the user closes the dialog or the application shuts down after a
            // successful update.
            win.ShowDialog();
        }

        /// <summary>
        /// Builds the rounded, bordered label used for both the current and the latest version,
        /// coloured by the three arguments.
        /// </summary>
        private static Border CreateVerPill(string text, Color bg, Color fg, Color border)
        {
            var b = new Border
            {
                Background = new SolidColorBrush(bg),
                BorderBrush = new SolidColorBrush(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4, 10, 4)
            };
            b.Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(fg)
            };
            return b;
        }
    }
}
