using System;
using Avalonia;
using Avalonia.Controls;

namespace SelbeVel.Ui;

// окно умещается в видимую область экрана
// (2560x1428 при 150% даёт ровно 1706x952 — на некоторые окна не хватает)
public static class WindowFit
{
    // ужимает окно до части рабочей области экрана (экран, где сейчас окно) при открытии
    public static void ToScreen(Window w, double share = 0.9)
    {
        w.Opened += (_, _) =>
        {
            var screen = w.Screens.ScreenFromWindow(w);
            if (screen == null) return;
            double s = screen.Scaling;
            var area = screen.WorkingArea;
            // WorkingArea is in physical pixels, so dividing by scaling gives units; 2560x1428 at
            // 1.5 with share 0.9 gives about 1536x857.
            double maxW = area.Width / s * share, maxH = area.Height / s * share;
            // MinWidth and MinHeight win, so the window may still exceed the area.
            double width = Math.Max(w.MinWidth, Math.Min(w.Width, maxW));
            double height = Math.Max(w.MinHeight, Math.Min(w.Height, maxH));
            // size already fits, so the position is left alone.
            if (width == w.Width && height == w.Height) return;
            w.Width = width;
            w.Height = height;
            // размеры задаются в единицах масштабируемого экрана (device-independent),
            // а Position — в физических пикселях, поэтому для центрирования
            // размер окна умножается на масштаб экрана
            w.Position = new PixelPoint(
                area.X + (int)((area.Width - width * s) / 2),
                area.Y + (int)((area.Height - height * s) / 2));
        };
    }
}
