/*
 * Plays a video with libvlc in a hidden child control laid over the owner. Play sizes, shows and
 * raises the control, swaps in new media and frees the previous media after the switch; Stop halts
 * playback and hides the control. End and error signals from libvlc threads are posted to the UI
 * thread and dropped if the control is hidden by then.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace SyleLia {
  // 写真の場所の上に重ねて動画を流す子コントロール。libvlc が読めなければ作る時に投げる
  class Video : Control {
    LibVLC vlc;
    MediaPlayer mp;
    LibVLCSharp.Shared.Media media;
    /// <summary>
    /// Until the first Make, -1 makes any other requested rotation build the player.
    /// </summary>
    int rot = -1;                 // vlc を作った時の向き
    public event Action Ended;    // どちらも UI スレッドで上げる
    public event Action Failed;
    public string File { get; private set; }

    public Video(Control owner) {
      Core.Initialize();
      Visible = false;
      BackColor = Color.Black;
      owner.Controls.Add(this);
      CreateControl();
    }

    // 向きは libvlc の作り直しでしか変わらないので、向きごとに vlc を作る
    void Make(int rotate) {
      if (mp != null) { mp.Stop(); mp.Dispose(); vlc.Dispose(); }
      rot = rotate;
      vlc = rotate == 0 ? new LibVLC() : new LibVLC("--video-filter=transform", "--transform-type=" + rotate);
      mp = new MediaPlayer(vlc);
      if (Environment.OSVersion.Platform == PlatformID.Win32NT) mp.Hwnd = Handle;
      else mp.XWindow = (uint)Handle;
      // libvlc は自分のスレッドで知らせてくるので UI スレッドへ渡す。libvlc の中からは呼び返さない
      mp.EndReached += (o, e) => Post(Ended);
      mp.EncounteredError += (o, e) => Post(Failed);
    }

    void Post(Action a) {
      // BeginInvoke throws once the handle is gone; such late callbacks are dropped.
      try { BeginInvoke((Action)(() => { if (Visible && a != null) a(); })); } catch (Exception) { }
    }

    public void Play(string file, Rectangle rect, int rotate, bool mute) {
      File = file;
      if (rot != rotate) Make(rotate);
      Bounds = rect;
      Show();
      BringToFront();
      var old = media;
      media = new LibVLCSharp.Shared.Media(vlc, file, FromType.FromPath);
      if (mute) media.AddOption(":no-audio");
      if (!mp.Play(media)) Post(Failed);
      if (old != null) old.Dispose();
    }

    public void Stop() {
      if (mp != null) mp.Stop();
      Hide();
    }
  }
}
