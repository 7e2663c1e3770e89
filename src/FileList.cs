using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WeldeZo;

/// <summary>What a panel sorts by, in the order of the grid's columns.</summary>
internal enum SortKey { Name, Ext, Size, Date }

/// <summary>The grid of a panel: one row an entry, one row the cursor. Enter or a double-click
/// asks for the entry to be opened; Space, Insert and Numpad * mark.</summary>
internal sealed class FileList : ListView
{
    private static readonly (string Title, int Width)[] ColumnSpecs =
        { ("Name", 200), ("Ext", 50), ("Size", 90), ("Date", 115), ("Attr", 45) };

    public event Action? ActivateRequested;

    public event Action? MarksChanged;

    public FileList()
    {
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = false;
        HideSelection = false;
        // Owner drawing gives the cursor and the marked rows the theme's colours, which the
        // native list cannot.
        OwnerDraw = true;
        foreach (var (title, width) in ColumnSpecs) Columns.Add(title, width);
        Columns[2].TextAlign = HorizontalAlignment.Right;
    }

    /// <summary>The rows as last set.</summary>
    public List<FsEntry> Entries { get; private set; } = new();

    /// <summary>The entry under the cursor; null in an empty list.</summary>
    public FsEntry? Current => SelectedIndices.Count > 0 ? Entries[SelectedIndices[0]] : null;

    /// <summary>Draws the cursor in the accent colour; an inactive panel's cursor is dimmer.</summary>
    public bool PanelActive { get; set; }

    /// <summary>Shows the entries with the cursor on the one named selectName, else on row
    /// fallbackIndex, kept within the list.</summary>
    public void SetEntries(List<FsEntry> entries, string? selectName, int fallbackIndex)
    {
        Entries = entries;
        BeginUpdate();
        Items.Clear();
        foreach (var e in entries)
            Items.Add(new ListViewItem(new[] { e.NamePart, e.ExtPart, e.SizeText, e.DateText, e.AttrText }));
        EndUpdate();
        int i = entries.FindIndex(e => string.Equals(e.DisplayName, selectName, StringComparison.OrdinalIgnoreCase));
        if (i < 0) i = Math.Min(fallbackIndex, entries.Count - 1);
        if (i < 0) return;
        Items[i].Selected = Items[i].Focused = true;
        EnsureVisible(i);
    }

    public void ApplyMetrics()
    {
        for (int i = 0; i < ColumnSpecs.Length; i++) Columns[i].Width = Dpi.Scale(ColumnSpecs[i].Width);
    }

    public void ApplyTheme()
    {
        BackColor = Theme.Surface;
        ForeColor = Theme.SurfaceText;
        Font = Theme.UiFont;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyData)
        {
            case Keys.Enter:
                ActivateRequested?.Invoke();
                break;
            case Keys.Space:
                ToggleMark();
                break;
            case Keys.Insert:
                ToggleMark();
                int next = SelectedIndices.Count > 0 ? SelectedIndices[0] + 1 : 0;
                if (next < Items.Count)
                {
                    Items[next].Selected = Items[next].Focused = true;
                    EnsureVisible(next);
                }
                break;
            case Keys.Multiply:
                foreach (var entry in Entries)
                    if (!entry.IsParent) entry.Marked = !entry.Marked;
                Invalidate();
                MarksChanged?.Invoke();
                break;
            default:
                base.OnKeyDown(e);
                return;
        }
        e.Handled = e.SuppressKeyPress = true;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        ActivateRequested?.Invoke();
    }

    private void ToggleMark()
    {
        if (Current is not { IsParent: false } entry) return;
        entry.Marked = !entry.Marked;
        Invalidate();
        MarksChanged?.Invoke();
    }

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e) => e.DrawDefault = true;

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
    {
        bool cursor = e.Item.Selected;
        Color back = !cursor ? BackColor : PanelActive ? Theme.Accent : Theme.SurfaceDim;
        Color fore = Entries[e.ItemIndex].Marked ? (cursor ? Theme.MarkedOnCursor : Theme.Marked) :
            cursor ? Color.White : ForeColor;
        using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, e.Bounds);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
            (e.ColumnIndex == 2 ? TextFormatFlags.Right : TextFormatFlags.Left);
        TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, e.Bounds, fore, flags);
    }
}
