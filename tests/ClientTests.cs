/*
 * Checks the client program in two ways. It runs the built executable under Mono with a home
 * folder of its own and asserts the exit code and the single JSON object the run prints. It also
 * calls Synchronizer.Apply directly, with catalogs built from JSON, and inspects the folders that
 * call writes. The home folder is made when the fixture object is built, so tests that NUnit runs
 * on the same object share it and anything a run leaves there.
 */
extern alias client;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NUnit.Framework;
using Synchronizer = client::Synchronizer;
using Catalog = client::Catalog;

public class ClientTests
{
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly string home = Programs.NewFolder();

    /// <summary>
    /// The exit code is asserted first, with the whole output as the failure message. Standard
    /// output and standard error are then parsed together as one JSON object, so a command must
    /// print nothing else on either stream.
    /// </summary>
    Dictionary<string, object> Reply(string arguments, int exit, string input = null)
    {
        string output;
        Assert.That(Programs.Run(Programs.Client, arguments, home, out output, input), Is.EqualTo(exit), output);
        return json.Deserialize<Dictionary<string, object>>(output);
    }

    [Test]
    public void Status_and_catalog_are_answered_for_the_same_device()
    {
        var first = Reply("status", 0);
        Assert.That(first["activation"], Is.Not.Null);
        // Two separate processes must report the same device when they share this home, so
        // whatever the device is built from has to persist in the home folder between runs.
        Assert.That(Reply("status", 0)["device"], Is.EqualTo(first["device"]));
        Assert.That(Reply("catalog", 0)["device"], Is.EqualTo(first["device"]));
    }

    [Test]
    public void Activate_is_refused()
    {
        // The code reaches the client on standard input as one line, not as an argument. Exit code
        // 1 separates this refusal from the exit code 2 given for malformed input.
        Assert.That(Reply("activate", 1, "0123456789ABCDEF01234567"), Contains.Key("error"));
    }

    [Test]
    public void Calculations_are_signed_and_accepted()
    {
        // A comma as the decimal mark ("1,5") and a negative value ("-2") must be accepted like
        // the other commands.
        foreach (var command in new[] { "area 500 300 10", "vent rect 500 300 10", "heat pipe 400 300 235 230", "cold pipe 1,5 -2" })
            Assert.That(Reply(command, 0), Contains.Key("device"), command);
    }

    [Test]
    public void Sync_asks_for_activation_and_installs_nothing()
    {
        Assert.That(Reply("sync", 0), Contains.Key("activation"));
        // Without activation, sync exits 0 but writes no .agents folder under the home.
        Assert.That(Directory.Exists(Path.Combine(home, ".agents")), Is.False);
    }

    [Test]
    public void Wrong_input_gets_an_error_and_exit_2()
    {
        // "vent rect" followed by 97 copies of " 1" is 99 arguments in all once Mono splits the
        // command line.
        var tooMany = "vent rect" + string.Concat(Enumerable.Repeat(" 1", 97));
        // The cases cover an empty command, an unknown word, a surplus argument, a wrong shape,
        // exponent notation, an oversized value, a missing argument, zero, a negative number and a
        // value one above 1000000. Each must give exit 2 and an error.
        foreach (var command in new[] { "", "frobnicate", "status now", "heat rect 1", "vent rect 1e3", "vent rect 99999999",
            "area 500 300", "area 0 300 10", "area -5 300 10", "area 500 300 1000001", tooMany })
            Assert.That(Reply(command, 2)["error"], Is.Not.Null, command);
    }

    static Catalog Served(string skills)
    {
        // Each skill fragment is wrapped in a catalog whose device is "D". JavaScriptSerializer
        // fills the client's Catalog by member name.
        return json.Deserialize<Catalog>("{\"device\":\"D\",\"skills\":[" + skills + "]}");
    }

    [Test]
    public void Sync_installs_allowed_skills_with_their_record()
    {
        string profile = Programs.NewFolder(), records = Programs.NewFolder();
        var catalog = Served("{\"key\":\"vent\",\"id\":\"id-ventilation-project\",\"allowed\":true}," +
            "{\"key\":\"cold\",\"id\":\"id-cholod\",\"allowed\":false,\"state\":3}," +
            "{\"key\":\"heat\",\"id\":\"id-cholod\",\"allowed\":true}");
        // heat is allowed but reuses the id of cold. The asserts below expect it to be neither
        // installed nor ready, and to carry a problem.
        Synchronizer.Apply(catalog, profile, records);
        string folder = Path.Combine(profile, ".agents/skills/id-ventilation-project");
        Assert.That(catalog.skills[0].ready && catalog.skills[0].problem == null);
        Assert.That(File.ReadAllText(Path.Combine(folder, "SKILL.md")), Does.Contain("name: id-ventilation-project"));
        // The installed client must be a byte-for-byte copy of the client assembly that the tests
        // load.
        Assert.That(File.ReadAllBytes(Path.Combine(folder, "SkillClient.exe")), Is.EqualTo(File.ReadAllBytes(typeof(Catalog).Assembly.Location)));
        // The record for vent is named after its key, not its id, and must hold exactly two lines.
        Assert.That(File.ReadAllLines(Path.Combine(records, "managed-vent.txt")), Has.Length.EqualTo(2));
        Assert.That(catalog.skills[1].ready || catalog.skills[2].ready, Is.False);
        Assert.That(Directory.Exists(Path.Combine(profile, ".agents/skills/id-cholod")), Is.False);
        Assert.That(catalog.skills[2].problem, Is.Not.Null);
    }

    [Test]
    public void Sync_keeps_foreign_files_and_accepts_its_own()
    {
        string profile = Programs.NewFolder(), records = Programs.NewFolder();
        string foreign = Path.Combine(profile, ".agents/skills/id-otoplenie/SKILL.md");
        Directory.CreateDirectory(Path.GetDirectoryName(foreign));
        File.WriteAllText(foreign, "mine");
        const string skills = "{\"key\":\"vent\",\"id\":\"id-ventilation-project\",\"allowed\":true}," +
            "{\"key\":\"heat\",\"id\":\"id-otoplenie\",\"allowed\":true}";
        Synchronizer.Apply(Served(skills), profile, records);
        string own = Path.Combine(profile, ".agents/skills/id-ventilation-project/SKILL.md");
        // The installer's own SKILL.md gets CRLF line endings before the second sync. vent must
        // still come out ready with no problem, so a change in line endings alone does not make
        // the file count as foreign.
        File.WriteAllText(own, File.ReadAllText(own).Replace("\n", "\r\n"));
        var again = Served(skills);
        Synchronizer.Apply(again, profile, records);
        Assert.That(again.skills[0].ready && again.skills[0].problem == null);
        Assert.That(again.skills[1].ready, Is.False);
        // The folder id-otoplenie already held a file this program did not write. heat is refused,
        // with a problem that names the folder, and the file keeps its text.
        Assert.That(again.skills[1].problem, Does.Contain("id-otoplenie"));
        Assert.That(File.ReadAllText(foreign), Is.EqualTo("mine"));
        Assert.That(File.Exists(Path.Combine(profile, ".agents/skills/id-otoplenie/SkillClient.exe")), Is.False);
    }
}
