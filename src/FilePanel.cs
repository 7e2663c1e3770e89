/*
 * Builds a four-row directory panel (drive picker with free-space text, path bar, file grid,
 * totals line) and handles its navigation. Navigate checks a path, updates the path bar and drive
 * list at once, then reads the directory on a worker task. The result is passed back to the UI
 * thread and applied only if no later Navigate has started, which the shared generation counter
 * tracks. Reload, GoUp, GoRoot, folder activation, header clicks and drive changes all lead into
 * Navigate, and Compare reads the sort key and direction during the background read. Format.Bytes
 * turns byte counts into the short unit text used by the free-space and totals lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace WeldeZo;

/// <summary>A directory listing: path bar, drive and free space, file grid
/// and a status line with the selection totals.</summary>
internal sealed partial class FilePanel : UserControl
{
    private readonly ComboBox _drives = new();
    private readonly Label _free = new();
    private readonly Label _path = new();
    private readonly Label _info = new();
    private readonly FileList _list = new();
    private readonly Panel _driveHost = new();
    private readonly Panel _pathHost = new();
    private readonly Panel _infoHost = new();
    private readonly TableLayoutPanel _root = new();

    /// <summary>
    /// Full path last accepted by Navigate; a rejected path leaves it unchanged, so Reload and GoUp
    /// keep working from the last good folder.
    /// </summary>
    private string _current = string.Empty;
    /// <summary>
    /// Changed only by OnColumnClick and read by Compare on the worker thread inside Read.
    /// </summary>
    private SortKey _sortKey;
    private bool _sortAscending = true;
    private bool _active;
    /// <summary>
    /// True while FillDrives rebuilds the combo box, so OnDriveChanged ignores the selection events
    /// the rebuild raises instead of starting a navigation.
    /// </summary>
    private bool _fillingDrives;
    /// <summary>
    /// Raised by each Navigate; a finished read whose captured number no longer matches is
    /// discarded, so only the newest request fills the list.
    /// </summary>
    private int _generation;

    public event Action<FilePanel>? GotActive;

    public event Action<FsEntry>? FileActivated;

    /// <summary>
    /// Message text plus an error flag; every call in this class passes true.
    /// </summary>
    public event Action<string, bool>? Status;

    public FilePanel()
    {
        BackColor = Theme.Surface;
        Margin = new Padding(0);

        _root.Dock = DockStyle.Fill;
        _root.ColumnCount = 1;
        _root.RowCount = 4;
        _root.BackColor = Theme.Surface;
        // Starting heights only: ApplyMetrics replaces the three absolute rows from font
        // measurements, and the 100 percent row gives the list whatever height is left.
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        _root.Controls.Add(BuildDriveBar(), 0, 0);
        _root.Controls.Add(BuildPathBar(), 0, 1);
        _root.Controls.Add(_list, 0, 2);
        _root.Controls.Add(BuildInfoBar(), 0, 3);
        Controls.Add(_root);

        _list.Dock = DockStyle.Fill;
        // Marks and selection changes both refresh the totals line, and list focus reports this
        // panel to the host through GotActive.
        _list.ActivateRequested += Activate;
        _list.MarksChanged += UpdateInfo;
        _list.SelectedIndexChanged += (_, _) => UpdateInfo();
        _list.GotFocus += (_, _) => GotActive?.Invoke(this);
        _list.ColumnClick += OnColumnClick;
    }

    public string CurrentPath => _current;
    public FileList List => _list;

    public bool Active
    {
        get => _active;
        set
        {
            // Besides storing the flag, the setter recolours the path bar and repaints the list;
            // ApplyTheme reassigns it to reapply these colours.
            _active = value;
            _list.PanelActive = value;
            _path.BackColor = value ? Theme.Accent : Theme.SurfaceAlt;
            _path.ForeColor = value ? Color.White : Theme.SurfaceDim;
            _list.Invalidate();
        }
    }

    public void FocusList() => _list.Focus();

    public void ApplyMetrics()
    {
        // "Xgy" measures a line with tall and descending letters, so the height covers the full
        // text.
        int pathTextHeight = TextRenderer.MeasureText("Xgy", _path.Font).Height;
        int infoTextHeight = TextRenderer.MeasureText("Xgy", _info.Font).Height;
        // The drive row takes the larger of the combo box height and text plus padding; e.g. 20 px
        // text at 96 dpi gives at least 28, then 34 for the row.
        int driveHeight = Math.Max(_drives.PreferredHeight, pathTextHeight + LogicalToDeviceUnits(8));
        _root.RowStyles[0].Height = driveHeight + LogicalToDeviceUnits(6);
        _root.RowStyles[1].Height = pathTextHeight + LogicalToDeviceUnits(10);
        _root.RowStyles[3].Height = infoTextHeight + LogicalToDeviceUnits(12);
        // Scales the 170-unit width set in BuildDriveBar, e.g. to 340 px at 192 dpi.
        _drives.Width = LogicalToDeviceUnits(170);
        _list.ApplyMetrics();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // Fonts and scaled units change with the DPI, so every row height is measured again.
        ApplyMetrics();
    }

    public void ApplyTheme()
    {
        BackColor = Theme.Surface;
        // The host panels are listed by hand because nothing else recolours them.
        foreach (Control c in new Control[] { _root, _driveHost, _pathHost, _infoHost })
        {
            c.BackColor = Theme.Surface;
        }
        _drives.BackColor = Theme.SurfaceAlt;
        _drives.ForeColor = Theme.SurfaceText;
        _free.ForeColor = Theme.SurfaceDim;
        _info.BackColor = Theme.SurfaceAlt;
        _info.ForeColor = Theme.SurfaceDim;
        _list.ApplyTheme();
        // Reassigning the flag reruns the setter so the path bar picks up the new theme colours.
        Active = _active;
    }

    private Control BuildDriveBar()
    {
        _driveHost.Dock = DockStyle.Fill;
        _driveHost.BackColor = Theme.Surface;
        _driveHost.Padding = new Padding(4, 3, 4, 1);

        _drives.DropDownStyle = ComboBoxStyle.DropDownList;
        _drives.FlatStyle = FlatStyle.Flat;
        _drives.BackColor = Theme.SurfaceAlt;
        _drives.ForeColor = Theme.SurfaceText;
        _drives.Font = Theme.UiFont;
        _drives.Dock = DockStyle.Left;
        _drives.Width = 170;
        _drives.IntegralHeight = false;
        _drives.SelectedIndexChanged += OnDriveChanged;

        _free.Dock = DockStyle.Fill;
        _free.TextAlign = ContentAlignment.MiddleRight;
        _free.ForeColor = Theme.SurfaceDim;
        _free.Font = Theme.SmallFont;

        // _drives is added last, so it is docked first and takes its left strip before the Fill
        // label claims the rest; swapping the adds would let the label cover the combo box.
        _driveHost.Controls.Add(_free);
        _driveHost.Controls.Add(_drives);
        return _driveHost;
    }

    private Control BuildPathBar()
    {
        _path.Dock = DockStyle.Fill;
        _path.TextAlign = ContentAlignment.MiddleLeft;
        _path.BackColor = Theme.SurfaceAlt;
        _path.ForeColor = Theme.SurfaceDim;
        _path.Font = Theme.UiBold;
        _path.Padding = new Padding(8, 0, 8, 0);
        // Long paths are cut with an ellipsis instead of wrapping out of the fixed-height row.
        _path.AutoEllipsis = true;

        _pathHost.Dock = DockStyle.Fill;
        _pathHost.BackColor = Theme.Surface;
        _pathHost.Padding = new Padding(4, 0, 4, 2);
        _pathHost.Controls.Add(_path);
        return _pathHost;
    }

    private Control BuildInfoBar()
    {
        _info.Dock = DockStyle.Fill;
        _info.TextAlign = ContentAlignment.MiddleLeft;
        _info.BackColor = Theme.SurfaceAlt;
        _info.ForeColor = Theme.SurfaceDim;
        _info.Font = Theme.SmallFont;
        _info.Padding = new Padding(8, 0, 8, 0);

        _infoHost.Dock = DockStyle.Fill;
        _infoHost.BackColor = Theme.Surface;
        _infoHost.Padding = new Padding(4, 2, 4, 4);
        _infoHost.Controls.Add(_info);
        return _infoHost;
    }

    public void Navigate(string path, string? selectName = null, int fallbackIndex = 0)
    {
        string full;
        try
        {
            // A malformed path or a missing folder is reported through Status and returns early,
            // leaving the listing and _current as they were.
            full = System.IO.Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            Status?.Invoke("Bad path: " + ex.Message, true);
            return;
        }

        if (!System.IO.Directory.Exists(full))
        {
            Status?.Invoke("Directory not found: " + full, true);
            return;
        }

        // The path bar and drive list change right away; "Reading..." stays until the read
        // finishes and UpdateInfo replaces it.
        _current = full;
        _path.Text = full;
        _info.Text = "Reading...";
        FillDrives();

        int generation = ++_generation;
        Task.Run(() => Read(full))
            .ContinueWith(t =>
            {
                // The continuation runs on a pool thread; BeginInvoke needs a live handle, so a
                // closed panel just drops the result.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    // Example: Navigate to A captures 5, Navigate to B captures 6; if A's read
                    // finishes last, 5 != 6 and A's stale list is skipped.
                    if (generation != _generation) return;
                    // Read turns enumeration failures into error text instead of throwing, so
                    // entries gathered before a failure are still shown and the error goes out on
                    // Status.
                    var (entries, error) = t.Result;
                    _list.SetEntries(entries, selectName, fallbackIndex);
                    UpdateInfo();
                    UpdateFreeSpace();
                    if (error != null) Status?.Invoke(error, true);
                }));
            });
    }

    public void Reload()
    {
        // The current row's name and first selected index are handed back so the list can put the
        // cursor near where it was after the reread.
        string? name = _list.Current?.DisplayName;
        int idx = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : 0;
        Navigate(_current, name, idx);
    }

    public void GoUp()
    {
        var parent = System.IO.Directory.GetParent(_current);
        if (parent == null) return;
        // The folder just left is passed as the name to select, so the cursor can land on it in
        // the parent listing.
        Navigate(parent.FullName, new System.IO.DirectoryInfo(_current).Name);
    }

    public void GoRoot()
    {
        string? root = System.IO.Path.GetPathRoot(_current);
        if (!string.IsNullOrEmpty(root)) Navigate(root);
    }

    private void Activate()
    {
        var cur = _list.Current;
        if (cur == null) return;
        // The ".." row goes up, folders open in place, and files are handed to the host through
        // FileActivated.
        if (cur.IsParent) { GoUp(); return; }
        if (cur.IsDir) { Navigate(cur.FullPath); return; }
        FileActivated?.Invoke(cur);
    }

    // Runs off-thread.
    private (List<FsEntry> Entries, string? Error) Read(string path)
    {
        // Touches no controls because it runs on a worker thread. Output order is the ".." row
        // when a parent exists, then sorted directories, then sorted files, so sorting never mixes
        // folders with files.
        var entries = new List<FsEntry>();
        string? error = null;

        var parent = System.IO.Directory.GetParent(path);
        if (parent != null)
        {
            // FullPath holds the parent folder, and IsParent keeps this row out of the counts in
            // UpdateInfo.
            entries.Add(new FsEntry { DisplayName = "..", FullPath = parent.FullName, NamePart = "..", ExtPart = string.Empty, IsDir = true, IsParent = true });
        }

        var dirs = new List<FsEntry>();
        var fileRows = new List<FsEntry>();
        try
        {
            foreach (var info in new System.IO.DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                try
                {
                    // Hidden or system entries are left out unless AppOptions.ShowHidden is on.
                    if (!AppOptions.ShowHidden &&
                        (info.Attributes & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) != 0)
                        continue;

                    bool isDir = (info.Attributes & System.IO.FileAttributes.Directory) != 0;
                    if (isDir)
                    {
                        dirs.Add(new FsEntry
                        {
                            DisplayName = info.Name,
                            FullPath = info.FullName,
                            NamePart = info.Name,
                            ExtPart = string.Empty,
                            IsDir = true,
                            Modified = info.LastWriteTime,
                            Attributes = info.Attributes,
                        });
                    }
                    else
                    {
                        // Example: "archive.tar.gz" splits into "archive.tar" and "gz";
                        // ".gitignore" has its dot at index 0 and stays whole with an empty
                        // extension.
                        var (name, ext) = FsEntry.Split(info.Name);
                        fileRows.Add(new FsEntry
                        {
                            DisplayName = info.Name,
                            FullPath = info.FullName,
                            NamePart = name,
                            ExtPart = ext,
                            IsDir = false,
                            Size = ((System.IO.FileInfo)info).Length,
                            Modified = info.LastWriteTime,
                            Attributes = info.Attributes,
                        });
                    }
                }
                catch (System.IO.IOException)
                {
                    // An IO error on one entry skips only that entry; the rest of the folder is
                    // still listed.
                    continue;
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // A failure of the enumeration itself ends the loop; entries already collected are
            // still sorted and returned with the error.
            error = "Access denied: " + path;
        }
        catch (Exception ex)
        {
            error = path + ": " + ex.Message;
        }

        dirs.Sort(Compare);
        fileRows.Sort(Compare);
        entries.AddRange(dirs);
        entries.AddRange(fileRows);
        return (entries, error);
    }

    private int Compare(FsEntry a, FsEntry b)
    {
        // Name sorting falls to the default branch and compares nothing here, leaving the name
        // tie-break below to decide.
        int r = _sortKey switch
        {
            SortKey.Ext => string.Compare(a.ExtPart, b.ExtPart, StringComparison.OrdinalIgnoreCase),
            SortKey.Size => a.Size.CompareTo(b.Size),
            SortKey.Date => a.Modified.CompareTo(b.Modified),
            _ => 0,
        };
        // Ties on the chosen key fall back to the name. Example: two 10-byte files "b" and "a"
        // sort a, b; descending flips the whole result to b, a. Directories all have Size 0, so a
        // size sort orders them by name.
        if (r == 0) r = string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
        return _sortAscending ? r : -r;
    }

    private void OnColumnClick(object? sender, ColumnClickEventArgs e)
    {
        // Header columns 1 to 3 pick extension, size and date; any other column sorts by name.
        var key = e.Column switch
        {
            1 => SortKey.Ext,
            2 => SortKey.Size,
            3 => SortKey.Date,
            _ => SortKey.Name,
        };
        // Clicking the current column flips the direction; a new column starts ascending.
        if (key == _sortKey)
            _sortAscending = !_sortAscending;
        else
        {
            _sortKey = key;
            _sortAscending = true;
        }
        // The folder is read again so that Read sorts it under the new order.
        Reload();
    }

    private void FillDrives()
    {
        // Rebuilt on every Navigate, so the selected drive follows the current path.
        string root = System.IO.Path.GetPathRoot(_current) ?? string.Empty;
        _fillingDrives = true;
        try
        {
            _drives.Items.Clear();
            int select = -1;
            foreach (var d in System.IO.DriveInfo.GetDrives())
            {
                string name;
                try
                {
                    // Labels read like "D: [Data]"; reading the volume label can throw for some
                    // drives, and then the bare name is used.
                    name = d.IsReady && d.VolumeLabel.Length > 0
                        ? d.Name.TrimEnd('\\') + " [" + d.VolumeLabel + "]"
                        : d.Name.TrimEnd('\\');
                }
                catch
                {
                    name = d.Name.TrimEnd('\\');
                }
                _drives.Items.Add(new DriveItem(d.Name, name));
                if (string.Equals(d.Name, root, StringComparison.OrdinalIgnoreCase)) select = _drives.Items.Count - 1;
            }
            // Stays -1 when no drive root matches the current root, which leaves nothing selected.
            _drives.SelectedIndex = select;
        }
        finally
        {
            _fillingDrives = false;
        }
    }

    private void OnDriveChanged(object? sender, EventArgs e)
    {
        // Skips events raised by the rebuild and reselecting the current drive; otherwise it opens
        // the drive root and returns focus to the list.
        if (_fillingDrives || _drives.SelectedItem is not DriveItem item) return;
        if (string.Equals(System.IO.Path.GetPathRoot(_current), item.Root, StringComparison.OrdinalIgnoreCase)) return;
        Navigate(item.Root);
        FocusList();
    }

    public void ShowDrives()
    {
        _drives.Focus();
        // Opens the list so the drive can be picked from the keyboard.
        _drives.DroppedDown = true;
    }

    private void UpdateFreeSpace()
    {
        try
        {
            string root = System.IO.Path.GetPathRoot(_current) ?? string.Empty;
            // An empty root, a drive that is not ready or any exception blanks the free-space
            // text.
            if (string.IsNullOrEmpty(root)) { _free.Text = string.Empty; return; }
            var d = new System.IO.DriveInfo(root);
            _free.Text = d.IsReady
                ? Format.Bytes(d.AvailableFreeSpace) + " free of " + Format.Bytes(d.TotalSize)
                : string.Empty;
        }
        catch { _free.Text = string.Empty; }
    }

    private void UpdateInfo()
    {
        var all = _list.Entries;
        // Counts leave out the ".." row, and the byte total sums files only.
        int files = all.Count(e => !e.IsDir);
        int dirs = all.Count(e => e.IsDir && !e.IsParent);
        long bytes = all.Where(e => !e.IsDir).Sum(e => e.Size);

        var marked = all.Where(e => e.Marked).ToList();
        // Example: files of 1000, 2000 and 3000 bytes plus 2 folders read "3 files, 2 dirs - 5.9
        // kB"; marking the 2000-byte file gives "1 of 5 selected, 2.0 kB of 5.9 kB".
        _info.Text = marked.Count > 0
            ? string.Format(CultureInfo.CurrentCulture, "{0} of {1} selected, {2} of {3}",
                marked.Count, files + dirs, Format.Bytes(marked.Sum(e => e.Size)), Format.Bytes(bytes))
            : string.Format(CultureInfo.CurrentCulture, "{0} files, {1} dirs - {2}",
                files, dirs, Format.Bytes(bytes));
    }

    /// <summary>A drive root with a readable label for the list box.</summary>
    private sealed record DriveItem(string Root, string Label)
    {
        /// <summary>
        /// The combo box shows items through ToString, so this gives the readable label.
        /// </summary>
        public override string ToString() => Label;
    }
}

/// <summary>Byte counts: plain below 1024, then kB, MB... with one decimal
/// below 100 of a unit.</summary>
internal static class Format
{
    public static string Bytes(long value)
    {
        // Values below 1024, including negatives, print as whole bytes.
        if (value < 1024) return value.ToString("N0", CultureInfo.CurrentCulture) + " B";
        double v = value;
        string[] units = { "kB", "MB", "GB", "TB", "PB" };
        int u = -1;
        // Divides until below 1024 or at PB; u starts at -1 because the loop runs at least once.
        // Example: 1,536,000 becomes 1500 kB, then about 1.46 MB, printed "1.5 MB".
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        string digits = v >= 100 ? "N0" : "N1";
        return v.ToString(digits, CultureInfo.CurrentCulture) + " " + units[u];
    }
}
