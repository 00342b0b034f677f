/*
 * Builds, entirely in code, a WPF user control that shows the local license status, takes an
 * activation code and offers two switchable sets of pricing cards. The constructor builds the
 * visual tree first and only then calls RefreshLicenseStatus, which writes to badge and detail
 * fields that BuildUI assigns. Redeeming runs CryptoLicense.TryActivateOnline on a thread-pool
 * task. Back on the UI thread it updates the message line, re-reads the local license and raises
 * LicenseActivated. The back row raises BackRequested, the tab pills toggle which card grid is
 * visible, and every card button only moves focus to the code box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorleRio
{
    public class MembershipPanel : UserControl
    {
        /// <summary>
        /// Raised when the back row is clicked; the panel does no navigation itself and leaves that
        /// to whatever host subscribes.
        /// </summary>
        public event Action BackRequested;
        /// <summary>
        /// Raised only after a successful online activation and after the status badge has been
        /// refreshed, carrying the LicenseInfo returned by TryActivateOnline.
        /// </summary>
        public event Action<LicenseInfo> LicenseActivated;

        /// <summary>
        /// These controls are assigned inside BuildUI, so RefreshLicenseStatus and OnRedeemClick
        /// depend on BuildUI having run first or they would dereference null.
        /// </summary>
        private TextBlock _statusBadgeText;
        private Border _statusBadgeBorder;
        private TextBlock _detailText;
        private TextBox _codeBox;
        private Button _btnRedeem;
        private TextBlock _redeemMsg;

        /// <summary>
        /// Tinted backgrounds elsewhere reuse these colors' R, G and B with a low alpha, so
        /// changing a brand color here also changes its translucent variants.
        /// </summary>
        private static readonly Color BrandLime = Color.FromRgb(163, 230, 53);
        private static readonly Color BrandOrange = Color.FromRgb(255, 107, 0);

        // Pricing tabs
        private Border _tabPause;
        /// <summary>
        /// The pause grid starts visible and the monthly grid collapsed, and _tabPause is created
        /// in its active style to match; SwitchPricingTab keeps the pills and grids in step
        /// afterwards.
        /// </summary>
        private Border _tabMonthly;
        private Grid _pauseGrid;
        private Grid _monthlyGrid;

        public MembershipPanel()
        {
            // BuildUI must come first because RefreshLicenseStatus writes into _statusBadgeBorder,
            // _statusBadgeText and _detailText.
            BuildUI();
            RefreshLicenseStatus();
        }

        /// <summary>
        /// Re-reads the stored license on every call and restyles the header, so a host can call it
        /// again after the license changes elsewhere. A null result from LoadLocalLicense is the
        /// only case treated as not activated.
        /// </summary>
        public void RefreshLicenseStatus()
        {
            var li = CryptoLicense.LoadLocalLicense();
            if (li != null)
            {
                // Alpha 35 out of 255 gives roughly a 14% emerald tint behind the badge, while the
                // border and text use the full emerald color.
                _statusBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(35, DarkTheme.AccentEmerald.R, DarkTheme.AccentEmerald.G, DarkTheme.AccentEmerald.B));
                _statusBadgeBorder.BorderBrush = new SolidColorBrush(DarkTheme.AccentEmerald);
                // A null Tier falls back to the label "VIP" so the badge never ends with an empty
                // tier.
                _statusBadgeText.Text = "● 已激活 · " + (li.Tier ?? "VIP");
                _statusBadgeText.Foreground = new SolidColorBrush(DarkTheme.AccentEmerald);

                // Only an exact match with "PERMANENT" is shown as a permanent license. Any other
                // ExpiresAt value, including null, is printed as it stands after the expiry label.
                string expStr = li.ExpiresAt == "PERMANENT" ? "永久有效" : "到期: " + li.ExpiresAt;
                _detailText.Text = $"激活码: {li.Code}  |  {expStr}  |  设备码: {li.Hwid}";
            }
            else
            {
                // The unactivated state uses the same 35-alpha tint technique, but in brand orange
                // instead of emerald.
                _statusBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(35, BrandOrange.R, BrandOrange.G, BrandOrange.B));
                _statusBadgeBorder.BorderBrush = new SolidColorBrush(BrandOrange);
                _statusBadgeText.Text = "○ 未激活";
                _statusBadgeText.Foreground = new SolidColorBrush(BrandOrange);
                _detailText.Text = "免费浏览游戏库 · 启用修改器时需兑换激活码（一机一码）";
            }
        }

        /// <summary>
        /// Builds the control tree: a ScrollViewer holds a single column containing the back row,
        /// the license header card, the tab pills and the two pricing grids, and the result becomes
        /// this control's Content.
        /// </summary>
        private void BuildUI()
        {
            // The radial gradient's centre and origin sit near the top middle (0.5, 0.2) and fade
            // from a dark blue into DarkTheme.BgRoot over 0.85 of the bounding box.
            var mainBg = new RadialGradientBrush(Color.FromRgb(14, 22, 42), DarkTheme.BgRoot)
            {
                GradientOrigin = new Point(0.5, 0.2),
                Center = new Point(0.5, 0.2),
                RadiusX = 0.85,
                RadiusY = 0.85
            };

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = mainBg,
                Padding = new Thickness(24, 14, 24, 24)
            };

            // MaxWidth 920 stops the content column from stretching across very wide windows while
            // still letting it shrink on narrow ones.
            var col = new StackPanel { MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Stretch };

            // Back button
            var backRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18), Cursor = Cursors.Hand };
            // A 26-by-26 border with corner radius 13 (half its size) renders as a circle. The
            // arrow glyph is shifted up 2 pixels to sit visually centred.
            var backBorder = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, BrandLime.R, BrandLime.G, BrandLime.B)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock { Text = "‹", FontSize = 15, Foreground = new SolidColorBrush(BrandLime), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) }
            };
            backRow.Children.Add(backBorder);
            backRow.Children.Add(new TextBlock { Text = "会员中心与激活兑换", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = VerticalAlignment.Center });
            // The handler is attached to the whole row, so clicking either the circle or the title
            // text raises BackRequested.
            backRow.MouseLeftButtonUp += (s, e) => { if (BackRequested != null) BackRequested.Invoke(); };
            col.Children.Add(backRow);

            // License status header card
            var headerCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(14, 18, 28)),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 0, 0, 20)
            };

            // The header has two auto-height rows: the title with the status badge, then the
            // details, code input and redeem button.
            var hGrid = new Grid();
            hGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            hGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Row 1: Status header + badge
            var r1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            r1.Children.Add(new TextBlock { Text = "PRIDENIX GAMES 肆玩会员", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });

            // The badge is created without any colors or text; RefreshLicenseStatus fills those in
            // for both the activated and unactivated states.
            _statusBadgeBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 2, 10, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            _statusBadgeText = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.Bold };
            _statusBadgeBorder.Child = _statusBadgeText;
            r1.Children.Add(_statusBadgeBorder);
            Grid.SetRow(r1, 0);
            hGrid.Children.Add(r1);

            // Row 2: Details and redeem input
            var r2 = new Grid();
            // Five columns: the details take the leftover star width and wrap, a 12-pixel gap, a
            // fixed 250-pixel input, a 10-pixel gap, then the button at its natural width.
            r2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            r2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            r2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            r2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            r2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var detailStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _detailText = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(DarkTheme.TextMuted), TextWrapping = TextWrapping.Wrap };
            detailStack.Children.Add(_detailText);

            // Stays collapsed until the first redeem attempt; OnRedeemClick sets its text and
            // color for the empty, success and failure cases.
            _redeemMsg = new TextBlock { FontSize = 11.5, Foreground = new SolidColorBrush(BrandLime), Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            detailStack.Children.Add(_redeemMsg);

            Grid.SetColumn(detailStack, 0);
            r2.Children.Add(detailStack);

            var inputBorder = new Border
            {
                Background = new SolidColorBrush(DarkTheme.BgInput),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Height = 36,
                Padding = new Thickness(14, 0, 14, 0)
            };

            // The TextBox is transparent and borderless so the surrounding rounded inputBorder
            // supplies the pill shape. The font list falls back to Segoe UI if Consolas is
            // unavailable.
            _codeBox = new TextBox
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                CaretBrush = new SolidColorBrush(BrandLime),
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            inputBorder.Child = _codeBox;

            Grid.SetColumn(inputBorder, 2);
            r2.Children.Add(inputBorder);

            _btnRedeem = new Button
            {
                Content = "⚡ 兑换激活码",
                Padding = new Thickness(18, 8, 18, 8),
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(10, 12, 16)),
                Background = new SolidColorBrush(BrandLime),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // An implicit Border style in the button's own resources is picked up by Border
            // elements inside the button's template, which rounds its corners to 16 without
            // replacing the template.
            var roundedBorderStyle = new Style(typeof(Border));
            roundedBorderStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(16)));
            _btnRedeem.Resources.Add(typeof(Border), roundedBorderStyle);
            _btnRedeem.Click += OnRedeemClick;

            Grid.SetColumn(_btnRedeem, 4);
            r2.Children.Add(_btnRedeem);

            Grid.SetRow(r2, 1);
            hGrid.Children.Add(r2);

            headerCard.Child = hGrid;
            col.Children.Add(headerCard);

            // Pricing tabs: Pause Time vs Monthly Unlimited
            var pricingTabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            // Created in the active style because the pause grid is the one initially visible;
            // changing either starting state means changing the other as well.
            _tabPause = CreateTabPill("⏱ 暂停时长卡 (不玩不扣费)", true);
            _tabPause.MouseLeftButtonUp += (s, e) => SwitchPricingTab(true);
            pricingTabs.Children.Add(_tabPause);

            _tabMonthly = CreateTabPill("👑 包月畅玩会员 (无限时长)", false);
            _tabMonthly.MouseLeftButtonUp += (s, e) => SwitchPricingTab(false);
            pricingTabs.Children.Add(_tabMonthly);
            col.Children.Add(pricingTabs);

            // 3-Tier Pricing Cards (Pause Time)
            _pauseGrid = new Grid();
            // Three equal star columns separated by two 14-pixel gaps, so the cards go in columns
            // 0, 2 and 4 and the odd columns stay empty as spacing.
            _pauseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _pauseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            _pauseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _pauseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            _pauseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Tier 1
            var t1 = CreatePricingCard("50 小时体验卡", "¥28", "¥38", "约 ¥0.56 / 小时", "入门破冰", false, new[]
            {
                "手动暂停计时，不玩不扣时长",
                "全库已支持游戏立即可用",
                "适合周末轻度体验玩家"
            });
            // The price strings are display text only and nothing here computes them. The
            // arguments are title, price, struck-through original price, unit note, badge,
            // highlight flag and bullet lines.
            Grid.SetColumn(t1, 0);
            _pauseGrid.Children.Add(t1);

            // Tier 2
            var t2 = CreatePricingCard("600 小时主力卡", "¥68", "¥118", "仅 ¥0.11 / 小时", "🔥 性价比首选", true, new[]
            {
                "单小时成本直降 80%，最受欢迎",
                "永久不过期，随时暂停/恢复",
                "优先响应游戏适配催更队列"
            });
            Grid.SetColumn(t2, 2);
            _pauseGrid.Children.Add(t2);

            // Tier 3
            var t3 = CreatePricingCard("1000 小时囤货卡", "¥108", "¥188", "低至 ¥0.108 / 小时", "重度囤货", false, new[]
            {
                "超大容量，畅玩数款 RTS 大作",
                "永久不过期 · 一机一码安全绑定",
                "专属客服通道与新游优先内测"
            });
            Grid.SetColumn(t3, 4);
            _pauseGrid.Children.Add(t3);
            col.Children.Add(_pauseGrid);

            // Monthly/Seasonal/Annual Unlimited Pricing Cards
            _monthlyGrid = new Grid { Visibility = Visibility.Collapsed };
            // Uses the same five-column layout as the pause grid but starts collapsed until the
            // monthly tab is chosen.
            _monthlyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _monthlyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            _monthlyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _monthlyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            _monthlyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Tier M1
            var tM1 = CreatePricingCard("包月畅玩卡 (30天)", "¥25", "¥35", "约 ¥0.83 / 天", "随开随用", false, new[]
            {
                "30 天内全游戏不限时无限畅玩",
                "支持热键与自动更新修改器库",
                "适合短期集中通关单机战役"
            });
            Grid.SetColumn(tM1, 0);
            _monthlyGrid.Children.Add(tM1);

            // Tier M2
            var tM2 = CreatePricingCard("季度畅玩卡 (90天)", "¥58", "¥75", "约 ¥0.64 / 天", "立省 ¥17", false, new[]
            {
                "90 天全游戏不限时畅玩",
                "平均每天仅 6 毛钱，比月卡省 23%",
                "支持催更投票加权 x2"
            });
            Grid.SetColumn(tM2, 2);
            _monthlyGrid.Children.Add(tM2);

            // Tier M3
            var tM3 = CreatePricingCard("年度至尊卡 (365天)", "¥128", "¥300", "仅 ¥0.35 / 天", "👑 4.2折 · 镇店主推", true, new[]
            {
                "全年 365 天无限时长畅玩",
                "每天不到 3 毛 5，比月卡立省 ¥172",
                "全库新游修改器首发免费解锁"
            });
            Grid.SetColumn(tM3, 4);
            _monthlyGrid.Children.Add(tM3);
            col.Children.Add(_monthlyGrid);

            scroll.Content = col;
            this.Content = scroll;
        }

        /// <summary>
        /// Builds a pill with the same active and inactive styling that SetTabStyle applies later.
        /// The two must stay in sync or a pill would change look after its first click.
        /// </summary>
        private Border CreateTabPill(string text, bool active)
        {
            return new Border
            {
                Background = new SolidColorBrush(active ? BrandLime : DarkTheme.BgSurface),
                BorderBrush = new SolidColorBrush(active ? BrandLime : DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16, 7, 16, 7),
                Margin = new Thickness(0, 0, 10, 0),
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 12.5,
                    FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = new SolidColorBrush(active ? Color.FromRgb(10, 12, 16) : DarkTheme.TextMuted)
                }
            };
        }

        /// <summary>
        /// Exactly one grid is visible afterwards: true shows the pause cards, false shows the
        /// monthly cards. Clicking the already active tab simply reapplies the same state.
        /// </summary>
        private void SwitchPricingTab(bool showPause)
        {
            _pauseGrid.Visibility = showPause ? Visibility.Visible : Visibility.Collapsed;
            _monthlyGrid.Visibility = showPause ? Visibility.Collapsed : Visibility.Visible;

            // Highlight tab pill colors
            SetTabStyle(_tabPause, showPause);
            SetTabStyle(_tabMonthly, !showPause);
        }

        /// <summary>
        /// Assigns new brushes on every call and restyles the label only when the pill's child
        /// really is a TextBlock, so other child types keep their text styling.
        /// </summary>
        private static void SetTabStyle(Border tab, bool active)
        {
            tab.Background = new SolidColorBrush(active ? BrandLime : DarkTheme.BgSurface);
            tab.BorderBrush = new SolidColorBrush(active ? BrandLime : DarkTheme.BorderSubtle);
            var tb = tab.Child as TextBlock;
            if (tb != null)
            {
                tb.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
                tb.Foreground = new SolidColorBrush(active ? Color.FromRgb(10, 12, 16) : DarkTheme.TextMuted);
            }
        }

        /// <summary>
        /// The highlight flag switches the card to a lighter background, a 1.5-pixel lime border, a
        /// lime price and a solid lime badge with dark text. Each bullet becomes one check-marked
        /// line, so an empty array produces no bullet lines.
        /// </summary>
        private Border CreatePricingCard(string title, string price, string origPrice, string unitNote, string badge, bool highlight, string[] bullets)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(highlight ? Color.FromRgb(18, 26, 36) : Color.FromRgb(13, 17, 25)),
                BorderBrush = new SolidColorBrush(highlight ? BrandLime : DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(highlight ? 1.5 : 1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 18, 18, 18)
            };

            var stack = new StackPanel();

            // title row
            var titleRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            titleRow.Children.Add(new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = VerticalAlignment.Center });
            // titleRow is a Grid with no column definitions, so the title and badge share one
            // cell; the title keeps its default left alignment while the badge is pushed right,
            // and a long title can run underneath the badge.
            var badgeBorder = new Border
            {
                Background = new SolidColorBrush(highlight ? BrandLime : Color.FromArgb(40, BrandOrange.R, BrandOrange.G, BrandOrange.B)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = new TextBlock { Text = badge, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(highlight ? Color.FromRgb(10, 12, 16) : BrandOrange) }
            };
            titleRow.Children.Add(badgeBorder);
            stack.Children.Add(titleRow);

            // price row
            var priceRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            priceRow.Children.Add(new TextBlock { Text = price, FontSize = 28, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(highlight ? BrandLime : DarkTheme.TextPrimary), VerticalAlignment = VerticalAlignment.Bottom });
            // The original price is struck through and bottom-aligned with a 5-pixel bottom margin
            // so it lines up near the baseline of the 28-point price beside it.
            priceRow.Children.Add(new TextBlock { Text = origPrice, FontSize = 13, Foreground = new SolidColorBrush(DarkTheme.TextMuted), TextDecorations = TextDecorations.Strikethrough, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 5) });
            stack.Children.Add(priceRow);

            stack.Children.Add(new TextBlock { Text = unitNote, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(BrandOrange), Margin = new Thickness(0, 0, 0, 14) });

            foreach (var b in bullets)
            {
                stack.Children.Add(new TextBlock { Text = "✓  " + b, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(200, 210, 228)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            }

            // Request order button (opens activation code input focus)
            var btn = new Button
            {
                Content = "获取激活码并兑换",
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(0, 8, 0, 8),
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(highlight ? Color.FromRgb(10, 12, 16) : DarkTheme.TextPrimary),
                Background = new SolidColorBrush(highlight ? BrandLime : DarkTheme.BgSurface),
                BorderBrush = new SolidColorBrush(highlight ? BrandLime : DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            // Only moves keyboard focus to the activation code box at the top; the card itself
            // starts no purchase or network call.
            btn.Click += (s, e) => { _codeBox.Focus(); };
            stack.Children.Add(btn);

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Declared async void as a WPF Click handler. The code is validated locally, the online
        /// check runs off the UI thread, and then the result is shown.
        /// </summary>
        private async void OnRedeemClick(object sender, RoutedEventArgs e)
        {
            // Trimming first means a code made only of whitespace counts as empty; in that case a
            // danger-colored prompt is shown and no activation call is made.
            string code = (_codeBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(code))
            {
                _redeemMsg.Text = "请输入激活码";
                _redeemMsg.Foreground = new SolidColorBrush(DarkTheme.AccentDanger);
                _redeemMsg.Visibility = Visibility.Visible;
                return;
            }

            // Disabling the button while the task runs blocks a second click from starting another
            // activation request at the same time.
            _btnRedeem.IsEnabled = false;
            _btnRedeem.Content = "兑换中...";

            // TryActivateOnline runs on the thread pool so the window stays responsive. Its result
            // and two out values are packed into one Tuple, read later as Item1 success, Item2
            // license info and Item3 message.
            var res = await Task.Run(() =>
            {
                LicenseInfo li;
                string msg;
                bool ok = CryptoLicense.TryActivateOnline(code, out li, out msg);
                return Tuple.Create(ok, li, msg);
            });

            // After the await the code resumes on the UI thread through WPF's captured
            // synchronization context, so the controls can be updated directly. The button is
            // restored for both outcomes.
            _btnRedeem.IsEnabled = true;
            _btnRedeem.Content = "⚡ 兑换激活码";
            _redeemMsg.Visibility = Visibility.Visible;

            // On success the server's message is shown with a check mark and the code box is
            // cleared. The header is refreshed before LicenseActivated is raised, so handlers
            // already see the new state on the panel.
            if (res.Item1)
            {
                _redeemMsg.Text = "✓ " + res.Item3;
                _redeemMsg.Foreground = new SolidColorBrush(DarkTheme.AccentEmerald);
                _codeBox.Text = "";
                RefreshLicenseStatus();
                if (LicenseActivated != null) LicenseActivated.Invoke(res.Item2);
            }
            else
            {
                // On failure the typed code is left in the box so it can be corrected and
                // submitted again.
                _redeemMsg.Text = "✕ " + res.Item3;
                _redeemMsg.Foreground = new SolidColorBrush(DarkTheme.AccentDanger);
            }
        }
    }
}
