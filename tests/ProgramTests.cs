/*
 * Tests drive the backup program in two ways. Most tests call its private static Main in-process
 * through reflection, with console input and output redirected and an Application.Idle handler
 * that answers each folder dialog. The date-dependent and periodic tests instead start the built
 * executable under mono, optionally wrapped in faketime. Each test writes config.xml beside the
 * program, makes fresh source and destination folders under a temp root, and then checks the
 * console text, the saved settings and the copied files. Tests share both the config file and
 * Program's static fields, which is why they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using backup_server;
using Xunit;

// Program keeps its settings in static fields and in one config.xml beside the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Tests overwrite this file in place and never restore it, so each test writes the config it
    /// needs before running.
    /// </summary>
    static readonly string ConfigPath = Path.Combine(BaseDir, "config.xml");
    static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "backup_server_tests");

    // Only the folders of the last run are kept.
    static ProgramTests()
    {
        if (Directory.Exists(TempRoot)) Directory.Delete(TempRoot, true);
    }

    static string NewDir(params string[] files)
    {
        // The Guid in "N" format gives each call its own folder, so no two tests share source or
        // destination contents.
        string dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string file in files)
        {
            // Creates the intermediate folders for nested names such as "sub/deep/b.txt". Each
            // file's text is its own relative path, which AssertCopied later compares.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
            File.WriteAllText(Path.Combine(dir, file), file);
        }
        return dir;
    }

    static void WriteConfig(string jatorri, string helburu, string periodo)
    {
        var config = new XElement("Config");
        // A null argument leaves that element out, which is how tests model an unset setting;
        // WriteConfig(null, null, null) saves a bare Config element.
        if (jatorri != null) config.Add(new XElement("Jatorri", jatorri));
        if (helburu != null) config.Add(new XElement("Helburu", helburu));
        if (periodo != null) config.Add(new XElement("Periodo", periodo));
        config.Save(ConfigPath);
    }

    static string Setting(string name)
    {
        // All elements with this name are joined with "|". A duplicate entry therefore reads as
        // "a|b" and fails equality, and a missing one reads as an empty string.
        return string.Join("|", XElement.Load(ConfigPath).Elements(name).Select(e => e.Value));
    }

    // Runs Main with the typed lines; each folder dialog is answered in turn with a folder, or null for Cancel.
    static string Run(string input, params string[] folders)
    {
        var answers = new Queue<string>(folders);
        // Records the forms already handled, so a dialog still open on later idle events is not
        // answered twice.
        var answered = new HashSet<Form>();
        EventHandler idle = (sender, e) =>
        {
            // Idle events with no unhandled form do nothing. That lets the handler wait until Main
            // actually shows a dialog.
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !answered.Contains(f));
            if (form == null) return;
            answered.Add(form);
            // Dequeue throws when more dialogs appear than answers were given.
            string folder = answers.Dequeue();
            if (folder != null)
            {
                // Walks from the first root node to its "My Computer" child, then tries each drive
                // node in turn. For example, "/tmp/x" is trimmed and split into ["tmp", "x"]; if
                // no drive contains the path, nothing is selected.
                TreeView tree = form.Controls.OfType<TreeView>().Single();
                TreeNode computer = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "My Computer");
                computer.Expand();
                tree.SelectedNode = computer.Nodes.Cast<TreeNode>()
                    .Select(root => FindNode(root, folder.Trim('/').Split('/'))).FirstOrDefault(n => n != null);
            }
            // A null answer clicks Cancel, and any folder clicks OK.
            form.Controls.OfType<Button>().Single(b => b.Text == (folder != null ? "OK" : "Cancel")).PerformClick();
        };
        TextReader oldIn = Console.In;
        TextWriter oldOut = Console.Out;
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        // The handler is attached before Main runs, so it fires while the dialogs Main opens are
        // pumping messages.
        Application.Idle += idle;
        try
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }
        finally
        {
            // Restored in finally, so a throwing Main cannot leave later tests reading the test
            // input or writing into a dead StringWriter.
            Application.Idle -= idle;
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
        // Fails when fewer dialogs appeared than answers were queued.
        Assert.Empty(answers);
        return output.ToString();
    }

    static TreeNode FindNode(TreeNode node, string[] names)
    {
        foreach (string name in names)
        {
            node.Expand();
            // Returns null at the first missing path segment instead of continuing from a wrong
            // node.
            node = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == name);
            if (node == null) return null;
        }
        return node;
    }

    // Starts the program itself as a child process, at a faked date when one is given.
    static Process Start(string input, DateTime? date = null)
    {
        string exe = "\"" + Path.Combine(BaseDir, "backup_server.exe") + "\"";
        var info = date == null ? new ProcessStartInfo("mono", exe)
            : new ProcessStartInfo("faketime", "\"" + date.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\" mono " + exe);
        info.UseShellExecute = false;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.EnvironmentVariables["NO_FAKE_STAT"] = "1";
        Process program = Process.Start(info);
        program.StandardInput.Write(input);
        // Closing stdin after writing everything means the program reads end-of-input once the
        // scripted lines run out.
        program.StandardInput.Close();
        return program;
    }

    static void WaitFor(Func<bool> condition)
    {
        // Polls at most 300 times, 100 ms apart, for about 30 seconds. The final assert turns a
        // timeout into a test failure.
        for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    static int Ordutan()
    {
        // Reads Program's private static int gOrdutan so tests can check the value it holds after
        // settings are saved.
        return (int)typeof(Program).GetField("gOrdutan", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    static string DatedFolder(string helburu)
    {
        // Matches the destination folder whose name starts with today's day number and an
        // underscore, such as "7_" on the 7th. Single fails when there are none or several.
        return Directory.GetDirectories(helburu).Single(d => Path.GetFileName(d).StartsWith(DateTime.Now.Day + "_"));
    }

    static void AssertCopied(string dated)
    {
        // Subfolders are copied with their nested files, but the top-level file top.txt is not.
        Assert.Equal("sub/a.txt", File.ReadAllText(Path.Combine(dated, "sub", "a.txt")));
        Assert.Equal("sub/deep/b.txt", File.ReadAllText(Path.Combine(dated, "sub", "deep", "b.txt")));
        Assert.False(File.Exists(Path.Combine(dated, "top.txt")));
    }

    [Fact]
    public void StartLoadsConfigShowsMenuAfterEachChoiceAndReplacesBadConfig()
    {
        WriteConfig("/jatorri", "/helburu", "3");
        string output = Run("5\n6\n7\n9\n0\n");
        Assert.StartsWith("Programa hasiko da", output);
        Assert.Contains("helburuTemp: /helburu", output);
        Assert.Contains("jatorriTemp: /jatorri", output);
        Assert.Contains("periodoTemp: 3", output);
        // Five menu headings for the five lines read show that the menu is printed again before
        // every choice, including after the unrecognised numbers.
        Assert.Equal(5, output.Split(new[] { "Custom Server Backup Script" }, StringSplitOptions.None).Length - 1);
        Assert.Equal("/jatorri", Setting("Jatorri"));

        File.Delete(ConfigPath);
        Run("0\n");
        // A missing config leads the program to write a Config element with no children.
        Assert.False(XElement.Load(ConfigPath).HasElements);

        // A truncated, unparsable file is also replaced by an empty Config element.
        File.WriteAllText(ConfigPath, "<Config><Jatorri>");
        Run("0\n");
        Assert.Equal("Config", XElement.Load(ConfigPath).Name);
        Assert.False(XElement.Load(ConfigPath).HasElements);
    }

    [Fact]
    public void BackupNowCopiesSubfoldersIntoDatedFolder()
    {
        string jatorri = NewDir("sub/a.txt", "sub/deep/b.txt", "top.txt");
        string helburu = NewDir();
        WriteConfig(jatorri, helburu, "1");
        string output = Run("4\n0\n");
        AssertCopied(DatedFolder(helburu));
        Assert.Contains("Bukatu da, sakatu edozein tekla...", output);
    }

    [Fact]
    public void GeneralSettingsSaveEachChoiceInPlaceOfTheOldAndCancelKeepsIt()
    {
        string jatorri = NewDir();
        string helburu = NewDir();
        WriteConfig("/old/jatorri", "/old/helburu", "9");
        // Both dialogs are answered, then "b" is typed before "5", and only the 5 ends up saved as
        // Periodo.
        string output = Run("2\nb\n5\n0\n", jatorri, helburu);
        Assert.Contains("Konfigurazio orokorra", output);
        Assert.Equal(jatorri, Setting("Jatorri"));
        Assert.Equal(helburu, Setting("Helburu"));
        Assert.Equal("5", Setting("Periodo"));
        Assert.Equal(60, Ordutan());

        // Cancelling both dialogs keeps the folders saved by the previous run, while the new
        // period replaces the old one.
        Run("2\nx\n7\n0\n", null, null);
        Assert.Equal(jatorri, Setting("Jatorri"));
        Assert.Equal(helburu, Setting("Helburu"));
        Assert.Equal("7", Setting("Periodo"));
        Assert.Equal(60, Ordutan());
    }

    [Fact]
    public void AdvancedSettingsSetOneAtATimeAndOtherNumbersGoBack()
    {
        string jatorri = NewDir();
        string helburu = NewDir();
        WriteConfig(null, null, null);
        Run("3\n1\n0\n", jatorri);
        Assert.Equal(jatorri, Setting("Jatorri"));
        // Setting only the source folder leaves the other two entries absent.
        Assert.Equal("", Setting("Helburu") + Setting("Periodo"));

        // Across this input only 4 is saved as Periodo, after the non-number "e" was typed, and
        // the source folder from the first run stays.
        Run("3\n2\n3\n3\ne\n4\n3\n0\n3\n9\n0\n", helburu);
        Assert.Equal(jatorri, Setting("Jatorri"));
        Assert.Equal(helburu, Setting("Helburu"));
        Assert.Equal("4", Setting("Periodo"));
        Assert.Equal(1, Ordutan());
    }

    [Fact]
    public void BackupAsksFirstForFoldersNotSetOrGoneAndForThePeriod()
    {
        foreach (bool gone in new[] { false, true })
        {
            string jatorri = NewDir("sub/a.txt", "sub/deep/b.txt", "top.txt");
            string helburu = NewDir();
            // The "_gone" suffix points at folders that do not exist, to compare stale settings
            // with unset ones.
            WriteConfig(gone ? jatorri + "_gone" : null, gone ? helburu + "_gone" : null, null);
            string output = Run("4\ne\n1\n0\n", jatorri, helburu);
            // The source and destination errors appear only for the stale paths. In both cases the
            // dialogs are still answered, which Run's queue check confirms.
            Assert.Equal(gone, output.Contains("Errorea: mesedez konfiguratu jatorri direktorioa."));
            Assert.Equal(gone, output.Contains("Errorea: mesedez konfiguratu helburu direktorioa."));
            Assert.Contains("Errorea: mesedez konfiguratu periodoa.", output);
            AssertCopied(DatedFolder(helburu));
            Assert.Equal(jatorri, Setting("Jatorri"));
            Assert.Equal(helburu, Setting("Helburu"));
            Assert.Equal("1", Setting("Periodo"));
        }
    }

    [Fact]
    public void BackupDeletesTheFolderNamedTodayOnlyWhenMadeInAnotherMonth()
    {
        // The 15th at 10:00 of the current month; the first pass fakes a date two months later.
        DateTime thisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 15, 10, 0, 0);
        foreach (DateTime today in new[] { thisMonth.AddMonths(2), thisMonth })
        {
            bool otherMonth = today != thisMonth;
            string jatorri = NewDir("sub/a.txt", "sub/deep/b.txt", "top.txt");
            // A folder named "15" already exists in the destination, standing in for an earlier
            // backup from the same day number.
            string helburu = NewDir("15/old.txt");
            WriteConfig(jatorri, helburu, "1");
            string output;
            using (Process program = Start("4\n0\n", today))
            {
                output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(30000));
            }
            // Only when the faked date falls in another month is "Zaharra topatu da" printed once
            // and folder "15" removed. In both passes a new "15_*" folder receives the copy.
            Assert.Equal(otherMonth ? 1 : 0, output.Split(new[] { "Zaharra topatu da" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(otherMonth, !Directory.Exists(Path.Combine(helburu, "15")));
            AssertCopied(Directory.GetDirectories(helburu, "15_*").Single());
        }
    }

    [Fact]
    public void PeriodicBackupAddsNewSubfoldersIntoTheSameDatedFolder()
    {
        string jatorri = NewDir("sub/a.txt", "sub/deep/b.txt", "top.txt");
        string helburu = NewDir();
        string later = NewDir("new/c.txt");
        // A period of "0" lets the repeated backup run again without a long wait.
        WriteConfig(jatorri, helburu, "0");
        using (Process program = Start("1\n"))
        {
            try
            {
                WaitFor(() => Directory.GetDirectories(helburu).Any(d => File.Exists(Path.Combine(d, "sub", "deep", "b.txt"))));
                // A new subfolder is moved into the source only after the first copy has finished,
                // so its appearance proves a later pass picked it up.
                Directory.Move(Path.Combine(later, "new"), Path.Combine(jatorri, "new"));
                WaitFor(() => Directory.GetDirectories(helburu).Any(d => File.Exists(Path.Combine(d, "new", "c.txt"))));
            }
            finally
            {
                // Killed in every case, so the child cannot outlive the test.
                program.Kill();
            }
        }
        AssertCopied(DatedFolder(helburu));
        // The new subfolder lands in the same single dated folder as the first copy.
        Assert.Equal("new/c.txt", File.ReadAllText(Path.Combine(DatedFolder(helburu), "new", "c.txt")));
    }
}
