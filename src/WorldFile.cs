using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace MCPlugIn
{
    public class WorldFile
    {
        /// <summary>Elements in file order: A and E are the pixel sizes (E negative), D and B the rotation terms, C and F the centre of the top-left pixel.</summary>
        public double A, D, B, E, C, F;
        public string Path;

        public static readonly string[] Images = { ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".png", ".gif" };

        public static WorldFile Read(string path)
        {
            double[] v = new double[6];
            int n = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                string s = raw.Trim();
                if (s.Length == 0) continue;
                // Once six values are read, the rest of the file is ignored.
                if (n == 6) break;
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v[n]))
                    throw new FormatException(System.IO.Path.GetFileName(path) + " line " + (n + 1) + " is not a number: " + s);
                n++;
            }
            if (n < 6)
                throw new FormatException(System.IO.Path.GetFileName(path) + " has " + n + " values, a world file needs 6");
            return new WorldFile { A = v[0], D = v[1], B = v[2], E = v[3], C = v[4], F = v[5], Path = path };
        }

        /// <summary>Find the world file for <paramref name="image"/>: the first and last letter of its extension plus w, the extension plus w, or .wld, beside the image or appended to its name.</summary>
        public static string Find(string image)
        {
            string ext = System.IO.Path.GetExtension(image).TrimStart('.').ToLowerInvariant();
            string stem = System.IO.Path.ChangeExtension(image, null);
            var candidates = new List<string>();
            // tif gives tfw, jpg gives jgw and png gives pgw. One-letter extensions skip this
            // form.
            if (ext.Length >= 2) candidates.Add(ext.Substring(0, 1) + ext.Substring(ext.Length - 1) + "w");
            candidates.Add(ext + "w");
            if (ext == "jpeg") candidates.Add("jgw");
            if (ext == "tiff") candidates.Add("tfw");
            candidates.Add("wld");
            foreach (string c in candidates)
            {
                // Each candidate is tried with the image's extension replaced before it is tried
                // appended, and the first file found wins.
                if (File.Exists(stem + "." + c)) return stem + "." + c;
                if (File.Exists(image + "." + c)) return image + "." + c;
            }
            return null;
        }

        /// <summary>
        /// Scale the placement by <paramref name="k"/> about the point (<paramref name="e0"/>, <paramref name="n0"/>).
        /// </summary>
        public WorldFile ScaleAbout(double k, double e0, double n0)
        {
            return new WorldFile
            {
                A = A * k, B = B * k, D = D * k, E = E * k,
                C = e0 + (C - e0) * k,
                F = n0 + (F - n0) * k,
                Path = Path
            };
        }

        public static bool TryFactor(string s, out double k)
        {
            k = 0;
            s = (s ?? "").Trim();
            int slash = s.IndexOf('/');
            if (slash > 0)
            {
                double num, den;
                if (!double.TryParse(s.Substring(0, slash), NumberStyles.Float, CultureInfo.InvariantCulture, out num) ||
                    !double.TryParse(s.Substring(slash + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out den) || den == 0) return false;
                k = num / den;
            }
            else if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out k)) return false;
            // A slash form like 3/4 gives 0.75. Zero denominators and any factor outside the open
            // range 0.5 to 2 are refused.
            return k > 0.5 && k < 2.0;
        }

        /// <summary>True if the world file has rotation terms B or D.</summary>
        public bool Rotated { get { return Math.Abs(B) > 1e-12 || Math.Abs(D) > 1e-12; } }

        public void Place(int cols, int rows,
            out double llE, out double llN, out double width, out double height, out double rotDeg)
        {
            double sx = Math.Sqrt(A * A + D * D);      // world units per pixel along x
            double sy = Math.Sqrt(B * B + E * E);      // world units per pixel along y
            width = sx * cols;
            height = sy * rows;

            double ex = Math.Atan2(D, A);
            // The y axis's angle less the x axis's and a quarter turn gives the skew, wrapped to
            // ±π so a small skew never reads as nearly a full turn.
            double ey = Math.IEEERemainder(Math.Atan2(-E, -B) - Math.PI / 2 - ex, 2 * Math.PI);
            // The skew is shared out by the image's shape: a square image takes half of it, a tall
            // one nearly all. A zero-size image takes none, so there's no division by zero.
            double off = (width * width + height * height > 0)
                ? (height * height) / (width * width + height * height) : 0;
            rotDeg = (ex + ey * off) * 180.0 / Math.PI;

            // C and F are the centre of the top-left pixel, so half a pixel step back gives its
            // outer corner.
            double cx0 = C - (A + B) / 2, cy0 = F - (D + E) / 2;
            // Going the full image from that corner and halving gives the centre. The rotated
            // image turns about this centre, so the corner placed here is the one it has before
            // rotating.
            double xc = cx0 + (A * cols + B * rows) / 2, yc = cy0 + (D * cols + E * rows) / 2;
            llE = xc - width / 2;
            llN = yc - height / 2;
        }
    }
}
