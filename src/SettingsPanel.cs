/*
 * Builds a scrollable settings and account page in code, and reports what the user wants through
 * events instead of acting on it itself. The constructor runs BuildUI once. BuildUI creates every
 * control, keeps the two nickname text blocks in fields so UpdateNickname can rewrite them later,
 * and wraps each setting in a uniform row from CreateSettingRow. The privilege row asks
 * IsRunAsAdmin at build time and can relaunch the process elevated through RestartAsAdmin. The
 * version row runs a two-click update flow through HotUpdater, and the found manifest is held in a
 * local captured by the click handler between clicks.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorleRio
{
    // ═══════════ 设置与个人账号面板 ═══════════
    public class SettingsPanel : UserControl
    {
        /// <summary>
        /// Raised when the left mouse button is released over the header row with the arrow; the
        /// panel does not navigate on its own, so a listener must swap it out.
        /// </summary>
        public event Action BackRequested;
        public event Action<string> NicknameChanged;
        /// <summary>
        /// Raised by the logout button; the panel clears no state itself, so ending the session is
        /// left to the subscriber.
        /// </summary>
        public event Action LogoutRequested;

        /// <summary>
        /// These are fields because the nickname appears twice, on the profile card and in the
        /// nickname row, and UpdateNickname must change both.
        /// </summary>
        private TextBlock _cardNickname;
        private TextBlock _nickValueText;
        /// <summary>
        /// Starts true, so the pill toggle is created switched on; the toggle's callback overwrites
        /// it on each change.
        /// </summary>
        private bool _autoScanOnStart = true;

        public SettingsPanel(string initialNickname)
        {
            BuildUI(initialNickname);
        }

        public void UpdateNickname(string nickname)
        {
            if (_cardNickname != null) _cardNickname.Text = nickname;
            // Repeats the suffix used when the row was built, so updating to a nickname such as
            // Rio gives "Rio  (已锁定 · 不可修改)", the same format as the initial text.
            if (_nickValueText != null) _nickValueText.Text = nickname + "  (已锁定 · 不可修改)";
        }

        private void BuildUI(string initialNickname)
        {
            // Origin and center sit at (0.5, 0.3) in relative units, so the lighter dark-blue glow
            // is centered near the top third and fades into DarkTheme.BgRoot at 0.8 of the panel
            // size.
            var gradient = new RadialGradientBrush(
                Color.FromRgb(11, 19, 42), DarkTheme.BgRoot)
            {
                GradientOrigin = new Point(0.5, 0.3),
                Center = new Point(0.5, 0.3),
                RadiusX = 0.8, RadiusY = 0.8
            };

            // Holds the whole page; the vertical bar appears only when the rows are taller than
            // the available height.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = gradient,
                Padding = new Thickness(24, 16, 24, 24)
            };

            // MaxWidth 640 leaves room for the fixed 540-wide rows and the 460-wide card, and
            // centering keeps them in the middle of wide windows.
            var root = new StackPanel
            {
                MaxWidth = 640,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // ─── 返回按钮 + 标题 ───
            var backButton = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 22),
                Cursor = Cursors.Hand
            };
            // A corner radius of 13, half of the 26 width and height, makes the border a circle;
            // the glyph's -2 top margin lifts the arrow to look centered.
            var backCircle = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, 250, 204, 21)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = "‹", FontSize = 15, Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0)
                }
            };
            backButton.Children.Add(backCircle);
            backButton.Children.Add(new TextBlock
            {
                Text = "设置与个人账号", FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The null check skips raising the event when nothing has subscribed.
            backButton.MouseLeftButtonUp += delegate { if (BackRequested != null) BackRequested(); };
            root.Children.Add(backButton);

            // ─── 用户资料卡 ───
            var profileCard = new Grid { Margin = new Thickness(0, 0, 0, 24), Width = 460, Height = 128 };
            // Added first, so it is drawn beneath the card; its offset of 26 and 18 plus the
            // negative right and bottom margins push it 10 units past the grid, giving a backing
            // layer that peeks out at the lower right.
            profileCard.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(220, 226, 238)),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(26, 18, -10, -10)
            });
            // Added after the backing border into the same grid cell, so it covers it; the
            // gradient runs between the two blues at a 25 degree angle.
            var profileInfo = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(22, 16, 22, 16),
                Background = new LinearGradientBrush(
                    Color.FromRgb(64, 72, 236),
                    Color.FromRgb(94, 62, 224), 25)
            };
            var profileStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A radius of 31 on a 62 by 62 border makes the avatar round.
            var avatar = new Border
            {
                Width = 62, Height = 62, CornerRadius = new CornerRadius(31),
                Background = new SolidColorBrush(Color.FromRgb(18, 22, 34)),
                BorderBrush = new SolidColorBrush(DarkTheme.BrandGold),
                BorderThickness = new Thickness(2),
                Margin = new Thickness(0, 0, 18, 0),
                Child = new TextBlock
                {
                    Text = "\u26A1", FontSize = 26, Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            profileStack.Children.Add(avatar);
            var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _cardNickname = new TextBlock
            {
                Text = initialNickname, FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White)
            };
            nameStack.Children.Add(_cardNickname);
            var idBadge = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0)
            };
            idBadge.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(15, 20, 32)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = "本地离线版 · 永久", FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(DarkTheme.BrandGold)
                }
            });
            // The ID comes only from the machine name. For example, a machine named DESKTOP-01
            // shows "ID: ELLETIX-DESKTOP-01", and two machines with the same name show the same ID.
            idBadge.Children.Add(new TextBlock
            {
                Text = "ID: ELLETIX-" + Environment.MachineName, FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(200, 230, 235, 255)),
                VerticalAlignment = VerticalAlignment.Center
            });
            nameStack.Children.Add(idBadge);
            profileStack.Children.Add(nameStack);
            profileInfo.Child = profileStack;
            profileCard.Children.Add(profileInfo);
            root.Children.Add(profileCard);

            // Kept in _nickValueText so UpdateNickname can rewrite this row with the same suffix.
            _nickValueText = new TextBlock
            {
                Text = initialNickname + "  (已锁定 · 不可修改)",
                FontSize = 12,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                VerticalAlignment = VerticalAlignment.Center
            };
            root.Children.Add(CreateSettingRow("个人昵称", _nickValueText));

            // Checked once while building, so the label and button stay as they are until the
            // panel is rebuilt; the elevation button is added only when not running as
            // administrator.
            bool isAdmin = IsRunAsAdmin();
            var privilegePanel = new StackPanel { Orientation = Orientation.Horizontal };
            privilegePanel.Children.Add(new TextBlock
            {
                Text = isAdmin ? "已获取管理员权限" : "当前为标准权限",
                FontSize = 12,
                Foreground = new SolidColorBrush(isAdmin ? DarkTheme.AccentEmerald : DarkTheme.TextMuted),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
            if (!isAdmin)
            {
                var adminBtn = new Button
                {
                    Content = "立即提权",
                    Padding = new Thickness(10, 3, 10, 3),
                    FontSize = 11.5,
                    Background = new SolidColorBrush(DarkTheme.BrandGold),
                    Foreground = new SolidColorBrush(Color.FromRgb(12, 14, 20)),
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                adminBtn.Click += delegate { RestartAsAdmin(); };
                privilegePanel.Children.Add(adminBtn);
            }
            root.Children.Add(CreateSettingRow("权限状态", privilegePanel));

            // The callback only stores the new state in _autoScanOnStart.
            var toggleAutoScan = DarkTheme.CreatePillToggle(_autoScanOnStart, delegate(bool on) { _autoScanOnStart = on; });
            root.Children.Add(CreateSettingRow("启动时扫描本地游戏库", toggleAutoScan));

            root.Children.Add(CreateSettingRow("游戏库扫描目录", new TextBlock
            {
                Text = "D:\\Games\\RTS  ·  D:\\Games\\FTG",
                FontSize = 12,
                Foreground = new SolidColorBrush(DarkTheme.AccentCyan)
            }));

            var versionPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var versionText = new TextBlock
            {
                Text = "v1.3.1 (x64)",
                FontSize = 12,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            var updateStatus = new TextBlock
            {
                Text = "",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            var checkUpdateBtn = new Button
            {
                Content = "检查更新",
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 11.5,
                Background = new SolidColorBrush(DarkTheme.BgInput), // 未发现新版本：深色描边
                Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            // Captured by the click handler and kept across clicks: null means the next click
            // checks for updates, non-null means it downloads and applies this manifest.
            UpdateManifest pendingManifest = null;
            checkUpdateBtn.Click += async delegate
            {
                // Second stage, reached only after a check found an update; once set, the manifest
                // is never cleared, so each later click, including a retry, takes this path.
                if (pendingManifest != null)
                {
                    checkUpdateBtn.IsEnabled = false;
                    checkUpdateBtn.Content = "更新中...";
                    // Progress messages go through Dispatcher.BeginInvoke, so updateStatus is
                    // written on the UI thread whatever thread the updater reports from.
                    string updateDetail = await HotUpdater.DownloadAndApplyUpdateAsync(
                        pendingManifest,
                        (msg) => Dispatcher.BeginInvoke((Action)(() => updateStatus.Text = msg)));
                    // A non-empty string is treated as an error detail and re-enables the button
                    // for a retry; a null or empty result leaves the button disabled with its
                    // in-progress text.
                    if (!string.IsNullOrEmpty(updateDetail))
                    {
                        updateStatus.Text = updateDetail;
                        updateStatus.Foreground = new SolidColorBrush(DarkTheme.AccentDanger);
                        checkUpdateBtn.IsEnabled = true;
                        checkUpdateBtn.Content = "重试更新";
                    }
                    // Returning here keeps an apply click from also running a new check.
                    return;
                }

                // Disabled for the duration of the check so repeated clicks cannot start
                // overlapping checks; the code after the await resumes on the UI thread, so it can
                // touch the controls directly.
                checkUpdateBtn.IsEnabled = false;
                updateStatus.Text = "正在检查...";
                updateStatus.Foreground = new SolidColorBrush(DarkTheme.TextMuted);
                var result = await HotUpdater.CheckForUpdateAsync();
                checkUpdateBtn.IsEnabled = true;

                // Success is tested first, so a failed result never reaches the branch that reads
                // Manifest.
                if (!result.Success)
                {
                    updateStatus.Text = "检查失败";
                    updateStatus.Foreground = new SolidColorBrush(DarkTheme.AccentDanger);
                }
                else if (result.HasUpdate)
                {
                    // Storing the manifest turns the next click into the apply path, and the
                    // button's text and gold colors change to match.
                    pendingManifest = result.Manifest;
                    updateStatus.Text = "发现新版本 v" + result.Manifest.version;
                    updateStatus.Foreground = new SolidColorBrush(DarkTheme.AccentEmerald);
                    checkUpdateBtn.Content = "立即热更新";
                    // 更醒目的配色：金底深字
                    checkUpdateBtn.Background = new SolidColorBrush(DarkTheme.BrandGold);
                    checkUpdateBtn.Foreground = new SolidColorBrush(Color.FromRgb(12, 14, 20));
                    // The dialog is given the window hosting this panel as its owner;
                    // Window.GetWindow returns null if the panel is not in a window.
                    HotUpdater.ShowUpdateDialog(Window.GetWindow(this), result.Manifest);
                }
                else
                {
                    updateStatus.Text = "已是最新版本";
                    updateStatus.Foreground = new SolidColorBrush(DarkTheme.AccentEmerald);
                }
            };

            versionPanel.Children.Add(versionText);
            versionPanel.Children.Add(updateStatus);
            versionPanel.Children.Add(checkUpdateBtn);
            root.Children.Add(CreateSettingRow("当前版本", versionPanel));

            var openAppDirBtn = new Button
            {
                Content = "打开程序目录",
                Padding = new Thickness(12, 4, 12, 4),
                FontSize = 11.5,
                Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                Background = new SolidColorBrush(DarkTheme.BgInput),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            openAppDirBtn.Click += delegate {
                // Explorer receives the application's base directory as its argument; any
                // exception is swallowed, so a failed launch simply does nothing.
                try { Process.Start("explorer.exe", AppDomain.CurrentDomain.BaseDirectory); }
                catch { }
            };
            root.Children.Add(CreateSettingRow("程序位置", openAppDirBtn));

            var logoutBtn = new Button
            {
                Content = "退出当前账号",
                Padding = new Thickness(14, 5, 14, 5),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(DarkTheme.AccentDanger),
                Background = new SolidColorBrush(Color.FromArgb(40, 248, 113, 113)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(90, 248, 113, 113)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            // Same pattern as the back row: the event is raised only when there are subscribers.
            logoutBtn.Click += delegate { if (LogoutRequested != null) LogoutRequested(); };
            root.Children.Add(CreateSettingRow("账号会话", logoutBtn));

            scroll.Content = root;
            Content = scroll;
        }

        /// <summary>
        /// The label takes the star column and the content takes the auto column, so the content is
        /// sized to what it needs and pushed against the right edge of the 540-wide row. The
        /// content element must not already have a parent, because WPF allows an element only one
        /// parent and adding it again throws.
        /// </summary>
        private static Border CreateSettingRow(string label, UIElement rightContent)
        {
            var row = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(13, 16, 24)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(24, 30, 44)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 12, 18, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Width = 540
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                VerticalAlignment = VerticalAlignment.Center
            });

            // The column is set before the element is added, and the label added above stays in
            // the default column 0.
            Grid.SetColumn(rightContent, 1);
            grid.Children.Add(rightContent);
            row.Child = grid;
            return row;
        }

        private static bool IsRunAsAdmin()
        {
            try
            {
                // The identity is disposed after the role check; any exception, such as failing to
                // read the token, reports not-admin, so the panel then offers the elevation
                // button.
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        private static void RestartAsAdmin()
        {
            try
            {
                // The runas verb needs UseShellExecute to be true and triggers the elevation
                // prompt for a new copy of this executable; if the user declines, Process.Start
                // throws, the exception is swallowed, and the current instance keeps running.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    Verb = "runas",
                    UseShellExecute = true
                });
                // Shutdown runs only after Process.Start returned, so the app closes only once the
                // elevated copy has been launched.
                Application.Current.Shutdown();
            }
            catch { }
        }
    }
}
