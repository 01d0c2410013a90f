/*
 * Runs a real Player against a fresh temp folder of generated pictures, a copied clip and broken
 * files, pumping the message loop until fade or log events arrive or time runs out. xUnit builds a
 * new instance per test, so each test gets its own folder, player and counters, and Dispose stops
 * the player and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyleLia {
  public class PlayerTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "sylelia-" + Guid.NewGuid().ToString("N"));
    readonly Player p = new Player();
    readonly List<string> log = new List<string>();
    int fades;

    public PlayerTests() {
      Directory.CreateDirectory(dir);
      p.Log += log.Add;
      p.FadeDone += () => fades++;
    }

    public void Dispose() {
      p.Stop();
      p.Dispose();
      // A file still held open may block deletion, so leftovers are ignored.
      try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    void Picture(string name, Color c) {
      using (var b = new Bitmap(64, 48)) using (var g = Graphics.FromImage(b)) {
        g.Clear(c);
        b.Save(Path.Combine(dir, name));
      }
    }

    // 窓と同じく、いまの枠を渡して始める
    Settings Play(string open = "") {
      var s = new Settings { Folder = dir, OpenHours = open, Ticker = "テスト" };
      p.Start(s, s.Now(DateTime.Now));
      return s;
    }

    static bool Pump(Func<bool> done, int seconds = 20) {
      var w = Stopwatch.StartNew();
      // DoEvents lets timers and posted callbacks run on this thread.
      while (!done() && w.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(10); }
      return done();
    }

    [Fact]
    public void ShowsPicturesWithFadeAndLogsBrokenFile() {
      Picture("a_1s.png", Color.Red);
      Picture("b_1s.png", Color.Blue);
      // Text under a .jpg name cannot decode, so the file is skipped and logged.
      File.WriteAllText(Path.Combine(dir, "c.jpg"), "こわれた");
      Play();
      Assert.True(p.Playing);
      Assert.True(Pump(() => fades > 0 && log.Count > 0));
      Assert.Equal(new[] { "流せないファイルを飛ばしました: c.jpg" }, log);
    }

    [Fact]
    public void PlaysVideoAndGoesOnAfterIt() {
      Picture("a_1s.png", Color.Green);
      // clip.mp4 must sit in the test output folder.
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clip.mp4"), Path.Combine(dir, "b.mp4"));
      Play();
      // 写真 → 動画 → 終わったら次の写真へフェード
      Assert.True(Pump(() => fades > 0 || log.Count > 0, 30));
      Assert.Empty(log);
    }

    [Fact]
    public void StopWhileLoadingReadsNoMoreFiles() {
      File.WriteAllText(Path.Combine(dir, "c.jpg"), "こわれた");
      File.WriteAllText(Path.Combine(dir, "d.jpg"), "こわれた");
      Play();
      p.Stop();
      // False means no second broken file was reached within two seconds after Stop.
      Assert.False(Pump(() => log.Count > 1, 2));
    }

    [Fact]
    public void ClosedSlotReadsNoFilesUntilOpened() {
      File.WriteAllText(Path.Combine(dir, "c.jpg"), "こわれた");
      // A half hour starting one to two hours from now keeps the current time outside open hours.
      var now = DateTime.Now.AddHours(2);
      var s = Play($"{now.Hour}:00-{now.Hour}:30");
      Assert.True(p.Visible);
      Assert.False(p.Playing);
      Assert.False(Pump(() => log.Count > 0, 2));
      p.SetSlot(new Slot { Folder = s.Folder });
      Assert.True(p.Playing);
      Assert.True(Pump(() => log.Count > 0));
    }
  }
}
