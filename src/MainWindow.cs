/*
 * Builds one home panel that greets the nickname and offers two buttons, then swaps the window's
 * Content between that panel and a newly built MembershipPanel or SettingsPanel. Each panel's
 * BackRequested puts the same cached home panel back. Signing out from settings clears the saved
 * session and shows the sign-in dialog owned by this window. A cancelled dialog shuts the
 * application down; otherwise the home panel comes back with the new nickname.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorleRio
{
    /// <summary>主窗口：首页显示当前昵称，并打开会员中心与设置面板。</summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Built once and reused, so returning from a panel shows the same elements with the
        /// greeting already set.
        /// </summary>
        private readonly UIElement _home;
        private readonly TextBlock _nicknameText;
        /// <summary>
        /// Kept so each new SettingsPanel gets the nickname shown last, including one from a
        /// sign-in after logout.
        /// </summary>
        private string _nickname;

        public MainWindow(string nickname)
        {
            Title = "NorleRio";
            Width = 1000; Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(DarkTheme.BgRoot);
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            var iconFrame = AssetLoader.LoadIconFrame("app_icon.png");
            // The window keeps its default icon when the asset can't be loaded, since
            // LoadIconFrame gives null instead of throwing.
            if (iconFrame != null) Icon = iconFrame;

            var home = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _nicknameText = new TextBlock
            {
                FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 24)
            };
            home.Children.Add(_nicknameText);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(CreateHomeButton("会员中心与激活兑换", ShowMembership));
            buttons.Children.Add(CreateHomeButton("设置与个人账号", ShowSettings));
            home.Children.Add(buttons);
            _home = home;

            ShowHome(nickname);
        }

        private static Button CreateHomeButton(string text, Action onClick)
        {
            var b = new Button
            {
                Content = text, Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(6, 0, 6, 0),
                FontSize = 13, FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(DarkTheme.BgInput),
                Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand
            };
            b.Click += (s, e) => onClick();
            return b;
        }

        private void ShowHome(string nickname)
        {
            _nickname = nickname;
            _nicknameText.Text = "欢迎，" + nickname;
            Content = _home;
        }

        private void ShowMembership()
        {
            // A new panel is built on each visit, so no panel instance is reused between visits.
            var panel = new MembershipPanel();
            panel.BackRequested += () => Content = _home;
            Content = panel;
        }

        private void ShowSettings()
        {
            var panel = new SettingsPanel(_nickname);
            panel.BackRequested += () => Content = _home;
            panel.LogoutRequested += OnLogoutRequested;
            Content = panel;
        }

        private void OnLogoutRequested()
        {
            // ClearAuth runs before the dialog opens, so it happens whether or not the user signs
            // in again.
            CryptoLicense.ClearAuth();
            var session = App.SignIn(this);
            if (session == null)
            {
                // Cancelling ends the whole program instead of returning to the settings panel.
                Application.Current.Shutdown();
                return;
            }
            ShowHome(session.Nickname);
        }
    }
}
