/*
 * Holds the shared colour values as plain Color fields, which callers such as MainWindow wrap in
 * new SolidColorBrush objects. It also builds a pill toggle from a Border track holding an Ellipse
 * knob, restyled on each click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NorleRio
{
    /// <summary>暗色主题：各窗口与面板共用的配色与小控件。</summary>
    public static class DarkTheme
    {
        public static readonly Color BgRoot = Color.FromRgb(8, 11, 18);
        public static readonly Color BgSurface = Color.FromRgb(17, 22, 34);
        public static readonly Color BgCard = Color.FromRgb(20, 26, 40);
        public static readonly Color BgInput = Color.FromRgb(22, 28, 42);
        public static readonly Color BorderSubtle = Color.FromRgb(42, 52, 76);
        public static readonly Color TextPrimary = Color.FromRgb(230, 235, 245);
        public static readonly Color TextMuted = Color.FromRgb(138, 148, 170);
        public static readonly Color BrandGold = Color.FromRgb(250, 204, 21);
        public static readonly Color AccentEmerald = Color.FromRgb(16, 185, 129);
        public static readonly Color AccentCyan = Color.FromRgb(34, 211, 238);
        public static readonly Color AccentDanger = Color.FromRgb(248, 113, 113);

        /// <summary>
        /// A rounded track with a round knob. Each click flips the state, restyles the track
        /// (BrandGold when on, BgInput when off) and reports the new state through onChanged.
        /// </summary>
        public static UIElement CreatePillToggle(bool isOn, Action<bool> onChanged)
        {
            var knob = new Ellipse { Width = 16, Height = 16, Margin = new Thickness(3, 0, 3, 0) };
            var track = new Border
            {
                Width = 42, Height = 22,
                CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = knob
            };
            // The live state is this captured local, shared by restyle and the click handler; isOn
            // only seeds it, so afterwards it changes only by clicks.
            bool state = isOn;
            Action restyle = () =>
            {
                track.Background = new SolidColorBrush(state ? BrandGold : BgInput);
                track.BorderBrush = new SolidColorBrush(state ? BrandGold : BorderSubtle);
                knob.Fill = new SolidColorBrush(state ? Color.FromRgb(12, 14, 20) : TextMuted);
                // The knob moves by alignment inside the 42-wide track: Right when on, Left when
                // off, with its 3-unit side margins keeping it clear of the border.
                knob.HorizontalAlignment = state ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            };
            // Runs once before the handler is attached, so the first render already matches isOn.
            restyle();
            track.MouseLeftButtonUp += (s, e) =>
            {
                state = !state;
                restyle();
                // onChanged may be null; the toggle still flips and restyles.
                onChanged?.Invoke(state);
            };
            return track;
        }
    }
}
