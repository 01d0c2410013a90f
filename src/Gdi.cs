/*
 * Declares the native GDI and msimg32 entry points and the copy raster code used to copy and
 * alpha-blend bitmaps between device contexts. Nothing here releases handles: a DC from
 * CreateCompatibleDC must go through DeleteDC, and created GDI objects through DeleteObject.
 */
using System;
using System.Runtime.InteropServices;

namespace SyleLia {
  // フェードを速く重ねるための Windows の GDI
  static class Gdi {
    public const int SRCCOPY = 0x00CC0020;

    [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr dc, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
    // blend は BLENDFUNCTION を int に詰めたもの (SourceConstantAlpha は 16 ビット目から)
    [DllImport("msimg32.dll")] public static extern bool AlphaBlend(IntPtr dc, int x, int y, int w, int h,
      IntPtr src, int sx, int sy, int sw, int sh, int blend);
  }
}
