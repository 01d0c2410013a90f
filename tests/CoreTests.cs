/*
 * Tests the pure helpers: day and time-range parsing, slot matching, settings text round trips,
 * media ordering, durations and placement, EXIF orientation and ticker text. Parallelism is off
 * for the whole assembly, so no two tests run at once.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleLia {
  public class CoreTests {
    [Fact]
    public void DaysParseAndText() {
      Assert.Equal("毎日", Days.ToText(Days.Parse("")));
      Assert.Equal("平日", Days.ToText(Days.Parse("月～金")));
      // A range wrapping past Sunday covers Fri, Sat, Sun and Mon and prints Monday first.
      Assert.Equal("月金土日", Days.ToText(Days.Parse("金-月")));
      Assert.Equal("月水土日", Days.ToText(Days.Parse("月、水曜 土日")));
    }

    [Fact]
    public void RangesPastMidnightAndTidyText() {
      // Full-width separators and spaces are accepted, a bare 22 becomes 22:00, and x and 25-3 are
      // dropped.
      var r = Ranges.Parse("11:00 - 18:00、22〜2:30 x 25-3");
      Assert.Equal("11:00-18:00,22:00-2:30", r.ToString());
      Assert.Equal(r.ToString(), Ranges.Parse(r.ToString()).ToString());
      Assert.True(r.Contains(23 * 60) && r.Contains(60) && r.Contains(11 * 60));
      // Ends are exclusive: 18:00 is 1080 and 2:30 is 150 minutes.
      Assert.False(r.Contains(18 * 60) || r.Contains(150) || r.Contains(20 * 60));
      var day = Ranges.Parse("9-24:00");
      Assert.Equal(new[] { 540, 1440 }, day.List.Single());
      Assert.True(day.Contains(1439));
      Assert.False(Ranges.Parse(null).Any);
    }

    [Fact]
    public void SlotActiveAtCountsMorningUnderDayBefore() {
      var fri = new Slot { Days = "金", Hours = "22:00-2:00", Folder = "f" };
      Assert.True(fri.ActiveAt(new DateTime(2026, 12, 11, 23, 0, 0)));   // 金 23:00
      Assert.True(fri.ActiveAt(new DateTime(2026, 12, 12, 1, 0, 0)));    // 土 1:00
      // Saturday 23:00 is out, and Friday 1:00 belongs to Thursday's night.
      Assert.False(fri.ActiveAt(new DateTime(2026, 12, 12, 23, 0, 0)));
      Assert.False(fri.ActiveAt(new DateTime(2026, 12, 11, 1, 0, 0)));
      // No hours means the whole day; the 14th is a Monday and the 13th a Sunday.
      var week = new Slot { Days = "平日", Folder = "f" };
      Assert.True(week.ActiveAt(new DateTime(2026, 12, 14, 12, 0, 0)));
      Assert.False(week.ActiveAt(new DateTime(2026, 12, 13, 12, 0, 0)));
    }

    [Fact]
    public void SettingsSaveLoadKeepsEscapesThroughBomAndCrlf() {
      var s = new Settings { Folder = @"C:\写真", Ticker = "本日\nセール|半額", OpenHours = "9:00-21:00",
        Rotate = 90, Fit = Fit.Cover, Shuffle = true, Startup = false };
      s.Slots.Add(new Slot { Days = "土日", Hours = "10:00-12:00", Folder = @"D:\朝", Ticker = "朝|市\nです" });
      var text = s.Save();
      // A leading BOM and CRLF endings must load the same as the saved text.
      var back = Settings.Load("\uFEFF" + text.Replace("\n", "\r\n"));
      Assert.Equal(text, back.Save());
      Assert.Equal(@"C:\写真", back.Folder);
      Assert.Equal("本日\nセール|半額", back.Ticker);
      // Inside a slot, | becomes full-width ｜ because | splits slot fields.
      Assert.Equal("朝｜市\nです", back.Slots.Single().Ticker);
      Assert.Equal(Fit.Cover, back.Fit);
      // Bad values fall back: seconds to 2, rotate=180 to 0 and fit to Blur, and a slot with no
      // folder is dropped.
      var odd = Settings.Load("seconds=x\nrotate=180\nfit=Nope\nslot=毎日||\n");
      Assert.Equal(2, odd.Seconds);
      Assert.Equal(0, odd.Rotate);
      Assert.Equal(Fit.Blur, odd.Fit);
      Assert.Empty(odd.Slots);
    }

    [Fact]
    public void SettingsNowClosedSlotOrDefault() {
      var s = new Settings { Folder = "既定", OpenHours = "9:00-18:00" };
      s.Slots.Add(new Slot { Hours = "12:00-13:00", Folder = "昼" });
      Assert.Null(s.Now(new DateTime(2026, 12, 13, 20, 0, 0)));
      Assert.Equal("昼", s.Now(new DateTime(2026, 12, 13, 12, 30, 0)).Folder);
      Assert.Equal("既定", s.Now(new DateTime(2026, 12, 13, 10, 0, 0)).Folder);
    }

    [Fact]
    public void MediaOrderSecondsAndPlace() {
      var files = new[] { "b10.jpg", "b2.JPG", ".x.jpg", "_y.png", "a.txt", "c.mp4" };
      // Names starting with . or _ and non-media files are skipped; numbers sort by value, so b2
      // precedes b10.
      Assert.Equal(new[] { "b2.JPG", "b10.jpg", "c.mp4" }, Media.Order(files, false, 0));
      var first = Media.Order(files, true, 7)[0];
      Assert.NotEqual(first, Media.Order(files, true, 7, first)[0]);
      Assert.Equal(15, Media.SecondsFor("a_15s.jpg", 8));
      Assert.Equal(20, Media.SecondsFor("a（20秒）.png", 8));
      // Seconds cap at 3600; zero, or a suffix without the underscore, falls back to the default.
      Assert.Equal(3600, Media.SecondsFor("a_5000s.jpg", 8));
      Assert.Equal(8, Media.SecondsFor("a_0s.jpg", 8));
      Assert.Equal(8, Media.SecondsFor("a15s.jpg", 8));
      var box = new Rectangle(0, 0, 1080, 1080);
      // Contain scales by 1080/1920 to 1080x607.5, rounded to 608 high and centred at (1080-608)/2
      // = 236; Cover keeps scale 1 and centres at (1080-1920)/2 = -420.
      Assert.Equal(new Rectangle(0, 236, 1080, 608), Media.Place(1920, 1080, box, Fit.Contain));
      Assert.Equal(new Rectangle(-420, 0, 1920, 1080), Media.Place(1920, 1080, box, Fit.Cover));
      Assert.Equal(box, Media.Place(0, 10, box, Fit.Blur));
    }

    [Fact]
    public void ExifFix() {
      Assert.Equal(RotateFlipType.Rotate90FlipNone, Exif.Fix(6));
      Assert.Equal(RotateFlipType.Rotate270FlipNone, Exif.Fix(8));
      Assert.Equal(RotateFlipType.RotateNoneFlipNone, Exif.Fix(1));
    }

    [Fact]
    public void TickerJoinAndFill() {
      Assert.Equal("あ\u3000\u3000◆\u3000\u3000い", Ticker.Join("あ\r\n\n い \n"));
      Assert.Equal("12月13日 9:05 日曜日", Ticker.Fill("{日付} {時刻} {曜日}", new DateTime(2026, 12, 13, 9, 5, 0)));
    }
  }
}
