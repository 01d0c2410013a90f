/*
 * Holds display options and the slot list, stored as key=value lines. Load reads each line up to
 * its first '=', clamps numbers into range and ignores unknown keys; Save writes the same keys
 * back. Now picks what to show at a moment: null outside opening hours, else the first active slot
 * in list order, else a slot made from Folder and Ticker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyleLia {
  public class Settings {
    /// <summary>
    /// Load keeps only 0, 90 or 270.
    /// </summary>
    public int Rotate;

    public string Folder = "";
    public string Ticker = "";       // 何も当たらないときの流し文
    public string OpenHours = "";    // 開く時間。ここの外は本日休業の画面。空なら一日中
    public string ClosedText = "本日の営業は終了しました";
    public int Seconds = 8;          // 画像の基本の出し時間
    public int Screen = -1;          // テレビのつもりで使う画面 (-1=指定なし)
    public int TickerSpeed = 80;     // 流し文の速さ
    public bool Clock = true;        // 右上の時計と曜日を出す
    public bool Startup = true;      // ログイン時に自動で起動する
    public bool Mute = true;         // 動画の音を消す
    public bool AutoStart = true;    // 起動したら自動で再生する
    public Fit Fit = Fit.Blur;       // 余りの出し方
    public bool Shuffle;             // 順番をシャッフルする
    public List<Slot> Slots = new List<Slot>();

    // いま出すべき「枠」。時間に当たる枠があればそれ、なければ既定のフォルダ。営業時間外は null
    public Slot Now(DateTime t) {
      var hours = Ranges.Parse(OpenHours);
      // The closing check comes before slots, so a slot whose hours reach outside OpenHours is not
      // shown there.
      if (hours.Any && !hours.Contains(t.Hour * 60 + t.Minute)) return null; // null = 本日休業
      var hit = Slots.FirstOrDefault(s => s.ActiveAt(t));
      // The fallback slot keeps Days "毎日" and empty Hours, so it is active whenever reached.
      return hit ?? new Slot { Folder = Folder, Ticker = Ticker };
    }

    // ---- 行の連なり / 先頭の BOM / 行末は CRLF も LF も読む ----
    static string Esc(string s) { return (s ?? "").Replace(@"\", @"\\").Replace("\r", "").Replace("\n", @"\n"); }
    /// <summary>
    /// Reverses Esc: backslash-n gives a line break, any other escaped character is kept as is, and
    /// a lone trailing backslash stays.
    /// </summary>
    static string Unesc(string s) {
      var sb = new StringBuilder();
      for (int i = 0; i < s.Length; i++)
        if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] == 'n' ? '\n' : s[i]); }
        else sb.Append(s[i]);
      return sb.ToString();
    }

    public string Save() {
      var sb = new StringBuilder();
      sb.Append($"folder={Esc(Folder)}\nticker={Esc(Ticker)}\nopen={OpenHours}\n" +
        $"closed={Esc(ClosedText)}\nseconds={Seconds}\nscreen={Screen}\nspeed={TickerSpeed}\n" +
        $"rotate={Rotate}");
      sb.Append($"\nshuffle={(Shuffle ? 1 : 0)}\nclock={(Clock ? 1 : 0)}\nstartup={(Startup ? 1 : 0)}\nmute={(Mute ? 1 : 0)}" +
        $"\nautostart={(AutoStart ? 1 : 0)}\nfit={Fit}\n");
      // Slot lines are escaped again since a ticker may hold line breaks, keeping each slot on one
      // line.
      foreach (var s in Slots) sb.Append("slot=" + Esc(s.Save()) + "\n");
      return sb.ToString();
    }

    public static Settings Load(string text) {
      var c = new Settings();
      var all = (text ?? "").Replace("\r", "");
      foreach (var raw in all.Split('\n')) {
        int eq = raw.IndexOf('=');
        if (eq < 0) continue;
        // The byte order mark is trimmed from the key on the first line.
        var key = raw.Substring(0, eq).Trim().TrimStart('\uFEFF');
        var v = raw.Substring(eq + 1);
        // A non-number leaves n at 0, so the clamps below turn it into seconds 2, screen 0 and
        // speed 20.
        int n; int.TryParse(v, out n);
        switch (key) {
          case "folder": c.Folder = Unesc(v).Trim(); break;
          case "ticker": c.Ticker = Unesc(v); break;
          case "open": c.OpenHours = Ranges.Parse(v).ToString(); break;
          case "closed": c.ClosedText = Unesc(v); break;
          case "seconds": c.Seconds = Math.Max(2, Math.Min(3600, n)); break;
          case "screen": c.Screen = Math.Max(-1, Math.Min(15, n)); break;
          case "speed": c.TickerSpeed = Math.Max(20, Math.Min(400, n)); break;
          case "rotate": c.Rotate = new[] { 90, 270 }.Contains(n) ? n : 0; break;
          // Only exactly "1" is true; keys absent from the text keep the defaults above.
          case "shuffle": c.Shuffle = v == "1"; break;
          case "clock": c.Clock = v == "1"; break;
          case "startup": c.Startup = v == "1"; break;
          case "mute": c.Mute = v == "1"; break;
          case "autostart": c.AutoStart = v == "1"; break;
          case "fit": Fit f; if (Enum.TryParse(v.Trim(), out f)) c.Fit = f; break;
          // Slots add up in file order, the priority Now uses; for other repeated keys the last
          // line wins.
          case "slot": { var s = Slot.Load(Unesc(v)); if (s != null) c.Slots.Add(s); break; }
        }
      }
      return c;
    }
  }
}
