/*
 * Collects image files, finds each one's georeferencing through Georef.Resolve, can convert it to
 * a chosen coordinate system and scale it about a point, then writes the placements to a miniCAD
 * .mcd through McdImageWriter. The images list is the shared state. AddImages and the Remove
 * button change it, Refill rebuilds the list box from it and resolves every file again for its
 * label, and WriteMcd walks it once more to place each image. Settings pass to and from the host
 * as a flat string array through SetPlugInData and GetPlugInData.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MCPlugIn
{
    public class FormImage : Form
    {
        private readonly ListBox list;
        private readonly TextBox layer, output, scaleFactor, scalePoint, jobMcd, pointNo, report;
        private readonly CheckBox useRotation, useScale;
        private readonly ComboBox target, fallback;
        /// <summary>
        /// Full paths in the order shown in the list box; Refill keeps list box index i matched to
        /// images[i], which the Remove handler depends on.
        /// </summary>
        private readonly List<string> images = new List<string>();
        /// <summary>
        /// Start folder for the add dialog, saved and restored as set01; it is updated from the
        /// first file of each selection.
        /// </summary>
        private string lastFolder = "";

        public FormImage()
        {
            this.Text = "Image from World File";
            this.Width = 760; this.Height = 560;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;

            list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
            layer = new TextBox { Text = "IMAGE", Width = 160 };
            output = new TextBox { Width = 420 };
            useRotation = new CheckBox { Text = "Apply world-file rotation", AutoSize = true, Checked = true };
            target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            useScale = new CheckBox { Text = "Scale about point", AutoSize = true };
            scaleFactor = new TextBox { Text = "1.000000", Width = 110 };
            scalePoint = new TextBox { Width = 200 };
            jobMcd = new TextBox { Width = 330 };
            pointNo = new TextBox { Width = 80 };
            fallback = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, Font = new Font("Consolas", 9), WordWrap = false };

            var add = new Button { Text = "Add images...", AutoSize = true };
            var remove = new Button { Text = "Remove", AutoSize = true };
            var outputBrowse = new Button { Text = "...", Width = 30 };
            var go = new Button { Text = "Write .mcd", AutoSize = true };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            add.Click += delegate { AddImages(); };
            // Removes by the list box's selected index and then refills, so both collections stay
            // in step; with nothing selected the index is -1 and nothing happens.
            remove.Click += delegate { if (list.SelectedIndex >= 0) { images.RemoveAt(list.SelectedIndex); Refill(); } };
            outputBrowse.Click += delegate { BrowseOutput(); };
            go.Click += delegate { WriteMcd(); };
            this.CancelButton = close;

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            top.Controls.AddRange(new Control[] {
                add, remove, new Label { Text = "Layer:", AutoSize = true, Padding = new Padding(12, 6, 0, 0) },
                layer, useRotation });

            // Entry 0 is a plain string, not a Crs, so SelectedItem as Crs gives null for it;
            // WriteMcd reads that as no conversion, and Code saves it as an empty string.
            target.Items.Add("No conversion");
            foreach (Crs c in Crs.Targets()) target.Items.Add(c);
            target.SelectedIndex = 0;
            // Likewise "Unknown" yields a null fallback CRS, so images with no EPSG of their own
            // are reported as unknown and left unconverted.
            fallback.Items.Add("Unknown");
            foreach (Crs c in Crs.Sources()) fallback.Items.Add(c);
            fallback.SelectedIndex = 0;

            var convert = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            convert.Controls.AddRange(new Control[] {
                new Label { Text = "Convert to:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, target,
                new Label { Text = "Images with no CRS are in:", AutoSize = true, Padding = new Padding(12, 6, 0, 0) },
                fallback });

            var scaleRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            scaleRow.Controls.AddRange(new Control[] {
                useScale,
                new Label { Text = "Factor (e.g. 1.000123 or 1/0.99975):", AutoSize = true, Padding = new Padding(8, 6, 0, 0) },
                scaleFactor,
                new Label { Text = "Point E,N:", AutoSize = true, Padding = new Padding(8, 6, 0, 0) },
                scalePoint });

            var pointRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            var mcdBrowse = new Button { Text = "...", Width = 30 };
            var usePoint = new Button { Text = "Use point", AutoSize = true };
            mcdBrowse.Click += delegate
            {
                using (var dlg = new OpenFileDialog { Filter = "miniCAD job|*.mcd", FileName = jobMcd.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) jobMcd.Text = dlg.FileName;
            };
            usePoint.Click += delegate { UseJobPoint(); };
            pointRow.Controls.AddRange(new Control[] {
                new Label { Text = "Scale point from job .mcd:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
                jobMcd, mcdBrowse,
                new Label { Text = "Point no:", AutoSize = true, Padding = new Padding(8, 6, 0, 0) }, pointNo, usePoint });

            var outputRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            outputRow.Controls.AddRange(new Control[] {
                new Label { Text = "Output .mcd:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, output, outputBrowse });

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            bottom.Controls.AddRange(new Control[] { close, go, Attribution.Create() });

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 160 };
            split.Panel1.Controls.Add(list);
            split.Panel2.Controls.Add(report);

            // Docked controls are laid out in reverse order of adding, so the Fill split is added
            // first to take whatever space remains, and top is added last so it sits highest above
            // convert, scaleRow, pointRow and outputRow.
            this.Controls.Add(split);
            this.Controls.Add(bottom);
            this.Controls.Add(outputRow);
            this.Controls.Add(pointRow);
            this.Controls.Add(scaleRow);
            this.Controls.Add(convert);
            this.Controls.Add(top);

            report.Text = "Add jpg, tif, bmp, png or gif images. Georeferencing comes from a world file (.jgw .tfw .bpw .pgw .gfw .wld),"
                + Environment.NewLine + "or GeoTIFF tags, or a GDAL .aux.xml. The coordinate system comes from a .prj, the .aux.xml or the GeoTIFF keys."
                + Environment.NewLine + "Write .mcd, then in miniCAD use File > Merge to bring the images into the open job.";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // When ActiveJob.Find returns a path, it replaces whatever the job box held, including
            // a restored set07 value.
            string f = ActiveJob.Find();
            if (f != null)
            {
                jobMcd.Text = f;
                report.AppendText(Environment.NewLine + "Open job: " + f + " (scale points are read from its last save)");
            }
        }

        /// <summary>
        /// Reads key/value pairs from alternate entries. A trailing key with no value is skipped by
        /// the i + 1 bound, a null value counts as empty, and unknown keys are ignored.
        /// </summary>
        public void SetPlugInData(string[] data)
        {
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                string v = data[i + 1] ?? "";
                switch (data[i])
                {
                    case "title": this.Text = "Image from World File  " + v; break;
                    case "set01": lastFolder = v; break;
                    case "set02": if (v.Length > 0) layer.Text = v; break;
                    // Only the exact string "0" unticks, so an empty value leaves rotation on.
                    case "set03": useRotation.Checked = v != "0"; break;
                    // The combo boxes are filled in the constructor, so an EPSG code can be
                    // matched here; a code with no match keeps the current selection.
                    case "set04": Select(target, v); break;
                    case "set05": Select(fallback, v); break;
                    case "set06":
                        string[] t = v.Split('|');
                        // set06 packs three fields with '|', for example
                        // "1|1/0.99975|1000.000,2000.000"; any other field count leaves all three
                        // controls unchanged.
                        if (t.Length == 3) { useScale.Checked = t[0] == "1"; scaleFactor.Text = t[1]; scalePoint.Text = t[2]; }
                        break;
                    case "set07": jobMcd.Text = v; break;
                }
            }
        }

        /// <summary>
        /// The entries are in the same order as the set01 to set07 keys that SetPlugInData reads,
        /// followed by an empty eighth entry.
        /// </summary>
        public string[] GetPlugInData()
        {
            return new string[] {
                lastFolder, layer.Text, useRotation.Checked ? "1" : "0", Code(target), Code(fallback),
                (useScale.Checked ? "1" : "0") + "|" + scaleFactor.Text.Trim() + "|" + scalePoint.Text.Trim(),
                jobMcd.Text.Trim(), "" };
        }

        /// <summary>
        /// Gives an empty string for the placeholder entries, which Select then cannot match, so
        /// they round-trip as the default selection.
        /// </summary>
        private static string Code(ComboBox c) { Crs k = c.SelectedItem as Crs; return k != null ? k.Epsg.ToString() : ""; }
        private static void Select(ComboBox c, string epsg)
        {
            for (int i = 0; i < c.Items.Count; i++)
                if (c.Items[i] is Crs k && k.Epsg.ToString() == epsg) { c.SelectedIndex = i; return; }
        }

        private void AddImages()
        {
            using (var dlg = new OpenFileDialog { Multiselect = true,
                Filter = "Images with world files|*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.png;*.gif|All Files|*.*",
                InitialDirectory = Directory.Exists(lastFolder) ? lastFolder : "" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Skips paths already listed, compared without regard to case, so re-adding a file
                // does not duplicate it.
                foreach (string f in dlg.FileNames)
                    if (!images.Exists(delegate(string x) { return string.Equals(x, f, StringComparison.OrdinalIgnoreCase); }))
                        images.Add(f);
                lastFolder = Path.GetDirectoryName(dlg.FileNames[0]);
                // The output path is only suggested while the box is empty, for example
                // C:\maps\a.tif gives C:\maps\a_image.mcd.
                if (output.Text.Length == 0) output.Text = Path.Combine(lastFolder, Path.GetFileNameWithoutExtension(dlg.FileNames[0]) + "_image.mcd");
                Refill();
            }
        }

        private void BrowseOutput()
        {
            using (var dlg = new SaveFileDialog { Filter = "miniCAD|*.mcd", FileName = output.Text, OverwritePrompt = true })
                if (dlg.ShowDialog(this) == DialogResult.OK) output.Text = dlg.FileName;
        }

        private void Refill()
        {
            list.Items.Clear();
            foreach (string f in images)
            {
                string note = "";
                try
                {
                    // Each refill reads every image again. An exception becomes that row's label
                    // instead of stopping the loop.
                    Georef g = Georef.Resolve(f, ImageSize);
                    note = g.World == null ? "[no georeferencing]  "
                        : "[" + g.Source + (g.Epsg > 0 ? ", EPSG " + g.Epsg : "") + "]  ";
                }
                catch (Exception ex) { note = "[" + ex.Message + "]  "; }
                list.Items.Add(note + f);
            }
        }

        private void UseJobPoint()
        {
            // The job is read from the saved file on disk, so unsaved changes in miniCAD are not
            // seen.
            if (!File.Exists(jobMcd.Text.Trim())) { report.Text = "Choose the job .mcd first (save the job in miniCAD so the file is up to date)."; return; }
            uint no;
            if (!uint.TryParse(pointNo.Text.Trim(), out no)) { report.Text = "Enter a point number."; return; }
            try
            {
                double e, n, h; string code;
                if (!McdPoints.Find(jobMcd.Text.Trim(), no, out e, out n, out h, out code))
                { report.Text = "Point " + no + " isn't in " + Path.GetFileName(jobMcd.Text); return; }
                // Written with the invariant culture and a comma separator, which is the form
                // WriteMcd splits and parses back.
                scalePoint.Text = e.ToString("0.000", CultureInfo.InvariantCulture) + "," + n.ToString("0.000", CultureInfo.InvariantCulture);
                useScale.Checked = true;
                report.Text = string.Format(CultureInfo.InvariantCulture, "Scale point = point {0} {1}: E {2:0.000} N {3:0.000} from {4}",
                    no, code, e, n, Path.GetFileName(jobMcd.Text));
            }
            catch (Exception ex) { report.Text = "Couldn't read the job: " + ex.Message; }
        }

        private static int[] ImageSize(string f)
        {
            // Image.FromStream is called with validation off to get the width and height, and the
            // stream stays open while the image is in use. Georef.Resolve calls this only when it
            // did not already get a size from TIFF tags.
            using (var s = File.OpenRead(f))
            using (var img = Image.FromStream(s, false, false))
                return new int[] { img.Width, img.Height };
        }

        private void WriteMcd()
        {
            var sb = new StringBuilder();
            // The defaults mean nothing unless scaling is ticked; then all three must parse before
            // any image is processed.
            double factor = 1d, cE = 0d, cN = 0d;
            if (useScale.Checked)
            {
                // Splits on commas, spaces and tabs and drops empty parts, so "1000.5, 2000.25"
                // gives exactly two values.
                string[] pt = scalePoint.Text.Split(new char[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (!WorldFile.TryFactor(scaleFactor.Text, out factor) || pt.Length != 2
                    || !double.TryParse(pt[0], NumberStyles.Float, CultureInfo.InvariantCulture, out cE)
                    || !double.TryParse(pt[1], NumberStyles.Float, CultureInfo.InvariantCulture, out cN))
                {
                    report.Text = "Scale about point is ticked but the factor or point E,N isn't valid (factor 0.5-2, point as E,N).";
                    return;
                }
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "Scaling by {0:0.000000000} about E {1:0.000} N {2:0.000} (after any conversion)", factor, cE, cN));
            }
            var placed = new List<McdImage>();
            foreach (string f in images)
            {
                try
                {
                    Georef g = Georef.Resolve(f, ImageSize);
                    if (g.World == null) { sb.AppendLine("SKIP " + Path.GetFileName(f) + ": no world file, GeoTIFF tags or .aux.xml found"); continue; }
                    WorldFile wf = g.World;
                    int cols = g.Cols, rows = g.Rows;
                    Crs t = target.SelectedItem as Crs;
                    // An EPSG found with the image wins over the fallback. A code that Crs.Get
                    // does not know leaves src null, so that image is not converted.
                    Crs src = g.Epsg > 0 ? Crs.Get(g.Epsg) : fallback.SelectedItem as Crs;
                    string note;
                    if (g.Epsg > 0 && src == null) note = "EPSG " + g.Epsg + " (not supported, not converted)";
                    else if (src == null) note = "CRS unknown" + (t != null ? " (not converted: set \"Images with no CRS are in\")" : "");
                    else note = src.Name + (g.Epsg > 0 ? " from " + g.CrsSource : " (assumed)");

                    // Converts only when both systems are known and their codes differ. err is the
                    // fit error from Convert, given in the report in metres.
                    if (t != null && src != null && src.Epsg != t.Epsg)
                    {
                        double err;
                        wf = src.Convert(wf, cols, rows, t, out err);
                        note += string.Format(CultureInfo.InvariantCulture, " -> {0}, fit error {1:0.000} m", t.Name, err);
                        if (src.Datum == Crs.Datums.WGS84 || t.Datum == Crs.Datums.WGS84)
                            note += " (WGS84 taken as GDA2020, about 0.5 m)";
                    }
                    else if (t != null && src != null) note += " (already in target)";
                    else if (src == null && g.Epsg == 0 && wf.C > -181 && wf.C < 181 && Math.Abs(wf.A) < 0.01)
                        note += " - looks like lat/long, set a source CRS";

                    // Scaling comes after conversion, so the factor and the point E,N are read in
                    // the target system's coordinates.
                    if (useScale.Checked) wf = wf.ScaleAbout(factor, cE, cN);

                    double e0, n0, w, h, rot;
                    wf.Place(cols, rows, out e0, out n0, out w, out h, out rot);
                    // The world-file angle is kept for the report even when the rotation box is
                    // unticked and the placed angle is forced to zero.
                    double found = rot;
                    if (!useRotation.Checked) rot = 0d;
                    // The report calls rot anticlockwise, and McdImage receives its negation.
                    placed.Add(new McdImage { File = f, E = e0, N = n0, Width = w, Height = h, Rotation = -rot });

                    // The absolute cosine of the angle between the pixel column axis (A,D) and row
                    // axis (B,E): zero when they are perpendicular, for example A=1, D=0, B=0,
                    // E=-1. A zero-length axis gives NaN, which fails the > 0.0001 test below.
                    double skew = Math.Abs(wf.A * wf.B + wf.D * wf.E) / (Math.Sqrt(wf.A * wf.A + wf.D * wf.D) * Math.Sqrt(wf.B * wf.B + wf.E * wf.E));
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "OK   {0}  {1}x{2} px  ({3})\r\n     {4}\r\n     lower-left E {5:0.000} N {6:0.000}  size {7:0.000} x {8:0.000} m  pixel {9:0.####} m{10}{11}",
                        Path.GetFileName(f), cols, rows, g.Source, note, e0, n0, w, h, w / cols,
                        Math.Abs(rot) > 1e-9 || (!useRotation.Checked && wf.Rotated) ? string.Format(CultureInfo.InvariantCulture, "  rotation {0:0.####} deg anticlockwise{1}", found, useRotation.Checked ? "" : " (ignored)") : "",
                        skew > 0.0001 ? "  (skewed: best-fit rotation)" : ""));
                }
                catch (Exception ex) { sb.AppendLine("FAIL " + Path.GetFileName(f) + ": " + ex.Message); }
            }

            // If every image was skipped or failed, no file is written and the report lists why.
            if (placed.Count == 0) { sb.AppendLine("Nothing written."); report.Text = sb.ToString(); return; }
            string layerName = layer.Text.Trim();
            if (layerName.Length == 0) layerName = "IMAGE";
            // An empty layer name falls back to IMAGE, and longer names are cut to their first 19
            // characters.
            if (layerName.Length > 19) layerName = layerName.Substring(0, 19);
            try
            {
                // With no output path, the save dialog opens here; the path is read from the box
                // again afterwards.
                if (output.Text.Trim().Length == 0) BrowseOutput();
                McdImageWriter.Write(output.Text.Trim(), layerName, 0x808080, placed);
                sb.AppendLine().AppendLine("Wrote " + placed.Count + " image(s) on layer " + layerName + " to " + output.Text.Trim());
                sb.AppendLine("In miniCAD: File > Merge this .mcd into your job. Keep the images where they are; the .mcd stores their full paths.");
            }
            catch (Exception ex) { sb.AppendLine("Could not write .mcd: " + ex.Message); }
            report.Text = sb.ToString();
        }
    }
}
