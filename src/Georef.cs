using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace MCPlugIn
{
    /// <summary>
    /// Finds the georeferencing for an image: a world file, then GeoTIFF tags, then GDAL's .aux.xml.
    /// The coordinate system comes from a .prj, from the .aux.xml, or from the GeoTIFF's own codes.
    /// </summary>
    public class Georef
    {
        public WorldFile World;
        public int Cols, Rows;
        public int Epsg;
        public string Source = "";       // where the world file came from
        public string CrsSource = "";    // where the EPSG came from

        /// <summary>imageSize returns {width, height} in pixels if it has to read the file itself.</summary>
        public static Georef Resolve(string image, Func<string, int[]> imageSize)
        {
            var g = new Georef();
            GeoTiff tiff = null;
            if (GeoTiff.IsTiff(image))
                try { tiff = GeoTiff.Read(image); g.Cols = tiff.Width; g.Rows = tiff.Height; } catch { tiff = null; }
            // Falls back to the caller's reader when the file isn't a TIFF or its tags couldn't be
            // read, so size is never left at zero without trying.
            if (g.Cols == 0) { int[] sz = imageSize(image); g.Cols = sz[0]; g.Rows = sz[1]; }

            string aux = File.Exists(image + ".aux.xml") ? image + ".aux.xml" : null;
            string srs = null;
            double[] gt = null;
            // The .aux.xml is read up front because it supplies both a geotransform and an SRS,
            // which are used in separate steps.
            if (aux != null) ReadAux(aux, out srs, out gt);

            string world = WorldFile.Find(image);
            // Order of preference: world file, then GeoTIFF tags, then the .aux.xml geotransform.
            if (world != null) { g.World = WorldFile.Read(world); g.Source = Path.GetFileName(world); }
            else if (tiff != null && tiff.HasGeoref) { g.World = tiff.ToWorldFile(image); g.Source = "GeoTIFF tags"; }
            else if (gt != null)
            {
                // GDAL's geotransform is at the pixel's top-left corner.
                g.World = new WorldFile { A = gt[1], B = gt[2], D = gt[4], E = gt[5], Path = aux };
                // A world file refers to the pixel centre, so half a pixel step is added along
                // both axes. For example, gt0=1000, gt1=0.5, gt2=0 gives C=1000.25.
                g.World.C = gt[0] + (gt[1] + gt[2]) / 2d;
                g.World.F = gt[3] + (gt[4] + gt[5]) / 2d;
                g.Source = Path.GetFileName(aux);
            }

            string prj = Path.ChangeExtension(image, ".prj");
            // The EPSG is assigned inside each condition, so a branch that yields 0 falls through
            // to the next source. If every source fails, Epsg is left at 0.
            if (File.Exists(prj) && (g.Epsg = Crs.EpsgFromText(File.ReadAllText(prj).Trim())) > 0) g.CrsSource = Path.GetFileName(prj);
            else if (srs != null && (g.Epsg = Crs.EpsgFromText(srs)) > 0) g.CrsSource = Path.GetFileName(aux);
            else if (tiff != null && (g.Epsg = tiff.Epsg) > 0) g.CrsSource = "GeoTIFF keys";
            return g;
        }

        private static void ReadAux(string path, out string srs, out double[] gt)
        {
            srs = null; gt = null;
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                XmlNode s = doc.SelectSingleNode("//SRS");
                if (s != null) srs = s.InnerText.Trim();
                XmlNode t = doc.SelectSingleNode("//GeoTransform");
                if (t != null)
                {
                    // Values may be separated by commas, whitespace or both. Anything other than
                    // exactly six numbers leaves gt null.
                    string[] f = Regex.Split(t.InnerText.Trim(), @"[\s,]+");
                    if (f.Length == 6) { var v = new double[6]; for (int i = 0; i < 6; i++) v[i] = double.Parse(f[i], CultureInfo.InvariantCulture); gt = v; }
                }
            }
            catch { }
        }
    }
}
