/*
 * Runs a control window that loads settings text from the user's application data folder, lets it
 * be edited and saved, and drives a Player from a one-second timer. Saving reparses the text,
 * writes the normalized form back, updates the login Run entry and restarts playback when the
 * Player is showing. Each tick takes the slot active now and passes it on only when its saved text
 * differs from the one last handed over.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace SyleLia {
  static class Program {
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.Run(new Home(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyleLia", "settings.txt")));
    }
  }

  // 操作する窓。Player は Alt+Tab にも出ないので、ここから再生と停止、設定、告知をする
  class Home : Form {
    readonly string path;
    Settings s;
    readonly Player player = new Player();
    readonly Timer tick = new Timer { Interval = 1000 };
    readonly TextBox text = new TextBox { Multiline = true, AcceptsReturn = true, WordWrap = false,
      ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
    readonly ListBox log = new ListBox { Dock = DockStyle.Bottom, Height = 120 };
    string now;   // Player に渡した枠 (Save の文字)。null は営業時間外

    public Home(string path) {
      this.path = path;
      // A missing file starts from default settings.
      s = File.Exists(path) ? Settings.Load(File.ReadAllText(path)) : new Settings();
      // Save joins lines with \n, but the multiline box only breaks lines on \r\n.
      text.Text = s.Save().Replace("\n", "\r\n");
      Text = "SyleLia";
      Font = new Font("Yu Gothic UI", 9f);
      ClientSize = new Size(560, 520);
      var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
      var play = new Button { Text = "再生", AutoSize = true };
      play.Click += (o, e) => Play();
      var stop = new Button { Text = "停止", AutoSize = true };
      stop.Click += (o, e) => player.Stop();
      var save = new Button { Text = "保存", AutoSize = true };
      save.Click += (o, e) => Save();
      bar.Controls.AddRange(new Control[] { play, stop, save });
      // 告知: 文と分数を入れて画面に出す
      var say = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
      var words = new TextBox { Width = 240 };
      var mins = new NumericUpDown { Minimum = 1, Maximum = 1440, Value = 10, Width = 60 };
      var show = new Button { Text = "告知", AutoSize = true };
      show.Click += (o, e) => player.Notice(words.Text, (int)mins.Value);
      var clear = new Button { Text = "告知を消す", AutoSize = true };
      clear.Click += (o, e) => player.ClearNotice();
      say.Controls.AddRange(new Control[] { words, mins, new Label { Text = "分", AutoSize = true }, show, clear });
      Controls.AddRange(new Control[] { text, log, say, bar });
      // The newest entry goes on top.
      player.Log += t => log.Items.Insert(0, DateTime.Now.ToString("M/d H:mm:ss ") + t);
      tick.Tick += (o, e) => Tick();
      tick.Start();
      Run();
      // Waiting for Shown starts playback only after the window first appears.
      if (s.AutoStart) Shown += (o, e) => Play();
    }

    // 箱の文を読んで書き出し、すぐに効かせる
    void Save() {
      s = Settings.Load(text.Text);
      text.Text = s.Save().Replace("\n", "\r\n");
      // The folder may not exist before the first save.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, text.Text, Encoding.UTF8);
      Run();
      // Only a showing Player is restarted, so saving while stopped starts nothing.
      if (player.Visible) { player.Stop(); Play(); }
    }

    // ログイン時の起動は Run キーに自分のパスを置く / 消す
    void Run() {
      using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
        // The quotes keep a path with spaces whole.
        if (s.Startup) k.SetValue("SyleLia", "\"" + Application.ExecutablePath + "\"");
        else k.DeleteValue("SyleLia", false);
      }
    }

    void Play() {
      var sl = s.Now(DateTime.Now);
      // A closed slot gives null, and Tick compares against that null as well.
      now = sl?.Save();
      player.Start(s, sl);
    }

    // 毎秒。時間で枠が変われば Player に渡す (Now は毎回新しい Slot を作るので文字で比べる)
    void Tick() {
      player.EverySecond();
      if (!player.Visible) return;
      var sl = s.Now(DateTime.Now);
      var t = sl?.Save();
      // Null equals null, so staying closed sends nothing.
      if (t == now) return;
      now = t;
      player.SetSlot(sl);
    }
  }
}
