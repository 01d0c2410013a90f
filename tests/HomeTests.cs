/*
 * Opens a real Home on a settings file in a fresh temp folder, edits the text box, presses Save,
 * and checks both the written file and the per-user Run registry value as startup is switched on
 * and off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SyleLia {
  public class HomeTests {
    /// <summary>
    /// Walks child controls depth first to find the box and the button.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    static object RunValue() {
      using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        return k?.GetValue("SyleLia");
    }

    [Fact]
    public void SaveWritesSettingsAndFollowsStartup() {
      var dir = Path.Combine(Path.GetTempPath(), "sylelia-" + Guid.NewGuid().ToString("N"));
      var path = Path.Combine(dir, "SyleLia", "settings.txt");
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // With startup off here, the constructor removes any Run value.
      File.WriteAllText(path, "autostart=0\nstartup=0\n");
      using (var home = new Home(path)) {
        home.Show();
        Assert.Null(RunValue());
        var box = All(home).OfType<TextBox>().Single(t => t.Multiline);
        var save = All(home).OfType<Button>().Single(b => b.Text == "保存");
        box.Text = "folder=/写真\r\nticker=本日\\n特売\r\nopen=9-21\r\nautostart=0\r\nstartup=1\r\nslot=平日|11-14|/昼|ランチ";
        save.PerformClick();
        var want = Settings.Load(box.Text);
        Assert.Equal("/昼", want.Slots.Single().Folder);
        // Compares normalized text, since Save rewrites the file from the parsed settings.
        Assert.Equal(want.Save(), Settings.Load(File.ReadAllText(path)).Save());
        Assert.Contains(Application.ExecutablePath, (string)RunValue());
        box.Text = box.Text.Replace("startup=1", "startup=0");
        save.PerformClick();
        Assert.Null(RunValue());
      }
      Directory.Delete(dir, true);
    }
  }
}
