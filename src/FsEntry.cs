using System.Globalization;
using System.IO;

namespace WeldeZo;

/// <summary>One row of a panel: a file, a directory, or the ".." step-out row.</summary>
internal sealed class FsEntry
{
    /// <summary>Full display name: "report.txt", ".." for the parent row.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Absolute path to act on (the target directory for "..").</summary>
    public required string FullPath { get; init; }

    /// <summary>Name without extension; the whole name when there is no
    /// extension.</summary>
    public required string NamePart { get; init; }

    /// <summary>Extension without the dot; empty when the name has none.</summary>
    public required string ExtPart { get; init; }

    public bool IsDir { get; init; }

    /// <summary>The synthetic ".." row at the top of a subdirectory listing.</summary>
    public bool IsParent { get; init; }

    /// <summary>File length in bytes; 0 for directories.</summary>
    public long Size { get; init; }

    /// <summary>
    /// Left as default(DateTime) for the ".." row, which DateText shows as empty.
    /// </summary>
    public System.DateTime Modified { get; init; }

    /// <summary>Raw Windows file attributes.</summary>
    public FileAttributes Attributes { get; init; }

    /// <summary>Selected with the group-select keys.</summary>
    public bool Marked { get; set; }

    /// <summary>Size column text: directories read "&lt;DIR&gt;", the parent
    /// row reads nothing.</summary>
    public string SizeText => IsParent ? string.Empty :
        IsDir ? "<DIR>" : Size.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>ISO date and time, 24h; empty when the date is unknown.</summary>
    public string DateText => Modified == default ? string.Empty :
        Modified.ToString("yyyy-MM-dd HH:mm");

    /// <summary>Windows attributes as r/a/h/s letters.</summary>
    public string AttrText
    {
        get
        {
            if (IsParent) return string.Empty;
            var a = Attributes;
            return ((a & FileAttributes.ReadOnly) != 0 ? "r" : "-")
                 + ((a & FileAttributes.Archive) != 0 ? "a" : "-")
                 + ((a & FileAttributes.Hidden) != 0 ? "h" : "-")
                 + ((a & FileAttributes.System) != 0 ? "s" : "-");
        }
    }

    public static (string Name, string Ext) Split(string fileName)
    {
        // A leading dot (".gitignore", i=0) or trailing dot ("name.", last char) counts as no
        // extension; "a.b.txt" splits to "a.b" and "txt".
        int i = fileName.LastIndexOf('.');
        if (i <= 0 || i == fileName.Length - 1) return (fileName, string.Empty);
        return (fileName.Substring(0, i), fileName.Substring(i + 1));
    }
}
