/*
 * Turns schedule text into data and picks what to show. Days and Ranges parse weekday and
 * time-of-day strings. Slot combines the two to decide whether a folder is active at a moment, and
 * saves and loads itself as one pipe-separated line. Media filters, orders, times and sizes the
 * files of a folder, while Exif and Ticker help with image rotation and the scrolling text.
 * Parsing is lenient: unmatched pieces are skipped rather than rejected, and Slot re-parses its
 * text on every check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyleLia {
  // ============================ 曜日 ============================
  // 0=日 1=月 … 6=土 (DateTime.DayOfWeek と揃えてある)
  public static class Days {
    /// <summary>
    /// The position of each character here is its day number, so Names.IndexOf gives the same value
    /// as (int)DayOfWeek.
    /// </summary>
    const string Names = "日月火水木金土";

    public static bool[] Parse(string text) {
      var set = new bool[7];
      // Removes spaces and the 曜 or 曜日 suffix and turns wave dashes into '-', so "月曜～金曜" becomes
      // "月-金".
      var s = (text ?? "").Replace(" ", "").Replace("曜日", "").Replace("曜", "")
                .Replace("～", "-").Replace("〜", "-");
      if (s.Length == 0 || s.Contains("毎日")) { for (int i = 0; i < 7; i++) set[i] = true; return set; }
      if (s.Contains("平日")) for (int i = 1; i <= 5; i++) set[i] = true;
      if (s.Contains("土日") || s.Contains("休日") || s.Contains("週末")) set[0] = set[6] = true;
      foreach (Match m in Regex.Matches(s, @"([日月火水木金土])-([日月火水木金土])")) {
        int from = Names.IndexOf(m.Groups[1].Value[0]), to = Names.IndexOf(m.Groups[2].Value[0]);
        // Ranges wrap across the week: "金-月" gives from 5 and to 1, and marks 5, 6, 0 and 1; equal
        // ends mark one day.
        for (int i = from; ; i = (i + 1) % 7) { set[i] = true; if (i == to) break; }
      }
      // 残った1文字ずつの曜日を足す
      var rest = Regex.Replace(s, "平日|土日|休日|週末", "");
      // Group words are removed first because 平日 and 休日 contain 日, which this pass would otherwise
      // read as Sunday; so "平日土" yields Monday to Saturday.
      foreach (var ch in rest) { int i = Names.IndexOf(ch); if (i >= 0) set[i] = true; }
      return set;
    }

    public static string ToText(bool[] d) {
      if (d.All(x => x)) return "毎日";
      if (d.Count(x => x) == 5 && Enumerable.Range(1, 5).All(i => d[i])) return "平日";
      if (d.Count(x => x) == 2 && d[0] && d[6]) return "土日";
      // Lists days Monday first and Sunday last, so flags for Sunday, Monday and Wednesday print
      // as "月水日".
      return new string("月火水木金土日".Where(c => d[Names.IndexOf(c)]).ToArray());
    }
  }

  // ============================ 時間帯 ============================
  // 「11:00-18:00, 22:00-2:00」のような時間帯。終わりが始まり以前なら日付をまたぐ。24:00 は 1440
  public class Ranges {
    /// <summary>
    /// Each entry is {start, end} in minutes from midnight, 0 to 1440; an end at or before the
    /// start means the range runs past midnight.
    /// </summary>
    public List<int[]> List = new List<int[]>();
    public bool Any => List.Count > 0;

    public static Ranges Parse(string text) {
      var r = new Ranges();
      // Joins the spaces around '-' so "11:00 - 18:00" stays one piece when split on spaces below.
      var s = Regex.Replace((text ?? "").Replace("～", "-").Replace("〜", "-"), @"\s*-\s*", "-");
      foreach (var p in s.Split(new[] { ',', '、', ' ', '　', '\t' }, StringSplitOptions.RemoveEmptyEntries)) {
        // Minutes are optional, so "11-18" reads as 660 to 1080.
        var m = Regex.Match(p, @"^(\d{1,2})(?::(\d{2}))?-(\d{1,2})(?::(\d{2}))?$");
        if (!m.Success) continue;
        int a = Minute(m.Groups[1].Value, m.Groups[2].Value), b = Minute(m.Groups[3].Value, m.Groups[4].Value);
        // Pieces with impossible times such as "25:00" or "10:75" are dropped, so a wholly invalid
        // string gives an empty Ranges.
        if (a >= 0 && b >= 0) r.List.Add(new[] { a, b });
      }
      return r;
    }

    // 時と分を一日の中の分に。ありえない時刻は -1
    static int Minute(string h, string mm) {
      int H = int.Parse(h), M = mm.Length > 0 ? int.Parse(mm) : 0;
      // 24:00 is kept as 1440; anything later returns -1.
      return M < 60 && H * 60 + M <= 1440 ? H * 60 + M : -1;
    }

    /// <summary>
    /// For 22:00-2:00 (1320, 120), minutes 1400 and 60 are inside and 600 is not; equal start and
    /// end take the wrap branch and cover the whole day.
    /// </summary>
    public bool Contains(int minute) =>
      List.Any(r => r[0] < r[1] ? minute >= r[0] && minute < r[1] : minute >= r[0] || minute < r[1]);

    /// <summary>
    /// Prints the hour unpadded and minutes as two digits, so "11-18" comes out as "11:00-18:00"
    /// and parses back to the same list.
    /// </summary>
    public override string ToString() =>
      string.Join(",", List.Select(r => $"{r[0] / 60}:{r[0] % 60:00}-{r[1] / 60}:{r[1] % 60:00}"));
  }

  // 写真の置き方。Blur=余りをぼかした写真で埋める Contain=余りは黒 Cover=はみ出しを切って埋める
  public enum Fit { Blur, Contain, Cover }

  // ============================ 枠 ============================
  // フォルダを曜日・時間に結びつける。Hours は Ranges と同じ書式 (11:00-18:00、空は一日中)
  public class Slot {
    public string Days = "毎日", Hours = "", Folder = "", Ticker = "";

    public bool ActiveAt(DateTime t) {
      int now = t.Hour * 60 + t.Minute;
      var hours = Ranges.Parse(Hours);
      var set = SyleLia.Days.Parse(this.Days);
      // Hours with no valid range count as all day on each selected weekday.
      if (!hours.Any) return set[(int)t.DayOfWeek]; // 終日オンはその曜日全部
      foreach (var r in hours.List) {
        if (r[0] < r[1]) { if (now >= r[0] && now < r[1] && set[(int)t.DayOfWeek]) return true; }
        else { // 跨ぎはその日の夕方からと、日付が変わった翌日の朝に分かれる
          if (now >= r[0] && set[(int)t.DayOfWeek]) return true;
          // The after-midnight part belongs to the previous day: with Days "金" and 22:00-2:00,
          // Saturday 1:00 checks (6+6)%7 = 5, Friday, and is active.
          if (now < r[1] && set[((int)t.DayOfWeek + 6) % 7])
            return true;
        }
      }
      return false;
    }

    // 「曜日 | 時間 | フォルダ | 表示文」の1行にする
    // 値の中の | は全角の ｜ に置き換えるので、安全に区切りに使える
    public string Save() {
      string E(string x) => (x ?? "").Replace(@"|", "｜");
      return string.Join(@"|", new[] { Days, Hours, Folder, Ticker }.Select(E));
    }

    public static Slot Load(string line) {
      var p = (line ?? "").Split(new[] { '|' });
      // Lines with fewer than three fields or a blank folder give null, which Settings.Load skips.
      if (p.Length < 3 || p[2].Trim().Length == 0) return null;
      return new Slot {
        Days = p[0].Trim(), Hours = Ranges.Parse(p[1]).ToString(),
        Folder = p[2].Trim(), Ticker = p.Length > 3 ? p[3] : ""
      };
    }
  }

  // ============================ メディア選定 ============================
  public static class Media {
    static readonly string[] Images = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic" };
    static readonly string[] Videos = { ".mp4", ".wmv", ".mov", ".m4v", ".avi", ".mkv" };

    public static bool IsImage(string f) => Images.Contains(Path.GetExtension(f ?? "").ToLowerInvariant());
    public static bool IsVideo(string f) => Videos.Contains(Path.GetExtension(f ?? "").ToLowerInvariant());
    public static bool IsMedia(string f) {
      var name = Path.GetFileName(f ?? "");
      // Names starting with '.', "~$" or '_' are excluded even with a media extension.
      if (name.StartsWith(".") || name.StartsWith("~$") || name.StartsWith("_")) return false;
      return IsImage(f) || IsVideo(f);
    }

    public static List<string> Order(IEnumerable<string> files, bool shuffle, int seed, string last = null) {
      // Sorts by file name alone, comparing natural keys ordinally.
      var list = files.Where(IsMedia).OrderBy(f => NaturalKey(Path.GetFileName(f)), StringComparer.Ordinal).ToList();
      if (!shuffle || list.Count < 2) return list;
      var rnd = new Random(seed);
      // Fisher–Yates shuffle; the same seed and input give the same order.
      for (int i = list.Count - 1; i > 0; i--) { int j = rnd.Next(i + 1); var t = list[i]; list[i] = list[j]; list[j] = t; }
      // If the shuffled list starts with the file passed as last, the first two swap so that file
      // does not come first.
      if (last != null && list[0] == last) { var t = list[0]; list[0] = list[1]; list[1] = t; }
      return list;
    }

    // 「02.jpg」より「10.jpg」を後ろにする並び = 自然順
    public static string NaturalKey(string name) =>
      Regex.Replace((name ?? "").ToLowerInvariant(), @"\d+", m => m.Value.PadLeft(10, '0'));

    public static int SecondsFor(string file, int def) {
      // Reads a duration at the end of the name, after '_', a bracket, a space or at the start:
      // "menu_15s" gives 15 and "sale（30秒）" gives 30.
      var m = Regex.Match(Path.GetFileNameWithoutExtension(file ?? ""), @"(?:_|\(|（|\s|^)(\d{1,4})(?:s|秒)(?:\)|）)?$",
        RegexOptions.IgnoreCase);
      int n;
      // No match or zero falls back to def; larger values are capped at 3600.
      return m.Success && int.TryParse(m.Groups[1].Value, out n) && n > 0 ? Math.Min(3600, n) : def;
    }

    // 画像を box の中にどう置くか (Fit による)
    public static Rectangle Place(int w, int h, Rectangle box, Fit fit) {
      if (w <= 0 || h <= 0) return box;
      // Cover scales by the larger ratio so the image overflows the box; Contain and Blur use the
      // smaller so it fits. 1000×500 in 1920×1080: Contain gives 1920×960 at y+60, Cover gives
      // 2160×1080 at x−120.
      double s = fit == Fit.Cover ? Math.Max(box.Width / (double)w, box.Height / (double)h)
                                  : Math.Min(box.Width / (double)w, box.Height / (double)h);
      int W = (int)Math.Round(w * s), H = (int)Math.Round(h * s);
      return new Rectangle(box.X + (box.Width - W) / 2, box.Y + (box.Height - H) / 2, W, H);
    }
  }

  // ============================ Exif 回転 ============================
  public static class Exif {
    // Exif Orientation 値を GDI+ の回転指定に
    public static RotateFlipType Fix(int o) {
      // Orientation 1 and any unknown value leave the image unchanged.
      switch (o) {
        case 2: return RotateFlipType.RotateNoneFlipX;
        case 3: return RotateFlipType.Rotate180FlipNone;
        case 4: return RotateFlipType.Rotate180FlipX;
        case 5: return RotateFlipType.Rotate90FlipX;
        case 6: return RotateFlipType.Rotate90FlipNone;
        case 7: return RotateFlipType.Rotate270FlipX;
        case 8: return RotateFlipType.Rotate270FlipNone;
        default: return RotateFlipType.RotateNoneFlipNone;
      }
    }
  }

  // ============================ 流し文 ============================
  public static class Ticker {
    // 複数行を1本の流し文につなぐ (空行は飛ばす)
    public static string Join(string text) =>
      string.Join("\u3000\u3000◆\u3000\u3000", (text ?? "").Replace("\r", "").Split('\n')
        .Select(x => x.Trim()).Where(x => x.Length > 0));

    // 変数を埋める ({日付} {時刻} {曜日})。入力で使う変数はこの3つだけ。
    public static string Fill(string text, DateTime t) => (text ?? "")
      .Replace("{日付}", t.ToString("M月d日")).Replace("{時刻}", t.ToString("H:mm"))
      .Replace("{曜日}", "日月火水木金土"[(int)t.DayOfWeek] + "曜日");
  }
}
