/*
 * Builds the main window from two FilePanel instances in a two-column table, with a status label
 * docked below, and routes each panel's GotActive, Status and FileActivated events to handlers
 * here. Keys reach RunKey through ProcessCmdKey before the focused control handles them. RunKey
 * picks the active and the other panel from the Active flags, which OnGotActive keeps exclusive.
 * File commands run through Act, which sends the first exception to the status line and rereads
 * both panels whether or not the command failed. Modal dialogs go through Dialog so that the keys
 * return to the active list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace WeldeZo;

/// <summary>The main window: the left and the right panel side by side, the status line under
/// them, and the keys of the help table.</summary>
internal sealed class MainForm : Form
{
    private readonly FilePanel _left = new();
    private readonly FilePanel _right = new();
    private readonly Label _status = new();

    public MainForm()
    {
        Text = "WeldeZo";
        Size = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Plane;
        Font = Theme.UiFont;

        // Two 50% columns keep the panels the same width as the window resizes; the panels are
        // added in order, so _left takes the first column.
        var panels = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        panels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panels.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (var panel in new[] { _left, _right })
        {
            panel.Dock = DockStyle.Fill;
            panel.GotActive += OnGotActive;
            panel.Status += ShowStatus;
            panel.FileActivated += RunFile;
            panels.Controls.Add(panel);
        }

        _status.Dock = DockStyle.Bottom;
        _status.Height = 24;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.Padding = new Padding(8, 0, 8, 0);
        _status.Font = Theme.SmallFont;
        _status.ForeColor = Theme.Muted;
        // Docking lays out the last-added control first, so with the table added before the label,
        // the label takes its bottom strip and the table fills what remains.
        Controls.Add(panels);
        Controls.Add(_status);
    }

    /// <summary>
    /// Only _right.Active decides both properties: when neither flag is set, as before OnLoad, the
    /// left panel counts as active and the right as the other.
    /// </summary>
    private FilePanel ActivePanel => _right.Active ? _right : _left;
    private FilePanel OtherPanel => _right.Active ? _left : _right;

    // The panels read their folders once their handles exist: a listing that lands on a panel
    // without one is dropped.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        foreach (var panel in new[] { _left, _right })
        {
            panel.ApplyMetrics();
            panel.ApplyTheme();
            // Both panels start in the process's current directory.
            panel.Navigate(Environment.CurrentDirectory);
        }
        _left.Active = true;
        ActiveControl = _left.List;
    }

    private void OnGotActive(FilePanel panel)
    {
        // Both flags come from the one sender, so exactly one of the two panels is active after
        // the call.
        _left.Active = panel == _left;
        _right.Active = panel == _right;
    }

    private void ShowStatus(string message, bool isError)
    {
        _status.Text = message;
        // The colour is set on every message, so a plain message after an error does not stay red.
        _status.ForeColor = isError ? Theme.Error : Theme.Muted;
    }

    private void RunFile(FsEntry entry)
    {
        try
        {
            // UseShellExecute lets the system open the path with whatever handles it, a document
            // as well as a program, in the file's own folder; any failure goes to the status line
            // under the entry's name.
            Process.Start(new ProcessStartInfo(entry.FullPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(entry.FullPath),
            });
        }
        catch (Exception ex)
        {
            ShowStatus(entry.DisplayName + ": " + ex.Message, true);
        }
    }

    /// <summary>
    /// RunKey goes first; only keys it does not list fall through, so Tab, Delete and Backspace
    /// never reach the focused list, while Space, Enter and Insert do.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        RunKey(keyData) || base.ProcessCmdKey(ref msg, keyData);

    /// <summary>Does what the help table lists for the key; false for a key it does not list.</summary>
    internal bool RunKey(Keys keyData)
    {
        var active = ActivePanel;
        var other = OtherPanel;
        switch (keyData)
        {
            // Tab only moves focus; the Active flags follow through the panel's GotActive event,
            // not here.
            case Keys.Tab: other.FocusList(); break;
            case Keys.F1:
                // The help form is disposed once ShowDialog returns, and Dialog then hands the
                // keys back.
                using (var help = new HelpForm()) Dialog(() => help.ShowDialog(this));
                break;
            case Keys.F10: Close(); break;
            case Keys.Back: active.GoUp(); break;
            // OemPipe is the backslash key, so this is Ctrl+\, which sends the active panel to its
            // root.
            case Keys.Control | Keys.OemPipe: active.GoRoot(); break;
            // Alt+F1 and Alt+F2 always act on the left and the right panel, whichever is active.
            case Keys.Alt | Keys.F1: _left.ShowDrives(); break;
            case Keys.Alt | Keys.F2: _right.ShowDrives(); break;
            case Keys.Control | Keys.Left: other.Navigate(active.CurrentPath); break;
            case Keys.F2:
            case Keys.F9:
            case Keys.Control | Keys.R:
                active.Reload();
                break;
            case Keys.Control | Keys.U:
                // The left path is saved first because the first Navigate replaces
                // _left.CurrentPath at once.
                string left = _left.CurrentPath;
                _left.Navigate(_right.CurrentPath);
                _right.Navigate(left);
                break;
            case Keys.Control | Keys.H:
                // The option is static and shared, so both panels reread, not only the active one.
                AppOptions.ShowHidden = !AppOptions.ShowHidden;
                _left.Reload();
                _right.Reload();
                break;
            case Keys.F3: View(active.List.Current); break;
            case Keys.F4: Edit(active.List.Current); break;
            case Keys.F5:
            case Keys.F6:
                // F5 copies and F6 moves; both ask first and do nothing when Targets is empty, as
                // on the ".." row with nothing marked.
                bool move = keyData == Keys.F6;
                var items = Targets(active);
                if (items.Count > 0 && Ask($"{(move ? "Move" : "Copy")} {items.Count} item(s) to {other.CurrentPath}?"))
                    Transfer(items, other.CurrentPath, move);
                break;
            case Keys.F7:
                // InputBox returns an empty string on Cancel as well as on an empty answer, so
                // both skip the folder.
                string name = Dialog(() => Microsoft.VisualBasic.Interaction.InputBox("Name of the new folder:", "New folder"));
                if (name.Length > 0) NewFolder(name);
                break;
            case Keys.F8:
            case Keys.Delete:
            case Keys.Shift | Keys.F8:
            case Keys.Shift | Keys.Delete:
                // Shift alone picks the mode: F8 or Delete sends to the recycle bin, Shift with
                // either deletes for good.
                bool forGood = (keyData & Keys.Shift) != 0;
                var doomed = Targets(active);
                if (doomed.Count > 0 && Ask($"Delete {doomed.Count} item(s) {(forGood ? "for good" : "to the recycle bin")}?"))
                    Delete(doomed, forGood ? RecycleOption.DeletePermanently : RecycleOption.SendToRecycleBin);
                break;
            default: return false;
        }
        return true;
    }

    /// <summary>The marked entries, else the one under the cursor; never the ".." row.</summary>
    private static List<FsEntry> Targets(FilePanel panel)
    {
        // Marks win over the cursor: once any row is marked, an unmarked cursor row is left out.
        // FileList never marks "..", and the fallback checks IsParent.
        var items = panel.List.Entries.Where(e => e.Marked).ToList();
        if (items.Count == 0 && panel.List.Current is { IsParent: false } current) items.Add(current);
        return items;
    }

    /// <summary>
    /// The window title is the box's caption; only Yes counts, any other result is a no.
    /// </summary>
    private bool Ask(string question) =>
        Dialog(() => MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)) == DialogResult.Yes;

    private T Dialog<T>(Func<T> show)
    {
        // TakeKeys runs after the dialog returns, whatever it returned.
        T answer = show();
        TakeKeys();
        return answer;
    }

    /// <summary>Gives the keys back to the active panel once another window closes: under Mono
    /// with no window manager they go nowhere until the window is activated again.</summary>
    private void TakeKeys()
    {
        Activate();
        ActivePanel.FocusList();
    }

    /// <summary>Copies or moves each entry into the target folder, a folder with all it holds.</summary>
    internal void Transfer(List<FsEntry> items, string target, bool move) => Act(() =>
    {
        foreach (var e in items)
        {
            // The name is joined to the target, so z.txt sent to a folder T lands at T/z.txt.
            string to = Path.Combine(target, e.DisplayName);
            // Mono's FileSystem empties a file copied or moved onto itself before it fails.
            if (!e.IsDir && string.Equals(to, e.FullPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Source and target are the same file: " + to);
            // AllDialogs lets FileSystem show its own progress and overwrite dialogs; an error or
            // a cancel throws out of the loop, leaving the earlier items already transferred, and
            // Act reports it.
            if (e.IsDir && move) FileSystem.MoveDirectory(e.FullPath, to, UIOption.AllDialogs);
            else if (e.IsDir) FileSystem.CopyDirectory(e.FullPath, to, UIOption.AllDialogs);
            else if (move) FileSystem.MoveFile(e.FullPath, to, UIOption.AllDialogs);
            else FileSystem.CopyFile(e.FullPath, to, UIOption.AllDialogs);
        }
    });

    internal void Delete(List<FsEntry> items, RecycleOption recycle) => Act(() =>
    {
        foreach (var e in items)
        {
            // OnlyErrorDialogs asks no second question, since RunKey has already asked; recycle
            // picks the bin or deletion for good.
            if (e.IsDir) FileSystem.DeleteDirectory(e.FullPath, UIOption.OnlyErrorDialogs, recycle);
            else FileSystem.DeleteFile(e.FullPath, UIOption.OnlyErrorDialogs, recycle);
        }
    });

    /// <summary>Makes the folder in the active panel's folder and puts the cursor on it.</summary>
    internal void NewFolder(string name)
    {
        var panel = ActivePanel;
        // Act returns false on failure, so the panel moves to the new name only when the folder
        // was made.
        if (Act(() => Directory.CreateDirectory(Path.Combine(panel.CurrentPath, name))))
            panel.Navigate(panel.CurrentPath, name);
    }

    /// <summary>Runs a file command; both panels reread after it, and the first failure ends it
    /// and goes to the status line.</summary>
    private bool Act(Action command)
    {
        bool done = true;
        try
        {
            command();
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, true);
            done = false;
        }
        // Both panels reread after success and failure alike, since a command that stopped partway
        // may already have changed either folder.
        _left.Reload();
        _right.Reload();
        return done;
    }

    private void View(FsEntry? entry)
    {
        // Folders and an empty list are skipped. The whole file is read as text before the window
        // opens, and a read error goes to the status line.
        if (entry == null || entry.IsDir) return;
        try
        {
            var viewer = new ViewerForm(entry.DisplayName, File.ReadAllText(entry.FullPath));
            // Show is modeless, so TakeKeys is hooked to FormClosed instead of going through
            // Dialog.
            viewer.FormClosed += (_, _) => TakeKeys();
            viewer.Show(this);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, true);
        }
    }

    private void Edit(FsEntry? entry)
    {
        if (entry == null || entry.IsDir) return;
        try
        {
            // The quotes keep a path with spaces as one argument; notepad.exe is looked up when
            // the process starts, and a failure names it in the status line.
            Process.Start("notepad.exe", "\"" + entry.FullPath + "\"");
        }
        catch (Exception ex)
        {
            ShowStatus("notepad.exe: " + ex.Message, true);
        }
    }
}
