/*
 * Tests the setup program in two ways. It runs the built executable under Mono with its own home
 * to install and to refuse foreign files, and it reaches into the setup assembly by reflection to
 * drive the Updater and the Setup window in this process. Verify uses update.json downloaded live
 * from Updater.Site, so that test needs the network. Window tests pump Windows Forms messages
 * until a private busy flag clears. Install from the window writes into Updater.Home of the test
 * process itself, not into a fresh folder.
 */
extern alias setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NUnit.Framework;
using Updater = setup::Updater;
using Setup = setup::Setup;
using Catalog = setup::Catalog;

public class SetupTests
{
    /// <summary>
    /// The setup's install folder under a given HOME.
    /// </summary>
    static string Home(string home) { return Path.Combine(home, ".local/share/Skill Manager/Ventilation"); }

    [Test]
    public void Install_writes_both_programs_and_the_shortcut()
    {
        string home = Programs.NewFolder(), output;
        Assert.That(Programs.Run(Programs.Setup, "--install", home, out output), Is.EqualTo(0), output);
        string app = Path.Combine(Home(home), "TIP.exe");
        Assert.That(File.ReadAllBytes(app), Is.EqualTo(File.ReadAllBytes(Programs.Setup)));
        Assert.That(File.ReadAllBytes(Path.Combine(Home(home), "SkillClient.exe")), Is.EqualTo(File.ReadAllBytes(Programs.Client)));
        Assert.That(File.ReadAllLines(Path.Combine(home, "Desktop/TIP — Скиллы.lnk")), Contains.Item("TargetPath=" + app));
        // Running the install a second time over the setup's own program and shortcut must also
        // exit 0.
        Assert.That(Programs.Run(Programs.Setup, "--install", home, out output), Is.EqualTo(0), output);
    }

    [Test]
    public void Install_refuses_a_foreign_program_or_shortcut()
    {
        string home = Programs.NewFolder(), output;
        Directory.CreateDirectory(Home(home));
        File.WriteAllText(Path.Combine(Home(home), "TIP.exe"), "other");
        Assert.That(Programs.Run(Programs.Setup, "--install", home, out output), Is.EqualTo(1));
        Assert.That(output, Does.Contain("Существующая программа отличается"));
        // A refused install must leave the existing program untouched.
        Assert.That(File.ReadAllText(Path.Combine(Home(home), "TIP.exe")), Is.EqualTo("other"));
        home = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        File.WriteAllText(Path.Combine(home, "Desktop/TIP — Скиллы.lnk"), "TargetPath=/elsewhere.exe");
        Assert.That(Programs.Run(Programs.Setup, "--install", home, out output), Is.EqualTo(1));
        Assert.That(output, Does.Contain("Ярлык TIP занят."));
    }

    static Dictionary<string, string> Served()
    {
        using (var web = new WebClient())
            return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(web.DownloadString(Updater.Site + "/download/update.json"));
    }

    [Test]
    public void Verify_accepts_the_signed_update_only()
    {
        var meta = Served();
        Assert.That(Updater.Verify(meta), Is.EqualTo(typeof(Setup).Assembly.GetName().Version));
        // A single altered entry, here the hash of one zero byte, must make Verify throw instead
        // of returning a version.
        meta["SkillClient.exe"] = Updater.Hash(new byte[1]);
        Assert.Throws<CryptographicException>(() => Updater.Verify(meta));
    }

    [Test]
    public void RefreshClient_keeps_the_served_client_and_refuses_a_changed_one()
    {
        string installed = Path.Combine(Programs.NewFolder(), "SkillClient.exe");
        byte[] served = File.ReadAllBytes(Programs.Client);
        File.WriteAllBytes(installed, served);
        // false means nothing was replaced: the file already matches the served hash.
        Assert.That(Updater.RefreshClient(installed, Updater.Hash(served)), Is.False);
        using (var file = File.AppendText(installed)) file.Write(' ');
        byte[] changed = File.ReadAllBytes(installed);
        // Once one space is appended, the served hash no longer matches. RefreshClient throws, and
        // the next assert checks that the file is left as changed.
        Assert.That(Assert.Throws<CryptographicException>(() => Updater.RefreshClient(installed, Updater.Hash(served))).Message, Does.Contain("изменён"));
        Assert.That(File.ReadAllBytes(installed), Is.EqualTo(changed));
        // Given the hash of the file as it now is, RefreshClient returns true and the file holds
        // the client's bytes again.
        Assert.That(Updater.RefreshClient(installed, Updater.Hash(changed)), Is.True);
        Assert.That(File.ReadAllBytes(installed), Is.EqualTo(served));
    }

    static T Field<T>(object form, string name)
    {
        // Finds a private field by name, instance or static, on Setup. For a static field the form
        // argument is ignored. A name that is not found gives null from GetField, and then a
        // NullReferenceException.
        return (T)typeof(Setup).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(form);
    }

