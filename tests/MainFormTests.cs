/*
 * Each test builds a fresh temporary folder with two subfolders, a nested file and two files, and
 * makes it the current directory so both panels of a newly shown MainForm open there. Listings
 * arrive later through the message loop, so Settle pumps events until a panel's info label no
 * longer reads "Reading...". Commands go through MainForm.RunKey or its internal methods, while
 * the list's own keys and column clicks are sent by reflection into protected handlers. Dispose
 * closes the form, leaves the folder and deletes it with all it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Xunit;

namespace WeldeZo.Tests;

/// <summary>The main window on a temporary folder, driven through its keys and commands.</summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// The GUID keeps each test's folder apart from any other.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "wz-" + Guid.NewGuid().ToString("N"));
    private readonly MainForm _form;
    private readonly FilePanel _left;
    private readonly FilePanel _right;

    public MainFormTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "b", "inner"));
        Directory.CreateDirectory(Path.Combine(_dir, "A"));
        File.WriteAllText(Path.Combine(_dir, "b", "inner", "deep.txt"), "deep");
        File.WriteAllText(Path.Combine(_dir, "z.txt"), "zz");
        // c.md is 27000 bytes, so with z.txt's 2 the total is 27002 bytes, which 27002 / 1024 ≈
        // 26.37 makes the 26.4 kB the tests expect.
        File.WriteAllText(Path.Combine(_dir, "c.md"), new string('c', 27000));
        // This must be set before the form is built, because OnLoad navigates both panels to the
        // current directory.
        Environment.CurrentDirectory = _dir;
        _form = new MainForm();
        _form.Show();
        // The table holds _left first, so a depth-first walk finds it first.
        var panels = All<FilePanel>(_form).ToList();
        (_left, _right) = (panels[0], panels[1]);
        Settle(_left);
        Settle(_right);
    }

    public void Dispose()
    {
        _form.Dispose();
        // The folder stops being the current directory before it is deleted.
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Start_lists_dotdot_then_folders_then_files_and_counts_them()
    {
        // ".." comes first, then the two folders, then the files; the info line counts neither
        // ".." nor hidden entries.
        Assert.Equal(new[] { "..", "A", "b", "c.md", "z.txt" }, Names(_left));
        Assert.Equal("2 files, 2 dirs - 26.4 kB", Info(_left));
        Assert.Equal(_dir, _right.CurrentPath);
        Assert.True(_left.Active);
        Assert.False(_right.Active);
    }

    [Fact]
    public void Tab_makes_the_other_panel_active()
    {
        _form.RunKey(Keys.Tab);
        Application.DoEvents();
        Assert.True(_right.Active);
        Assert.False(_left.Active);
    }

    [Fact]
    public void A_missing_folder_keeps_the_listing_and_reports_it()
    {
        // No Settle is needed: the missing folder fails at once, keeping the path, the five rows
        // and a status message.
        _left.Navigate(Path.Combine(_dir, "gone"));
        Assert.Equal(_dir, _left.CurrentPath);
        Assert.Equal(5, _left.List.Entries.Count);
        Assert.Equal("Directory not found: " + Path.Combine(_dir, "gone"), Status());
    }

    [Fact]
    public void Space_Insert_and_numpad_star_mark_and_skip_dotdot()
    {
        var list = _left.List;
        // The cursor starts on "..", which Space must not mark.
        Press(list, Keys.Space);
        Assert.DoesNotContain(list.Entries, e => e.Marked);
        list.Items[1].Selected = true;
        Press(list, Keys.Space);
        Assert.Equal(new[] { "A" }, Marked(_left));
        // Insert unmarks A, the cursor row, and moves the cursor down to b.
        Press(list, Keys.Insert);
        Assert.Empty(Marked(_left));
        Assert.Equal("b", list.Current!.DisplayName);
        Press(list, Keys.Space);
        // Space marks b, then numpad * flips every row except "..", leaving A, c.md and z.txt
        // marked and b unmarked.
        Press(list, Keys.Multiply);
        Assert.Equal(new[] { "A", "c.md", "z.txt" }, Marked(_left));
        // The count leaves out "..", and the two marked files together make the whole 26.4 kB.
        Assert.Equal("3 of 4 selected, 26.4 kB of 26.4 kB", Info(_left));
    }

    [Fact]
    public void A_column_click_sorts_by_it_and_a_second_click_reverses()
    {
        // Column 2 is Size. The first click puts z.txt (2 bytes) before c.md (27000 bytes); the
        // second reverses the folders and the files, while ".." stays first.
        Invoke(_left.List, "OnColumnClick", new ColumnClickEventArgs(2));
        Settle(_left);
        Assert.Equal(new[] { "..", "A", "b", "z.txt", "c.md" }, Names(_left));
        Invoke(_left.List, "OnColumnClick", new ColumnClickEventArgs(2));
        Settle(_left);
        Assert.Equal(new[] { "..", "b", "A", "c.md", "z.txt" }, Names(_left));
    }

    [Fact]
    public void Enter_opens_a_folder_and_on_dotdot_comes_back_to_it()
    {
        // Row 2 is b; the second Enter, on the new list's "..", goes back with the cursor on b.
        _left.List.Items[2].Selected = true;
        Press(_left.List, Keys.Enter);
        Settle(_left);
        Assert.Equal(Path.Combine(_dir, "b"), _left.CurrentPath);
        Assert.Equal(new[] { "..", "inner" }, Names(_left));
        Press(_left.List, Keys.Enter);
        Settle(_left);
        Assert.Equal(_dir, _left.CurrentPath);
        Assert.Equal("b", _left.List.Current!.DisplayName);
    }

    [Fact]
    public void Backspace_CtrlLeft_CtrlU_and_CtrlBackslash_change_the_folders()
    {
        _left.Navigate(Path.Combine(_dir, "b", "inner"));
        Settle(_left);
        // Backspace goes up one level and puts the cursor on the folder it left.
        _form.RunKey(Keys.Back);
        Settle(_left);
        Assert.Equal(Path.Combine(_dir, "b"), _left.CurrentPath);
        Assert.Equal("inner", _left.List.Current!.DisplayName);

        _form.RunKey(Keys.Control | Keys.Left);
        Settle(_right);
        Assert.Equal(Path.Combine(_dir, "b"), _right.CurrentPath);

        // The right panel goes back to _dir so that Ctrl+U swaps two different folders; the paths
        // are checked without Settle because CurrentPath changes at once.
        _right.Navigate(_dir);
        _form.RunKey(Keys.Control | Keys.U);
        Assert.Equal(_dir, _left.CurrentPath);
        Assert.Equal(Path.Combine(_dir, "b"), _right.CurrentPath);

        // The left panel goes to the root of the temp folder's drive, and Settle then waits for
        // that listing.
        _form.RunKey(Keys.Control | Keys.OemPipe);
        Assert.Equal(Path.GetPathRoot(_dir), _left.CurrentPath);
        Settle(_left);
    }

    [Fact]
    public void CtrlH_shows_and_hides_hidden_entries()
    {
        File.WriteAllText(Path.Combine(_dir, ".hidden"), "");
        File.SetAttributes(Path.Combine(_dir, ".hidden"), FileAttributes.Hidden);
        // Ctrl+H is global, so both panels must show the file; the second press also resets the
        // static option, which would otherwise carry into later tests.
        _form.RunKey(Keys.Control | Keys.H);
        Settle(_left);
        Settle(_right);
        Assert.Contains(".hidden", Names(_left));
        Assert.Contains(".hidden", Names(_right));
        _form.RunKey(Keys.Control | Keys.H);
        Settle(_left);
        Assert.DoesNotContain(".hidden", Names(_left));
    }

    [Fact]
    public void A_reread_keeps_the_cursor_and_shows_a_new_file()
    {
        // Row 3 is c.md; a.txt joins the files before it, so the cursor must follow the name, not
        // the row number.
        _left.List.Items[3].Selected = true;
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "");
        _form.RunKey(Keys.F2);
        Settle(_left);
        Assert.Contains("a.txt", Names(_left));
        Assert.Equal("c.md", _left.List.Current!.DisplayName);
    }

    [Fact]
    public void Copy_brings_a_file_and_a_folder_and_keeps_the_sources()
    {
        // The target lies inside A, so b arrives as A/to/b with its nested file.
        string target = Directory.CreateDirectory(Path.Combine(_dir, "A", "to")).FullName;
        _form.Transfer(Entries(_left, "b", "z.txt"), target, move: false);
        Assert.Equal("deep", File.ReadAllText(Path.Combine(target, "b", "inner", "deep.txt")));
        Assert.True(File.Exists(Path.Combine(target, "z.txt")));
        Assert.True(File.Exists(Path.Combine(_dir, "b", "inner", "deep.txt")));
        Assert.True(File.Exists(Path.Combine(_dir, "z.txt")));
    }

    [Fact]
    public void Move_brings_a_file_and_a_folder_and_removes_the_sources()
    {
        string target = Path.Combine(_dir, "A");
        _form.Transfer(Entries(_left, "b", "z.txt"), target, move: true);
        Assert.Equal("deep", File.ReadAllText(Path.Combine(target, "b", "inner", "deep.txt")));
        Assert.True(File.Exists(Path.Combine(target, "z.txt")));
        Assert.False(Directory.Exists(Path.Combine(_dir, "b")));
        Assert.False(File.Exists(Path.Combine(_dir, "z.txt")));
    }

    [Fact]
    public void A_new_folder_is_made_and_gets_the_cursor()
    {
        _form.NewFolder("made");
        Settle(_left);
        Assert.True(Directory.Exists(Path.Combine(_dir, "made")));
        Assert.Equal("made", _left.List.Current!.DisplayName);
    }

    [Fact]
    public void Delete_removes_a_file_and_a_folder()
    {
        // DeletePermanently keeps the test away from the recycle bin.
        _form.Delete(Entries(_left, "b", "z.txt"), RecycleOption.DeletePermanently);
        Settle(_left);
        Assert.Equal(new[] { "..", "A", "c.md" }, Names(_left));
    }

    [Fact]
    public void Copying_onto_itself_fails_in_the_status_line_and_keeps_the_file()
    {
        // The right panel shows _dir, where z.txt already is, so the target equals the source and
        // Transfer throws before FileSystem touches the file.
        _form.Transfer(Entries(_left, "z.txt"), _right.CurrentPath, move: false);
        Assert.Contains("same file", Status());
        Assert.Equal("zz", File.ReadAllText(Path.Combine(_dir, "z.txt")));
    }

    [Fact]
    public void F3_shows_the_file_in_a_viewer()
    {
        // Row 4 is z.txt; the viewer is modeless, so it is found among the open forms and disposed
        // by the using.
        _left.List.Items[4].Selected = true;
        _form.RunKey(Keys.F3);
        using var viewer = Application.OpenForms.OfType<ViewerForm>().Single();
        Assert.Equal("z.txt", viewer.Text);
        Assert.Equal("zz", All<TextBox>(viewer).Single().Text);
    }

    [Fact]
    public void F4_starts_notepad_on_a_file_and_not_on_a_folder()
    {
        string bin = Path.Combine(_dir, "A");
        string log = Path.Combine(_dir, "notepad.log");
        // A shell script named notepad.exe in A, put first on PATH, appends its arguments to
        // notepad.log.
        File.WriteAllText(Path.Combine(bin, "notepad.exe"), "#!/bin/sh\necho \"$@\" >> " + log + "\n");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "notepad.exe")).WaitForExit();
        // Row 1 is folder A, which Edit skips, and row 4 is z.txt, so the log must hold that one
        // path only, unquoted once split into arguments.
        _left.List.Items[1].Selected = true;
        _form.RunKey(Keys.F4);
        _left.List.Items[4].Selected = true;
        _form.RunKey(Keys.F4);
        // The script runs in its own process, so Pump waits until the log has content.
        Pump(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
        Assert.Equal(Path.Combine(_dir, "z.txt") + "\n", File.ReadAllText(log));
    }

    /// <summary>
    /// The form's only direct Label is the status line; the panels' labels sit deeper in the tree.
    /// </summary>
    private string Status() => _form.Controls.OfType<Label>().Single().Text;

    /// <summary>
    /// The panel's last label in tree order is read as its info line.
    /// </summary>
    private static string Info(FilePanel panel) => All<Label>(panel).Last().Text;

    private static string[] Names(FilePanel panel) => panel.List.Entries.Select(e => e.DisplayName).ToArray();

    private static string[] Marked(FilePanel panel) => panel.List.Entries.Where(e => e.Marked).Select(e => e.DisplayName).ToArray();

    private static List<FsEntry> Entries(FilePanel panel, params string[] names) =>
        panel.List.Entries.Where(e => names.Contains(e.DisplayName)).ToList();

    private static void Press(Control control, Keys key) => Invoke(control, "OnKeyDown", new KeyEventArgs(key));

    /// <summary>
    /// Reflection calls a protected handler directly, without a window message.
    /// </summary>
    private static void Invoke(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new object[] { e });

    /// <summary>Waits for the panel's listing, which lands through BeginInvoke.</summary>
    private static void Settle(FilePanel panel) => Pump(() => Info(panel) != "Reading...");

    private static void Pump(Func<bool> done)
    {
        // The loop pumps events in 10 ms steps for at most ten seconds, and the closing Assert
        // fails the test if the condition never held.
        var until = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    private static IEnumerable<T> All<T>(Control root) where T : Control
    {
        // Depth first: each control comes before its children, in Controls order.
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }
}
