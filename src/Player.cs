/*
 * Shows a slot's folder full-screen on one monitor as a looping slideshow, with a cross-fade
 * between pictures, an optional scrolling caption band with a clock, and an overlay notice. Start
 * or SetSlot loads the file list. Advance renders the next file on a thread-pool thread, and
 * Loaded hands the bitmap to Swap on the UI thread and arms the next timer. Drawing happens in a
 * rotated logical space that toScreen turns to the screen at paint time. The anim timer only
 * invalidates, OnPaint does all drawing, and EverySecond must be called from outside each second
 * to expire notices and refresh the band.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SyleLia {
  // 写真を順に流すウィンドウ。
  // 画像は背景の別スレッドで作り、黒背景にせずに上から重ねて切り替える(フェード)。
  // 縦置きのパネルにも出せるよう、向き(rotate 0/90/270)ごとに
  // GDI+ を回して描く。
  class Player : Form {
    /// <summary>
    /// Cross-fade length; Animate keeps repainting for 50 ms past it so the last frame reaches t =
    /// 1.
    /// </summary>
    const int FadeMs = 700;

    Settings s;
    Slot slot;
    /// <summary>
    /// Play order for the current folder; idx is the next entry to show, and running past the end
    /// triggers a Reload.
    /// </summary>
    List<string> files = new List<string>();
    int idx;
    /// <summary>
    /// Incremented on each Reload, so each pass through the folder hands Media.Order a new seed.
    /// </summary>
    int seed = Environment.TickCount;
    /// <summary>
    /// cur is the picture on screen; prev is the outgoing one, kept only while the fade runs, and
    /// the form disposes both.
    /// </summary>
    Bitmap cur;
    Bitmap prev;
    // 下の帯に流す字幕を前もって描いた絵
    Bitmap strip;
    readonly Stopwatch fadeClock = new Stopwatch();
    /// <summary>
    /// Never restarted, so the ticker position depends only on the time since the form was built.
    /// </summary>
    readonly Stopwatch tickClock = Stopwatch.StartNew();
    readonly Timer anim = new Timer { Interval = 16 };   // フェードと流れる帯
    /// <summary>
    /// One-shot: its Tick stops it before Advance, and each caller sets Interval and then calls
    /// Start.
    /// </summary>
    readonly Timer next = new Timer();
    Size logical;                        // 向きを足した後の、描く側の大きさ
    Matrix toScreen = new Matrix();      // 描いた座標を画面の向きへ回す
    string notice;                       // 画面いっぱいに出して止める告知
    DateTime noticeUntil;

    /// <summary>
    /// True while the slot is null; then nothing advances and OnPaint draws only ClosedText.
    /// </summary>
    bool closed;
    /// <summary>
    /// Set while a background render is in flight, so Advance cannot queue a second one; Loaded
    /// clears it.
    /// </summary>
    bool loading;
    Video video;
    /// <summary>
    /// Each distinct warning text reaches Log only once for the life of the form.
    /// </summary>
    private readonly HashSet<string> warned = new HashSet<string>();
    public event Action<string> Log;          // 流れずに飛ばした原因を上へ渡す
    public event Action FadeDone = delegate { }; // フェードが終わった時

    public bool Playing { get { return Visible && !closed; } }

    public Player() {
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      BackColor = Color.Black;
      TopMost = true;
      // Opaque with double buffering means the background is not erased, so OnPaint can redraw
      // only the band and leave the photo under it.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
        ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      anim.Tick += (o, e) => Animate();
      next.Tick += (o, e) => { next.Stop(); Advance(); };
      KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) Stop(); };
    }

    protected override CreateParams CreateParams {
      get {
        var cp = base.CreateParams;
        cp.ExStyle |= 0x80;   // WS_EX_TOOLWINDOW: Alt+Tab に出さない
        return cp;
      }
    }

    // i 番目の画面。見えない番号なら右端の画面
    public static Screen Target(int i) {
      var all = Screen.AllScreens;
      // Falls back to the screen with the largest left X; e.g. with screens at X=0 and X=1920, i=5
      // gives the one at 1920.
      return i < 0 || i >= all.Length ? all.OrderByDescending(x => x.Bounds.X).First() : all[i];
    }

    public void Start(Settings settings, Slot sl) {
      s = settings;
      slot = sl;
      // A null slot starts the player already closed.
      closed = sl == null;
      var b = Target(s.Screen).Bounds;
      Bounds = b;
      // For 90 or 270, width and height are swapped, e.g. a 1920×1080 screen gives a 1080×1920
      // canvas.
      logical = s.Rotate == 0 ? b.Size : new Size(b.Height, b.Width);
      toScreen = new Matrix();
      // Rotating 90 maps (x,y) to (-y,x), so translating by the screen width brings it back on
      // screen; 270 maps to (y,-x) and needs the screen height instead.
      if (s.Rotate == 90) { toScreen.Translate(b.Width, 0); toScreen.Rotate(90); }
      else if (s.Rotate == 270) { toScreen.Translate(0, b.Height); toScreen.Rotate(270); }
      // logical must be set first, because the band height and font size come from it.
      MakeStrip();
      if (!Visible) { Show(); Cursor.Hide(); }
      Reload();
      idx = 0;
      Advance();
      Wake();
    }

    public void Stop() {
      next.Stop();
      anim.Stop();
      if (video != null) video.Stop();
      if (Visible) { Hide(); Cursor.Show(); }
    }

    public void SetSlot(Slot sl) {
      bool was = closed;
      closed = sl == null;
      if (closed) {
        // 閉まっている時は、写真を外して止める。ファイルは読まない
        next.Stop();
        if (video != null) video.Stop();
        Swap(null);
        Invalidate();
        return;
      }
      // The folder only counts as the same when the player was open before; reopening after a
      // close always reloads, because the close blanked the picture.
      bool same = slot != null && slot.Folder == sl.Folder && !was;
      slot = sl;
      MakeStrip();   // 字幕が違えば描き直す。同じフォルダなら並び順も場面も残す
      Wake();
      if (!same) { Reload(); idx = 0; Advance(); }
    }

    // 画面いっぱいに告知を出す。minutes 分たったら消える
    public void Notice(string text, int minutes) {
      notice = text;
      noticeUntil = DateTime.Now.AddMinutes(minutes);
      Invalidate();
    }

    public void ClearNotice() { notice = null; Invalidate(); }

    // フォルダを読み直して files を並べ直す。直前に流した写真も並べ方に渡す
    void Reload() {
      var last = files.Count > 0 ? files[files.Count - 1] : null;
      try {
        // files is replaced, not edited, so a read failure leaves an empty list and Advance shows
        // the empty-folder message.
        files = slot == null || !Directory.Exists(slot.Folder)
          ? new List<string>()
          : Media.Order(Directory.GetFiles(slot.Folder), s.Shuffle, seed++, last);
      } catch (Exception e) { files = new List<string>(); Warn("フォルダを読めません: " + e.Message); }
    }

    void Advance() {
      // Returns without arming next when closed, busy loading, not started or hidden; Start,
      // SetSlot or Loaded must call it again.
      if (closed || loading || s == null || !Visible) return;
      // Running off the end reloads the folder, so added or removed files are picked up once per
      // pass.
      if (idx >= files.Count) { Reload(); idx = 0; }
      if (files.Count == 0) {
        Swap(Message("フォルダに写真がありません", slot == null ? "" : slot.Folder));
        next.Interval = 10000;  // 10秒後に見直す
        next.Start();
        return;
      }
      // idx moves past the file before it loads, so a failed file is not retried on the next
      // advance.
      var f = files[idx++];
      // Videos skip the render thread; PlayVideo re-arms next through the video's events.
      if (Media.IsVideo(f)) { PlayVideo(f); return; }
      if (video != null) video.Hide();
      loading = true;
      // Captured on the UI thread before queuing; the worker only reads these copies.
      var size = logical;
      var fit = s.Fit;
      var band = BandH;
      ThreadPool.QueueUserWorkItem(_ => {
        Bitmap frame = null;
        // Any render exception leaves frame null, which Loaded treats as a skip.
        try { frame = Render(f, size, band, fit); } catch (Exception) { }
        // BeginInvoke returns the result to the UI thread; if it throws, nobody else owns the
        // bitmap, so it is disposed here.
        try { BeginInvoke((Action)(() => Loaded(f, frame))); }
        catch (Exception) { if (frame != null) frame.Dispose(); }
      });
    }

    void Loaded(string f, Bitmap frame) {
      loading = false;
      // A null frame skips the file after 300 ms; Warn reports each file name only once.
      if (frame == null) {
        Warn("流せないファイルを飛ばしました: " + Path.GetFileName(f));
        next.Interval = 300;
        next.Start();
        return;
      }
      // The slot may have closed, or the player stopped, while the file was loading. The frame is
      // discarded, not shown.
      if (closed || !Visible) { frame.Dispose(); return; }
      Swap(frame);
      // The display time comes from Media.SecondsFor for this file; e.g. a result of 8 gives an
      // 8000 ms interval.
      next.Interval = Media.SecondsFor(f, s.Seconds) * 1000;
      next.Start();
    }

    void Swap(Bitmap frame) {
      // The cached HBITMAPs belong to the old pair, so they are freed before prev changes; a swap
      // during an unfinished fade drops the older outgoing picture at once.
      FreeFade();
      if (prev != null) prev.Dispose();
      prev = cur;
      cur = frame;
      fadeClock.Restart();
      Invalidate();
      Wake();
    }

    /// <summary>
    /// GDI copies of prev and cur, made on the first fast-fade paint and freed by FreeFade in Swap
    /// and at the end of the fade.
    /// </summary>
    IntPtr hPrev = IntPtr.Zero, hCur = IntPtr.Zero;

    // GDI をそのまま使って重ねる。
    // BitBlt で土台を敷き、AlphaBlend で新しい写真を重ねる。
    bool FastFade(Graphics g, float t) {
      try {
        // Only hCur is tested, because both handles are created and freed together.
        if (hCur == IntPtr.Zero) {
          // フェードの間は同じ HBITMAP を使い回す
          hPrev = prev.GetHbitmap(Color.Black);
          hCur = cur.GetHbitmap(Color.Black);
        }
        IntPtr dc = g.GetHdc();
        try {
          IntPtr mem = Gdi.CreateCompatibleDC(dc);
          IntPtr old = Gdi.SelectObject(mem, hPrev);
          // prev is copied opaque, then cur is blended on top with a constant alpha of t×255 in
          // bits 16–23; e.g. t = 0.5 gives 127.
          Gdi.BitBlt(dc, 0, 0, prev.Width, prev.Height, mem, 0, 0, Gdi.SRCCOPY);
          Gdi.SelectObject(mem, hCur);
          Gdi.AlphaBlend(dc, 0, 0, cur.Width, cur.Height, mem, 0, 0,
            cur.Width, cur.Height, (int)(t * 255) << 16);
          // The first selected object is put back before DeleteDC, so the memory DC lets go of
          // hCur.
          Gdi.SelectObject(mem, old);
          Gdi.DeleteDC(mem);
        } finally { g.ReleaseHdc(dc); }
        return true;
      } catch (Exception) { return false; }
    }

    void FreeFade() {
      if (hPrev != IntPtr.Zero) { Gdi.DeleteObject(hPrev); hPrev = IntPtr.Zero; }
      if (hCur != IntPtr.Zero) { Gdi.DeleteObject(hCur); hCur = IntPtr.Zero; }
    }

    void Warn(string text) {
      if (warned.Add(text) && Log != null) Log(text);
    }

    static Bitmap Render(string file, Size size, int band, Fit fit) {
      // The stream stays open for the whole render, because an image loaded with FromStream needs
      // its stream.
      using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var img = Image.FromStream(fs, false, false)) {
        // If property 0x0112 is present, its first byte goes to Exif.Fix and the image is rotated
        // or flipped before layout.
        if (img.PropertyIdList.Contains(0x0112)) {
          var p = img.GetPropertyItem(0x0112).Value;
          if (p.Length > 0) img.RotateFlip(Exif.Fix(p[0]));
        }
        // A premultiplied canvas the size of the logical screen; the band rows stay black for
        // PaintBand to cover.
        var comp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(comp)) {
          g.Clear(Color.Black);
          var stage = new Rectangle(0, 0, size.Width, size.Height - band);
          if (fit == Fit.Blur) {
            // 縮めてから広げて、地の写真をぼかす
            var cover = Media.Place(img.Width, img.Height, stage, Fit.Cover);
            // The cover-fitted copy is shrunk to 1/24 and stretched back, which blurs it; e.g.
            // 1080×1920 becomes 45×80, and Math.Max keeps at least one pixel.
            using (var small = new Bitmap(
              Math.Max(1, cover.Width / 24), Math.Max(1, cover.Height / 24))) {
              using (var s2 = Graphics.FromImage(small)) {
                s2.InterpolationMode = InterpolationMode.HighQualityBilinear;
                s2.DrawImage(img, 0, 0, small.Width, small.Height);
              }
              g.InterpolationMode = InterpolationMode.HighQualityBilinear;
              g.PixelOffsetMode = PixelOffsetMode.Half;
              g.DrawImage(small, cover);
            }
            using (var dim = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
              g.FillRectangle(dim, stage);   // 地の写真を一段暗くして本体を前に出す
          }
          g.InterpolationMode = InterpolationMode.HighQualityBilinear;
          g.PixelOffsetMode = PixelOffsetMode.Half;
          // Blur and Contain both draw the sharp picture whole; only Cover fills the stage and
          // crops.
          g.DrawImage(img, Media.Place(img.Width, img.Height, stage,
            fit == Fit.Cover ? Fit.Cover : Fit.Contain));
        }
        return comp;
      }
    }

    Bitmap Message(string title, string sub) {
      // Built at logical size, so it swaps and fades like a photo.
      var b = new Bitmap(logical.Width, logical.Height, PixelFormat.Format32bppPArgb);
      using (var g = Graphics.FromImage(b))
      using (var big = new Font("Yu Gothic UI", Math.Max(16, logical.Height / 22f), FontStyle.Bold))
      using (var small = new Font("Yu Gothic UI", Math.Max(10, logical.Height / 50f))) {
        g.Clear(Color.FromArgb(24, 22, 20));
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("＝・ω・＝\n" + title, big, Brushes.White,
          new RectangleF(0, 0, logical.Width, logical.Height * 0.8f), sf);
        using (var muted = new SolidBrush(Color.FromArgb(180, 180, 170)))
          g.DrawString(sub, small, muted, new RectangleF(0, logical.Height * 0.62f, logical.Width, logical.Height * 0.2f), sf);
      }
      return b;
    }

    // 下の帯の高さ
    int BandH { get { return bandH; } }

    string TickerText() {
      return slot == null ? "" : Ticker.Join(Ticker.Fill(slot.Ticker, DateTime.Now));
    }

    // 流れる文字を前もって 1本に描いておく
    int bandH = 0;         // 下の帯の高さ。MakeStrip で決める
    int lastMinute = -1;   // 前に描いた時刻の分。変わったら字幕の帯を描き直す

    // 字幕だけが流れる。時計は右端の囲いに入っていて、流れない
    void MakeStrip() {
      if (strip != null) { strip.Dispose(); strip = null; }
      var text = TickerText();
      // The band exists if there is caption text or the clock is on, at 1/12 of the logical height
      // but at least 40; e.g. 1080 gives 90 and 360 gives 40.
      bandH = (text.Length > 0 || s.Clock) && logical.Height > 0
        ? Math.Max(40, logical.Height / 12) : 0;
      // With only the clock, the band keeps its height but no strip is made, so Animate does not
      // keep scrolling.
      if (text.Length == 0 || logical.Height == 0) return;
      int band = bandH;
      using (var f = new Font("Yu Gothic UI", band * 0.42f, FontStyle.Bold, GraphicsUnit.Pixel)) {
        int width;
        using (var one = new Bitmap(1, 1)) using (var g = Graphics.FromImage(one))
          width = (int)Math.Ceiling(g.MeasureString(text, f).Width) + band * 2;
        // The width is capped at 30000 pixels, so a longer caption is cut off at the end.
        strip = new Bitmap(Math.Min(width, 30000), band, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(strip)) {
          g.Clear(Color.FromArgb(18, 18, 18));
          g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
          g.DrawString(text, f, Brushes.White, band, (band - f.Height) / 2f);
        }
      }
    }

    RectangleF Band {
      get { int band = BandH; return new RectangleF(0, logical.Height - band, logical.Width, band); }
    }

    // 描く側の座標で出来た場所を、画面の向きに合わせた座標へ直す。
    Rectangle ScreenRect(RectangleF r) {
      // Transforming two opposite corners and taking the min and max gives the bounds, because a
      // turn of 90 or 270 keeps rectangles axis-aligned.
      var p = new[] { r.Location, new PointF(r.Right, r.Bottom) };
      toScreen.TransformPoints(p);
      return Rectangle.Round(RectangleF.FromLTRB(Math.Min(p[0].X, p[1].X), Math.Min(p[0].Y, p[1].Y),
        Math.Max(p[0].X, p[1].X), Math.Max(p[0].Y, p[1].Y)));
    }

    // タイマーはあくまで「書き換えが要るか」を知らせるだけ。
    // 描くのは Invalidate の後の OnPaint。
    void Animate() {
      if (!Visible) { anim.Stop(); return; }
      // During the fade, the whole form is invalidated until 50 ms past FadeMs.
      if (prev != null && fadeClock.ElapsedMilliseconds <= FadeMs + 50) { Invalidate(); return; }
      // Once the fade is over, prev and the GDI copies are released, one full repaint draws cur
      // opaque, and FadeDone fires once per fade.
      if (prev != null) {
        prev.Dispose(); prev = null;
        FreeFade();    // 使い終わった HBITMAP を溜め込まない
        Invalidate();
        FadeDone();
      }
      // 帯は流れ続けるので、帯の所だけを描き直す
      if (strip != null && !closed) {
        anim.Interval = 16;
        Invalidate(ScreenRect(Band));
        return;
      }
      // Without a strip nothing needs animating, so the timer stays off until Wake.
      anim.Stop();
    }

    void Wake() {
      // Called after any change that may need animating; 16 ms scrolls the strip, and 33 ms is
      // enough for a fade alone.
      anim.Interval = strip != null ? 16 : 33;
      anim.Start();
    }

    // 秒ごとに呼ばれる。告知の期限と、時刻の帯をここで見る。
    // 表示していない時・閉めている時は描かない。
    public void EverySecond() {
      // Notices expire even while hidden or closed.
      if (notice != null && DateTime.Now > noticeUntil) ClearNotice();
      if (!Visible || closed) return;
      var now = DateTime.Now;
      // 分が変わったら、字幕の帯を作り直す
      if (now.Minute != lastMinute) { lastMinute = now.Minute; MakeStrip(); }
      if (!s.Clock) return;   // 時計がなければ、ここから描き直さない
      Invalidate(ScreenRect(Band));
    }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      if (s != null && s.Rotate != 0) g.Transform = toScreen;   // 画像も帯も、同じ向きで乗る
      // 帯の所だけを描き直す時は、黒く消さずに帯だけを上から描く。
      if (!closed && prev == null && notice == null && BandH > 0
        && ScreenRect(Band).Contains(e.ClipRectangle)) {
        PaintBand(g);
        return;
      }
      g.Clear(Color.Black);
      if (closed) {
        if (s != null && s.ClosedText.Length > 0)
          using (var f = new Font("Yu Gothic UI", Math.Max(12, logical.Height / 40f)))
          using (var b = new SolidBrush(Color.FromArgb(110, 110, 100)))
            g.DrawString(s.ClosedText, f, b, new RectangleF(0, 0, logical.Width, logical.Height),
              new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        return;   // 閉めている時は帯も告知も出さない
      }
      g.CompositingQuality = CompositingQuality.HighSpeed;
      g.InterpolationMode = InterpolationMode.NearestNeighbor;
      // t runs from 0 to 1 over FadeMs; e.g. 350 ms into the fade gives 0.5.
      float t = prev == null ? 1f : Math.Min(1f, fadeClock.ElapsedMilliseconds / (float)FadeMs);
      // 回している時は座標が変わるので、GDI の速い重ね方は使わない
      // GDI の無い Windows の外でも使わない (FreeFade が DeleteObject で落ちるため)
      if (prev != null && t < 1f && s.Rotate == 0 && cur != null
        && Environment.OSVersion.Platform == PlatformID.Win32NT && FastFade(g, t)) {
        if (BandH > 0) PaintBand(g);
        if (notice != null) PaintNotice(g);
        return;
      }
      // The fallback draws prev opaque, then draws cur through a color matrix whose Matrix33
      // scales its alpha by t.
      if (prev != null && t < 1f) g.DrawImageUnscaled(prev, 0, 0);
      if (cur != null) {
        if (t >= 1f) g.DrawImageUnscaled(cur, 0, 0);
        else {
          // 新しい写真に不透明度をかけて、前の写真の上に重ねる
          using (var ia = new ImageAttributes()) {
            ia.SetColorMatrix(new ColorMatrix { Matrix33 = t });
            g.DrawImage(cur, new Rectangle(0, 0, cur.Width, cur.Height), 0, 0, cur.Width, cur.Height, GraphicsUnit.Pixel, ia);
          }
        }
      }
      if (BandH > 0) PaintBand(g);
      if (notice != null) PaintNotice(g);
    }

    // 下の帯(時刻と字幕)
    void PaintBand(Graphics g) {
      var band = Band;
      int h = (int)band.Height;
      using (var b = new SolidBrush(Color.FromArgb(18, 18, 18))) g.FillRectangle(b, band);
      // The clock panel is four band heights wide, e.g. 360 for a 90-pixel band.
      int clockW = s.Clock ? h * 4 : 0;   // 右端の時計の幅
      if (strip != null) {
        var clip = g.Clip;   // 字幕が時計の所まで流れないように切る
        g.SetClip(new RectangleF(0, band.Y, logical.Width - clockW, h));
        // One cycle is the strip plus a gap of two band heights before the next copy.
        int cycle = strip.Width + h * 2;
        // 右から左へ流し、流し切ったらまた右から出す
        // 右端から入り切った後は cycle ごとに同じ並びに戻るので、そこで巻き戻す
        double o = tickClock.Elapsed.TotalSeconds * s.TickerSpeed;
        // o is pixels scrolled at TickerSpeed per second; until it reaches the width the strip
        // slides in from the right, then x wraps within one cycle. E.g. width 1080, cycle 2000, o
        // = 3580 gives x = -500.
        int x = (int)(o < logical.Width ? logical.Width - o : -((o - logical.Width) % cycle));
        // Copies repeat every cycle, so the band stays filled when the strip is shorter than the
        // screen.
        for (int p = x; p < logical.Width; p += cycle)
          g.DrawImageUnscaled(strip, p, (int)band.Y);
        g.Clip = clip;
      }
      if (clockW > 0) {
        // 日付と時刻は字幕とは別の囲いにして右端に出す
        string stamp = DateTime.Now.ToString("M/d") + "（" + "日月火水木金土"[(int)DateTime.Now.DayOfWeek] + "）" + DateTime.Now.ToString("H:mm");
        // The clock bitmap is redrawn only when the text or the band height changes, so about once
        // a minute.
        if (clockPic == null || clockText != stamp || clockPic.Height != h) {
          if (clockPic != null) clockPic.Dispose();
          clockText = stamp;
          clockPic = new Bitmap(clockW, h, PixelFormat.Format32bppPArgb);
          using (var g2 = Graphics.FromImage(clockPic))
          using (var f = new Font("Yu Gothic UI", h * 0.36f, FontStyle.Bold, GraphicsUnit.Pixel)) {
            g2.Clear(Color.FromArgb(245, 158, 11));   // 時計の板の色
            g2.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g2.DrawString(stamp, f, Brushes.Black, new RectangleF(0, 0, clockW, h),
              new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
          }
        }
        g.DrawImageUnscaled(clockPic, logical.Width - clockW, (int)band.Y);
      }
    }
    /// <summary>
    /// Cache for the clock panel, keyed by its text and checked against the band height.
    /// </summary>
    string clockText;
    Bitmap clockPic;

    // 告知。下の帯だけを残して画面いっぱいを覆う
    void PaintNotice(Graphics g) {
      using (var veil = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
        g.FillRectangle(veil, 0, 0, logical.Width, logical.Height - BandH);
      using (var f = new Font("Yu Gothic UI", Math.Max(20, logical.Height / 10f), FontStyle.Bold, GraphicsUnit.Pixel))
        g.DrawString(notice, f, Brushes.White, new RectangleF(logical.Width * 0.05f, 0, logical.Width * 0.9f, logical.Height - BandH),
          new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
    }

    void PlayVideo(string f) {
      if (video == null) {
        try {
          video = new Video(this);
          // A finished video advances after 50 ms; a failed video, or a video component that
          // cannot be made, skips after 300 ms.
          video.Ended += () => { next.Interval = 50; next.Start(); };
          video.Failed += () => { Warn("流せない動画を飛ばしました: " + Path.GetFileName(video.File)); next.Interval = 300; next.Start(); };
        } catch (Exception) { Warn("動画を流す部品が使えないため、動画は飛ばします"); next.Interval = 300; next.Start(); return; }
      }
      // The video gets the screen-space area above the band, and it is passed the rotation to
      // apply itself.
      var rect = ScreenRect(new RectangleF(0, 0, logical.Width, logical.Height - BandH));
      video.Play(f, rect, s.Rotate, s.Mute);
    }
  }
}