    /// <summary>The window as the setup opens it; the test process stands in for its executable path.</summary>
    static Form Open()
    {
        // self is static, so the value stays set for later tests in this process.
        typeof(Setup).GetField("self", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Programs.Setup);
        // true allows Setup's parameterless constructor to be non-public.
        var form = (Form)Activator.CreateInstance(typeof(Setup), true);
        form.Show();
        // Pumps the messages queued by Show before the test touches the controls.
        Application.DoEvents();
        return form;
    }

    static void Wait(Form form, Func<bool> done)
    {
        // Pumps messages every 20 ms until done holds or 60 seconds pass. done is checked once
        // more afterwards, so a timeout fails with the message.
        for (var until = DateTime.Now.AddSeconds(60); !done() && DateTime.Now < until; System.Threading.Thread.Sleep(20))
            Application.DoEvents();
        Assert.That(done(), "the window did not finish");
    }

    static void Press(Form form, string button)
    {
        Field<Button>(form, button).PerformClick();
        Wait(form, () => !Field<bool>(form, "busy"));
    }

    [Test]
    public void Window_switches_theme_and_closes()
    {
        var form = Open();
        // The title font is found by the family name Manrope, as set on the window's title label.
        Assert.That(Field<Label>(form, "title").Font.FontFamily.Name, Is.EqualTo("Manrope"));
        var dark = form.BackColor;
        Field<Button>(form, "theme").PerformClick();
        Assert.That(form.BackColor, Is.Not.EqualTo(dark));
        Field<Button>(form, "theme").PerformClick();
        // Two presses of theme must bring back the starting colour.
        Assert.That(form.BackColor, Is.EqualTo(dark));
        Field<Button>(form, "close").PerformClick();
        Assert.That(form.IsDisposed || !form.Visible);
    }

    [Test]
    public void Window_installs_then_asks_for_a_code_and_shows_the_refusal()
    {
        var form = Open();
        var activation = Field<TextBox>(form, "activation");
        var detail = Field<Label>(form, "detail");
        Press(form, "next");
        Assert.That(Field<Label>(form, "title").Text, Is.EqualTo("Активация"), detail.Text);
        // The first next installs into Updater.Home and shows the activation box.
        Assert.That(File.Exists(Path.Combine(Updater.Home, "TIP.exe")) && activation.Visible);
        activation.Text = "12345";
        Press(form, "next");
        Assert.That(detail.Text, Does.StartWith("Нужен код из 24 символов"));
        // Six groups of four hex digits make 24 characters once the five dashes are left out. This
        // passes the length check that "12345" failed, so the server's refusal is what gets shown.
        activation.Text = "0123-4567-89AB-CDEF-0123-4567";
        Press(form, "next");
        Assert.That(Field<Label>(form, "title").Text, Is.EqualTo("Проверка не завершена"));
        Assert.That(detail.Text, Is.EqualTo("Код активации не принят."));
        form.Close();
    }

    [Test]
    public void Cards_show_each_skill_state_and_check_a_ready_one()
    {
        var form = Open();
        // Install is static and takes no arguments. It runs before the cards are drawn.
        typeof(Setup).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        var catalog = new JavaScriptSerializer().Deserialize<Catalog>("{\"skills\":[" +
            "{\"key\":\"vent\",\"id\":\"id-ventilation-project\",\"name\":\"Вентиляция\",\"allowed\":true,\"ready\":true}," +
            "{\"key\":\"heat\",\"id\":\"id-otoplenie\",\"allowed\":true,\"problem\":\"x\"}," +
            "{\"key\":\"cold\",\"id\":\"id-cholod\",\"state\":2},{\"key\":\"cold\",\"state\":3},{\"key\":\"cold\"}]}");
        typeof(Setup).GetField("catalog", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, catalog);
        typeof(Setup).GetMethod("RenderCards", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        var rows = Field<Panel>(form, "list").Controls;
        var states = new List<string>();
        // A ready row holds its check button in front of its four labels: name, state, command, date.
        foreach (Control row in rows) states.Add(row.Controls[row.Controls.Count - 3].Text);
        // A ready row has five controls, so Count - 3 = 2 is its state label. A row without a
        // button has four, so Count - 3 = 1.
        Assert.That(states, Is.EqualTo(new[] { "Подключён", "Ошибка установки", "На паузе", "Истёк", "Нет подписки" }));
        // In a ready row index 3 is the command label, "$" followed by the id.
        Assert.That(rows[0].Controls[3].Text, Is.EqualTo("$id-ventilation-project"));
        Assert.That(rows[1].Controls[2].Text, Is.Empty);
        // The row with a problem has no check button, only four labels, and its command label at
        // index 2 is empty.
        Assert.That(rows[1].Controls.Count, Is.EqualTo(4));
        ((Button)rows[0].Controls[0]).PerformClick();
        // The check runs in the background; the test waits for busy to clear before reading foot.
        Wait(form, () => !Field<bool>(form, "busy"));
        // The client ran and was answered; a PC that is not activated gets no quantity back.
        Assert.That(Field<Label>(form, "foot").Text, Does.Contain("'quantity'"));
        form.Close();
    }
}
