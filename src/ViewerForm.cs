/*
 * Shows a file's text in a read-only, unwrapped, monospaced text box filling a window centred on
 * its owner.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WeldeZo;

/// <summary>The F3 window: a file's text, read-only. Esc closes it.</summary>
internal sealed class ViewerForm : Form
{
    public ViewerForm(string name, string text)
    {
        Text = name;
        Size = new Size(900, 650);
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;
        Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BackColor = Theme.Surface,
            ForeColor = Theme.SurfaceText,
            Font = Theme.FixedFont,
            Text = text,
        });
    }

    /// <summary>
    /// Esc is caught at form level before the text box handles it, so it closes the window even
    /// with the caret inside the box.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
