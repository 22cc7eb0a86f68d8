/*
 * Builds a LinkLabel whose link area is the last Email.Length characters of Text, which is the
 * address; clicking it opens a mailto link through the shell and ignores any failure.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace MCPlugIn;

internal static class Attribution
{
    public const string Text = $"© 2026 Sam Carter · MIT licence · {Email}";
    public const string Email = "sam.carter@mail.example";

    public static LinkLabel Create()
    {
        var link = new LinkLabel
        {
            Text = Text,
            AutoSize = true,
            Padding = new Padding(0, 6, 12, 0),
            LinkArea = new LinkArea(Text.Length - Email.Length, Email.Length)
        };
        link.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("mailto:" + Email) { UseShellExecute = true }); }
            catch { }
        };
        return link;
    }
}
