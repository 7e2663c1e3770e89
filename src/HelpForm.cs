/*
 * Shows a fixed dialog with every keyboard shortcut from a static table. Rows with empty key text
 * become bold accent headings across both columns; other rows become a bold key label beside a
 * muted description. The table and a Close button sit in an autosizing stack, so the form sizes
 * itself to its content. The button is both accept and cancel button, and ProcessCmdKey makes F1
 * close the form as well.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WeldeZo;

/// <summary>The F1 window: a table of every keyboard shortcut. Esc or F1
/// closes it.</summary>
internal sealed class HelpForm : Form
{
    /// <summary>
    /// Display order is row order; an empty Keys entry turns Does into a section heading.
    /// </summary>
    private static readonly (string Keys, string Does)[] Rows =
    {
        ("", "Moving around"),
        ("Tab", "Switch to the other panel"),
        ("Enter", "Open the folder or run the file"),
        ("Backspace", "Go up one folder"),
        ("Alt+F1", "Pick a drive for the left panel"),
        ("Alt+F2", "Pick a drive for the right panel"),
        ("Ctrl+Left", "Show this folder in the other panel"),
        ("Ctrl+\\", "Go to the root folder"),
        ("", "Marking files"),
        ("Space", "Mark or unmark the file under the cursor"),
        ("Insert", "Mark and step down"),
        ("Numpad *", "Invert the marks"),
        ("", "Function keys"),
        ("F1", "This help"),
        ("F2", "Reread the panel"),
        ("F3", "View the file"),
        ("F4", "Edit the file"),
        ("F5", "Copy"),
        ("F6", "Move"),
        ("F7", "New folder"),
        ("F8 / Del", "Delete to the recycle bin"),
        ("Shift+F8 / Shift+Del", "Delete for good, no recycle bin"),
        ("F9", "Reread the panel"),
        ("F10", "Quit"),
        ("", "Panels and options"),
        ("Ctrl+R", "Reread the panel"),
        ("Ctrl+U", "Swap the panels"),
        ("Ctrl+H", "Show or hide hidden files"),
        ("Esc", "Close this window"),
    };

    public HelpForm()
    {
        Text = "Keyboard shortcuts";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;

        // A 96-dpi baseline with Dpi scaling lets the form scale the layout values set below to
        // the screen DPI.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        BackColor = Theme.Plane;
        Font = Theme.UiFont;
        KeyPreview = true;

        // Margins and padding are in 96-dpi units; the form scales them by DPI from the baseline
        // set above.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16),
        };
        // Both columns autosize, so the widest key text sets the first column's width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        int row = 0;
        foreach (var (keys, does) in Rows)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (keys.Length == 0)
            {
                var heading = NewLabel(does, Theme.Accent, Theme.UiBold);
                // Each heading but the first gets a 14-unit gap above it to separate the sections.
                heading.Margin = new Padding(0, row == 0 ? 0 : 14, 0, 4);
                table.Controls.Add(heading, 0, row);
                table.SetColumnSpan(heading, 2);
            }
            else
            {
                var key = NewLabel(keys, Theme.Ink, Theme.UiBold);
                // The right margin keeps a gap between the key and its description.
                key.Margin = new Padding(0, 2, 22, 2);
                table.Controls.Add(key, 0, row);
                table.Controls.Add(NewLabel(does, Theme.Muted, Theme.UiFont), 1, row);
            }
            row++;
        }

        var close = new Button
        {
            Text = "Close",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.ButtonFace,
            ForeColor = Theme.Ink,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(16, 4, 16, 12),
        };
        close.FlatAppearance.BorderColor = Theme.ButtonEdge;
        close.Padding = new Padding(14, 3, 14, 3);

        // A second table stacks the shortcut table over the button, so the button is placed below
        // the rows whatever their height.
        var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.Controls.Add(table, 0, 0);
        stack.Controls.Add(close, 0, 1);
        Controls.Add(stack);

        // Serving as both accept and cancel button lets Enter and Esc press Close.
        AcceptButton = CancelButton = close;
        // With GrowAndShrink the form fits the stack, so adding rows to the table enlarges the
        // dialog without any fixed size.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    private static Label NewLabel(string text, Color colour, Font font) => new()
    {
        Text = text,
        ForeColor = colour,
        Font = font,
        AutoSize = true,
        Margin = new Padding(0, 2, 0, 2),
    };

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F1 again closes the help.
        if (keyData == Keys.F1) { Close(); return true; }
        // Other keys get normal handling, which is where Esc reaches the cancel button.
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
