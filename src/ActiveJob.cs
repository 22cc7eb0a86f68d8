using System.Reflection;
using System.Text.RegularExpressions;

namespace MCPlugIn;

// Finds the job the user has open. A MapCloud form showing a job holds the current .mcd in a
// private `drawArea` field. Reflection is deliberate: there is no public MapCloud API for
// "which job is loaded".
public static class ActiveJob
{
    /// <summary>
    /// Both public and private instance members are searched, because the target fields and
    /// properties are declared private on MapCloud types.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static string? Find()
    {
        try
        {
            // The reflective path is tried on every open form first; the title regex below is a
            // looser fallback.
            foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
            {
                string? d = FromDrawArea(f);
                if (d != null) return d;
            }

            // Fall back to a form title that holds the job path ("<path>.mcd - MapCloud ...").
            foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
            {
                // The path must start with a drive letter and stop at the first ".mcd"; brackets
                // and other characters invalid in paths are excluded, so a title suffix cannot be
                // absorbed.
                Match m = Regex.Match(f.Text ?? "", @"[A-Za-z]:\\[^\[\]<>|""*?]+?\.mcd", RegexOptions.IgnoreCase);
                if (m.Success && File.Exists(m.Value)) return m.Value;
            }
        }
        catch { }
        // Any reflection or regex failure yields null, the same result as finding no job.
        return null;
    }

    private static string? FromDrawArea(System.Windows.Forms.Form f)
    {
        // The field may be declared on a base class, so each type up the hierarchy is checked.
        for (Type? t = f.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo? fi = t.GetField("drawArea", Any);
            if (fi == null) continue;
            object? draw = fi.GetValue(f);
            object? doc = draw?.GetType().GetField("DocMng", Any)?.GetValue(draw);
            string? file = doc?.GetType().GetProperty("FileName", Any)?.GetValue(doc) as string;
            // A file name is accepted only if it is a .mcd that exists on disk, so an unsaved or
            // stale name falls through.
            if (!string.IsNullOrEmpty(file) && file.EndsWith(".mcd", StringComparison.OrdinalIgnoreCase) && File.Exists(file))
                return file;
        }
        return null;
    }
}
