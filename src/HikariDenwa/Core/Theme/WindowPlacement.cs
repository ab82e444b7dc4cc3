/*
 * Centers a window in the desktop work area and clamps it so an oversized window keeps its
 * top-left corner visible. A second method re-centers a window only when it lies wholly outside
 * that area.
 */
using System.Windows;

namespace HikariDenwa.Core.Theme;

/// <summary>
/// ウインドウの位置を決める。
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// ウインドウを作業域の中央へ置く。
    /// </summary>
    public static void CenterOnWorkArea(Window window)
    {
        if (window == null) throw new System.ArgumentNullException(nameof(window));

        var work = SystemParameters.WorkArea;
        // A NaN Width means automatic sizing, so the laid-out size is used instead; before the
        // first layout that size is 0 and the method returns without moving the window.
        double w = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        double h = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (w <= 0 || h <= 0) return;

        // For a work area 1920 wide starting at 0 and a window 800 wide, left is (1920 - 800) / 2
        // = 560.
        double left = work.Left + (work.Width - w) / 2;
        double top = work.Top + (work.Height - h) / 2;

        // 作業域より大きいときは左上を見せる。
        left = Clamp(left, work.Left, System.Math.Max(work.Left, work.Right - w));
        // For an area 1040 high and a window 1200 high, top is -80 and the upper bound is Max(0,
        // -160) = 0, so top becomes 0.
        top = Clamp(top, work.Top, System.Math.Max(work.Top, work.Bottom - h));

        window.Left = left;
        window.Top = top;
    }

    /// <summary>
    /// 現在の位置が画面に掛かっているかを確かめ、外れていれば中央へ戻す。
    /// </summary>
    public static void EnsureOnScreen(Window window)
    {
        if (window == null) throw new System.ArgumentNullException(nameof(window));

        var work = SystemParameters.WorkArea;
        double w = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        double h = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;

        // Any overlap counts as on screen, even one pixel; a NaN position counts as outside.
        bool outside =
            window.Left + w <= work.Left ||
            window.Left >= work.Right ||
            window.Top + h <= work.Top ||
            window.Top >= work.Bottom ||
            double.IsNaN(window.Left) ||
            double.IsNaN(window.Top);

        if (outside)
        {
            CenterOnWorkArea(window);
        }
    }

    private static double Clamp(double value, double min, double max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
