/*
 * A borderless dialog runs a two-step sign-in. First the user logs in or registers with a username
 * and password. Then, unless the returned session already has a locked, non-blank nickname, the
 * user picks a display nickname. Both network-style calls to CryptoLicense run on a worker thread,
 * and the step-one session is held in _pendingSession until step two is skipped or completes. Both
 * steps share one window: the credentials panel collapses and the nickname panel, built hidden in
 * the constructor, becomes visible. The caller must show this with ShowDialog, because setting
 * DialogResult requires it, and it reads ResultSession only when the result is true.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorleRio
{
    public class AuthWindow : Window
    {
        /// <summary>
        /// Decides whether OnAuthSubmit calls Register or Login. Only SetMode changes it, and its
        /// false start matches the login tab being created in its active style.
        /// </summary>
        private bool _isRegisterMode = false;
        private Button _tabLogin;
        private Button _tabRegister;
        private TextBox _userBox;
        private PasswordBox _passBox;
        private Button _submitBtn;
        private TextBlock _errorText;
        private StackPanel _authPanel;

        // Step-2 nickname panel
        private StackPanel _nickPanel;
        private TextBox _nickBox;
        private TextBlock _nickErr;
        private Button _nickConfirmBtn;

        /// <summary>
        /// Set only after a successful step one. The nickname panel becomes visible only after
        /// that, so OnNicknameConfirm can read its Username without a null check.
        /// </summary>
        private AuthSession _pendingSession;

        /// <summary>
        /// Stays null unless the dialog ends with DialogResult true. It is then either the step-one
        /// session or the one returned by SetNickname.
        /// </summary>
        public AuthSession ResultSession { get; private set; }
        private static readonly string[] NickPrefixes = new[] { "肆玩指挥官", "暗影统帅", "星际猎手", "疾风战神", "铁血元帅", "黎明先锋", "苍穹骑士", "极光游侠" };

        /// <summary>
        /// Seeds a fresh Random from a new Guid's hash, so that two quick clicks do not share a
        /// time-based seed and repeat a name. Next(1000, 9999) excludes its upper bound, so the
        /// suffix is always four digits, from 1000 to 9998. For example, index 2 with 4521 gives
        /// the third prefix, "_", then 4521, which is nine characters and inside the 2–20 range
        /// that OnNicknameConfirm accepts.
        /// </summary>
        private static string GenerateRandomNick()
        {
            var r = new Random(Guid.NewGuid().GetHashCode());
            return $"{NickPrefixes[r.Next(NickPrefixes.Length)]}_{r.Next(1000, 9999)}";
        }

        public AuthWindow()
        {
            Title = "账号登录 // PRIDENIX GAMES";
            Width = 430; Height = 380;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF only allows AllowsTransparency with WindowStyle.None. The transparent window
            // background lets the Border's rounded corners show instead of a rectangle.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");

            var iconFrame = AssetLoader.LoadIconFrame("app_icon.png");
            // The icon is assigned only when the asset loads, so a missing file leaves the default
            // icon rather than a null.
            if (iconFrame != null) Icon = iconFrame;

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(12, 16, 26)),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(28, 22, 28, 24)
            };

            var rootStack = new StackPanel();

            // Header bar
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 16), Background = Brushes.Transparent };
            // With the title bar removed, this grid is the drag handle. Its transparent (not null)
            // background makes the empty area hit-testable, and the Pressed check guards DragMove,
            // which throws if the left button is not down.
            headerGrid.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            var headerImg = new Image
            {
                Source = AssetLoader.LoadImage("logo_dark.png"),
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            headerGrid.Children.Add(headerImg);

            var closeBtn = new Button
            {
                Content = "✕", HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brushes.Transparent, Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                BorderThickness = new Thickness(0), FontSize = 14, Cursor = Cursors.Hand
            };
            // Marks the dialog as cancelled, so the caller sees false and ResultSession stays
            // null.
            closeBtn.Click += (s, e) => { DialogResult = false; Close(); };
            headerGrid.Children.Add(closeBtn);
            rootStack.Children.Add(headerGrid);

            // ── Auth panel (username + password + mode tabs) ───
            _authPanel = new StackPanel();

            var modePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            _tabLogin    = CreateTabBtn("登录账号",  true);
            _tabRegister = CreateTabBtn("注册新账号", false);
            _tabLogin.Click    += (s, e) => SetMode(false);
            _tabRegister.Click += (s, e) => SetMode(true);
            modePanel.Children.Add(_tabLogin);
            modePanel.Children.Add(_tabRegister);
            _authPanel.Children.Add(modePanel);

            _authPanel.Children.Add(MakeLabel("用户名（3~24位字母/数字/中文）"));
            _userBox = MakeTextBox();
            _authPanel.Children.Add(_userBox);

            _authPanel.Children.Add(MakeLabel("密码（至少6位）"));
            _passBox = new PasswordBox
            {
                Height = 38, Padding = new Thickness(10, 6, 10, 6),
                Background = new SolidColorBrush(DarkTheme.BgInput),
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1),
                FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Enter submits only while the button is enabled, so a request already in flight
            // cannot be sent again from the keyboard.
            _passBox.KeyDown += (s, e) => { if (e.Key == Key.Return && _submitBtn.IsEnabled) OnAuthSubmit(); };
            _authPanel.Children.Add(_passBox);

            _errorText = new TextBlock
            {
                Text = "", FontSize = 12,
                Foreground = new SolidColorBrush(DarkTheme.AccentDanger),
                Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap
            };
            _authPanel.Children.Add(_errorText);

            _submitBtn = new Button
            {
                Content = "立即登录", Height = 40,
                FontSize = 14.5, FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(DarkTheme.BrandGold),
                Foreground = new SolidColorBrush(Color.FromRgb(10, 12, 18)),
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand
            };
            _submitBtn.Click += (s, e) => OnAuthSubmit();
            _authPanel.Children.Add(_submitBtn);

            rootStack.Children.Add(_authPanel);

            // ── Nickname panel (shown after login if nickname not set) ──
            _nickPanel = new StackPanel { Visibility = Visibility.Collapsed };
            _nickPanel.Children.Add(new TextBlock {
                Text = "设置您的专属昵称", FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                Margin = new Thickness(0,4,0,6)
            });
            _nickPanel.Children.Add(new TextBlock {
                Text = "首次登录需设置展示昵称，保存后将永久锁定且不可修改。", FontSize = 12.5,
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                Margin = new Thickness(0,0,0,18), TextWrapping = TextWrapping.Wrap
            });

            // Nickname text box + random generate button side-by-side
            var nickRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The text box takes the remaining width, a fixed 10-pixel gap follows, and the dice
            // button sizes to its content in column 2.
            nickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            nickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _nickBox = MakeTextBox();
            _nickBox.Margin = new Thickness(0);
            // The box starts with a generated suggestion, so confirming without typing still
            // passes the length check.
            _nickBox.Text = GenerateRandomNick();
            Grid.SetColumn(_nickBox, 0);
            nickRow.Children.Add(_nickBox);

            var randomBtn = new Button
            {
                Content = "🎲 随机生成",
                Height = 38, Padding = new Thickness(12, 0, 12, 0),
                Background = new SolidColorBrush(DarkTheme.BgInput),
                Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                BorderBrush = new SolidColorBrush(DarkTheme.BrandGold),
                BorderThickness = new Thickness(1),
                FontSize = 12.5, FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            randomBtn.Click += (s, e) => _nickBox.Text = GenerateRandomNick();
            Grid.SetColumn(randomBtn, 2);
            nickRow.Children.Add(randomBtn);
            _nickPanel.Children.Add(nickRow);


            _nickErr = new TextBlock
            {
                Text = "", FontSize = 12,
                Foreground = new SolidColorBrush(DarkTheme.AccentDanger),
                Margin = new Thickness(0, 0, 0, 12)
            };
            _nickPanel.Children.Add(_nickErr);

            _nickConfirmBtn = new Button
            {
                Content = "确认昵称并进入（不可修改）", Height = 40,
                FontSize = 14, FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(DarkTheme.BrandGold),
                Foreground = new SolidColorBrush(Color.FromRgb(10, 12, 18)),
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand
            };
            _nickConfirmBtn.Click += (s, e) => OnNicknameConfirm();
            _nickPanel.Children.Add(_nickConfirmBtn);

            rootStack.Children.Add(_nickPanel);
            border.Child = rootStack;
            Content = border;
        }

        /// <summary>
        /// Clears any stale error and relabels the submit button. It restyles both tabs so exactly
        /// one looks active. The typed username and password are kept.
        /// </summary>
        private void SetMode(bool register)
        {
            _isRegisterMode = register;
            _errorText.Text = "";
            _submitBtn.Content = register ? "注册并登录" : "立即登录";
            StyleTab(_tabLogin, !register);
            StyleTab(_tabRegister, register);
        }

        private static Button CreateTabBtn(string text, bool active)
        {
            var b = new Button
            {
                Content = text, Padding = new Thickness(16, 7, 16, 7),
                Margin = new Thickness(0, 0, 10, 0), FontSize = 13, FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand
            };
            StyleTab(b, active);
            return b;
        }

        /// <summary>
        /// Active tabs get the gold fill with dark text and inactive ones the input background with
        /// muted text. New brushes are created on every call.
        /// </summary>
        private static void StyleTab(Button b, bool active)
        {
            b.Background = new SolidColorBrush(active ? DarkTheme.BrandGold : DarkTheme.BgInput);
            b.Foreground = new SolidColorBrush(active ? Color.FromRgb(10, 12, 18) : DarkTheme.TextMuted);
        }

        private static TextBlock MakeLabel(string txt) => new TextBlock {
            Text = txt, FontSize = 12, Foreground = new SolidColorBrush(DarkTheme.TextMuted),
            Margin = new Thickness(0, 0, 0, 5)
        };

        private static TextBox MakeTextBox() => new TextBox {
            Height = 38, Padding = new Thickness(10, 6, 10, 6),
            Background = new SolidColorBrush(DarkTheme.BgInput),
            Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
            BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1),
            FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // ── Step 1: login or register ─────────────────────────
        private async void OnAuthSubmit()
        {
            // The username is trimmed but the password is passed exactly as typed, so surrounding
            // spaces stay part of it. Empty input is caught here without calling CryptoLicense.
            string u = (_userBox.Text ?? "").Trim();
            string p = _passBox.Password ?? "";
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p))
            {
                _errorText.Text = "请输入用户名和密码";
                return;
            }
            // Disabled before the await to block a double submit. It is re-enabled after the call
            // whatever the outcome.
            _submitBtn.IsEnabled = false;
            _errorText.Text = "";
            // The mode is copied into a local before the background task starts. Switching tabs
            // while the request runs therefore does not change which call was made.
            bool isReg = _isRegisterMode;

            // The blocking CryptoLicense call runs off the UI thread. Its bool result and two out
            // values come back packed in one Tuple because the lambda can return only a single
            // value.
            var result = await Task.Run(() =>
            {
                AuthSession s;
                string msg;
                bool ok = isReg
                    ? CryptoLicense.Register(u, p, out s, out msg)
                    : CryptoLicense.Login(u, p, out s, out msg);
                return Tuple.Create(ok, s, msg);
            });

            _submitBtn.IsEnabled = true;

            // On failure the message from CryptoLicense is shown as is, and the user stays on the
            // credentials panel to retry.
            if (!result.Item1)
            {
                _errorText.Text = result.Item3;
                return;
            }

            _pendingSession = result.Item2;

            // Step two is skipped only when both conditions hold. A session that is locked but has
            // a blank nickname, or unlocked with a name, still goes to the nickname panel.
            if (_pendingSession.NicknameLocked && !string.IsNullOrWhiteSpace(_pendingSession.Nickname))
            {
                // Nickname already set — skip step 2, go straight in
                ResultSession = _pendingSession;
                DialogResult  = true;
                Close();
            }
            else
            {
                // Show nickname panel
                _authPanel.Visibility = Visibility.Collapsed;
                _nickPanel.Visibility = Visibility.Visible;
            }
        }

        // ── Step 2: set nickname ──────────────────────────────
        private async void OnNicknameConfirm()
        {
            string nick = (_nickBox.Text ?? "").Trim();
            // Length is counted in UTF-16 characters after trimming. A single character or 21
            // characters is rejected locally without a call.
            if (nick.Length < 2 || nick.Length > 20)
            {
                _nickErr.Text = "昵称长度需在 2~20 个字符之间";
                return;
            }
            _nickConfirmBtn.IsEnabled = false;
            _nickErr.Text = "";

            // The username is read on the UI thread before the worker task starts, so the lambda
            // captures a plain string.
            string username = _pendingSession.Username;
            var result = await Task.Run(() =>
            {
                AuthSession s;
                string msg;
                bool ok = CryptoLicense.SetNickname(username, nick, out s, out msg);
                return Tuple.Create(ok, s, msg);
            });

            _nickConfirmBtn.IsEnabled = true;

            // On failure the panel stays open with the button re-enabled, so another nickname can
            // be tried.
            if (!result.Item1)
            {
                _nickErr.Text = result.Item3;
                return;
            }

            // The session returned by SetNickname is handed out, not _pendingSession, so the
            // caller gets the version with the nickname applied.
            ResultSession = result.Item2;
            DialogResult  = true;
            Close();
        }
    }
}
