/*
 * Builds the app's shared WPF brushes, font family and bold weight once as static fields, and
 * picks speaker colors by number from a repeating set.
 */
using System;
using System.Windows.Media;

namespace Pelvanex.App;

internal static class Palette {
    /// <summary>
    /// Splits 0xRRGGBB into bytes, e.g. 0xC9441D gives red 0xC9, green 0x44, blue 0x1D; freezing
    /// makes each brush read-only and usable from any thread.
    /// </summary>
    static SolidColorBrush B(uint rgb) { var b = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)); b.Freeze(); return b; }

    public static readonly SolidColorBrush Mica = B(0xF3F4F6), Surface = B(0xFFFFFF), SurfaceAlt = B(0xF7F8FA), Subtle = B(0xF0F1F3),
        Selected = B(0xE6E8EB), Stroke = B(0xE3E5E8), Line = B(0xE4E6EA), StrokeSoft = B(0xEEF0F2), ControlStroke = B(0xD5D8DD);
    public static readonly SolidColorBrush Ink = B(0x15171C), Body = B(0x3D414A), Secondary = B(0x5A5F6B), Tertiary = B(0x6B7080), Live = B(0xE8552B);
    public static readonly SolidColorBrush AccentFill = B(0xC9441D), AccentPale = B(0xFDEBE4), AccentText = B(0xA8370F), TimeLink = B(0xB33B14), Playing = B(0xFCEDE7);
    public static readonly SolidColorBrush PlayerFill = B(0xF5F6F8), Raised = B(0xF5F6F8);
    public static readonly SolidColorBrush Success = B(0x0F7B3F), Danger = B(0xC42B1C);
    public static readonly SolidColorBrush ErrorBg = B(0xFDECEA), ErrorStroke = B(0xF3CBC4), WarnBg = B(0xFFF6E5), WarnStroke = B(0xF1DDB0), WarnIcon = B(0x9D5D00);
    public static readonly SolidColorBrush Night = B(0x15171C), Toggle = B(0xD9DBE0), FieldLine = B(0xD1D4D9), Page = B(0xF7F8FA), NightText = B(0xB4B9C2);
    static readonly SolidColorBrush[] inks = [B(0x0F7B6C), B(0x7A4CC2), B(0xB03A7A), B(0x8A5A00)];
    /// <summary>
    /// Numbers below 1 count as 1 and the four inks repeat, so speakers 1 and 5 share a color.
    /// </summary>
    public static SolidColorBrush Speaker(int n) => inks[(Math.Max(1, n) - 1) % inks.Length];
    /// <summary>
    /// WPF tries these families in order for any glyph an earlier one lacks.
    /// </summary>
    public static readonly FontFamily Font = new("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI, Yu Gothic UI, Malgun Gothic");
    public static readonly System.Windows.FontWeight Strong = System.Windows.FontWeights.Bold;
}
