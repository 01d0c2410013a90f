using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SyleLia {
  static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.Run(new Home(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyleLia", "settings.txt")));
    }
  }

  // 操作する窓。Player は Alt+Tab にも出ないので、ここから再生と停止をする
  class Home : Form {
    readonly string path;
    Settings s;
    readonly Player player = new Player();
    readonly Timer tick = new Timer { Interval = 1000 };
    string now;   // Player に渡した枠 (Save の文字)。null は営業時間外

    public Home(string path) {
      this.path = path;
      s = File.Exists(path) ? Settings.Load(File.ReadAllText(path)) : new Settings();
      Text = "SyleLia";
      Font = new Font("Yu Gothic UI", 9f);
      var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
      var play = new Button { Text = "再生" };
      play.Click += (o, e) => Play();
      var stop = new Button { Text = "停止" };
      stop.Click += (o, e) => player.Stop();
      bar.Controls.AddRange(new Control[] { play, stop });
      Controls.Add(bar);
      tick.Tick += (o, e) => Tick();
      tick.Start();
      if (s.AutoStart) Shown += (o, e) => Play();
    }

    void Play() {
      var sl = s.Now(DateTime.Now);
      now = sl?.Save();
      player.Start(s, sl);
    }

    // 毎秒。時間で枠が変われば Player に渡す (Now は毎回新しい Slot を作るので文字で比べる)
    void Tick() {
      player.EverySecond();
      if (!player.Visible) return;
      var sl = s.Now(DateTime.Now);
      if (sl?.Save() == now) return;
      now = sl?.Save();
      player.SetSlot(sl);
    }
  }
}
