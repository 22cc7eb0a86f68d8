/*
 * Reads the placement of a TIFF or BigTIFF image from the tags of its first image file directory
 * and converts it to world-file terms. Read checks the header, collects every directory entry in
 * one pass, then seeks to each entry's value in a second pass. Numbers go through Num or Doubles
 * by their TIFF type, and the GeoKey directory goes to GeoKeys. Epsg picks a code from the stored
 * keys, and ToWorldFile turns the pixel scale and tiepoint, or the transformation matrix, into the
 * six world-file terms.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace MCPlugIn
{
    /// <summary>A GeoTIFF's embedded placement: ModelPixelScale and ModelTiepoint, or ModelTransformation,
    /// plus the CRS keys from the GeoKeyDirectory.</summary>
    public class GeoTiff
    {
        /// <summary>
        /// RasterType defaults to pixel-is-area, so a file without a raster type key gets the
        /// half-pixel shift in ToWorldFile.
        /// </summary>
        public int Width, Height, RasterType = 1;        // 1 = pixel-is-area, 2 = pixel-is-point
        public double[] PixelScale, Tiepoint, Transform; // model tags
        public int ModelType, ProjectedCs, GeographicCs; // GeoKeyDirectory
        public string Citation = "";

        /// <summary>
        /// A tiepoint needs six values (raster I, J, K, then model X, Y, Z); ToWorldFile reads
        /// indices 0, 1, 3 and 4 of the first one.
        /// </summary>
        public bool HasGeoref { get { return Transform != null || (PixelScale != null && Tiepoint != null && Tiepoint.Length >= 6); } }

        /// <summary>The EPSG code, or 0 when the file only names its CRS in words.</summary>
        public int Epsg
        {
            get
            {
                // Values of 32767 and above are skipped, since GeoTIFF uses 32767 for a
                // user-defined system. The code then falls through to the geographic key, which is
                // used only for geographic models, and then to the citation text.
                if (ProjectedCs > 0 && ProjectedCs < 32767) return ProjectedCs;
                if (ModelType == 2 && GeographicCs > 0 && GeographicCs < 32767) return GeographicCs;
                return Crs.EpsgFromText(Citation);
            }
        }

        /// <summary>The world file this placement maps to (anchored at the raster's edge or centre as tagged).</summary>
        public WorldFile ToWorldFile(string path)
        {
            // GeoTIFF anchors pixel-is-area tiepoints at the pixel's corner, while a world file's
            // C and F give the centre of the top-left pixel, so area rasters shift by half a
            // pixel.
            double off = RasterType == 2 ? 0.0 : 0.5;     // centre of the top-left pixel
            var w = new WorldFile { Path = path };
            if (Transform != null && Transform.Length >= 8)
            {
                double[] t = Transform;
                // The transformation is a 4x4 row-major matrix: its first row maps column and row
                // to x (t[0], t[1], translation t[3]), and its second row maps them to y (t[4],
                // t[5], t[7]).
                w.A = t[0]; w.B = t[1]; w.D = t[4]; w.E = t[5];
                w.C = t[3] + off * (t[0] + t[1]);
                w.F = t[7] + off * (t[4] + t[5]);
            }
            else
            {
                double sx = PixelScale[0], sy = PixelScale[1];
                double px = Tiepoint[0], py = Tiepoint[1], gx = Tiepoint[3], gy = Tiepoint[4];
                w.A = sx; w.E = -sy; w.B = 0; w.D = 0;
                // For example, with tiepoint pixel (0, 0) at (500000, 6000000), a scale of 2 by 2
                // and pixel-is-area: C = 500000 + 0.5 * 2 = 500001 and F = 6000000 - 0.5 * 2 =
                // 5999999.
                w.C = gx + (off - px) * sx;
                w.F = gy - (off - py) * sy;
            }
            return w;
        }

        public static bool IsTiff(string path)
        {
            string x = Path.GetExtension(path).ToLowerInvariant();
            return x == ".tif" || x == ".tiff";
        }

        /// <summary>Read the georeferencing from a TIFF/BigTIFF/GeoTIFF.</summary>
        public static GeoTiff Read(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (BinaryReader r = new BinaryReader(fs))
            {
                GeoTiff g = new GeoTiff();
                byte b0 = r.ReadByte(), b1 = r.ReadByte();
                // MM marks big-endian data and II little-endian data; rd reverses each field of an
                // MM file before BitConverter reads it.
                bool be = (b0 == 'M' && b1 == 'M');
                if (!be && !(b0 == 'I' && b1 == 'I')) throw new InvalidDataException("not a TIFF file");
                Func<int, byte[]> rd = n => { byte[] b = r.ReadBytes(n); if (b.Length < n) throw new EndOfStreamException(); if (be) Array.Reverse(b); return b; };
                Func<ushort> u16 = () => BitConverter.ToUInt16(rd(2), 0);
                Func<uint> u32 = () => BitConverter.ToUInt32(rd(4), 0);
                Func<ulong> u64 = () => BitConverter.ToUInt64(rd(8), 0);
                ushort magic = u16();
                bool big = magic == 43;
                // Magic 42 is classic TIFF with 4-byte offsets and 43 is BigTIFF with 8-byte
                // offsets and counts.
                if (magic != 42 && !big) throw new InvalidDataException("not a TIFF file");
                if (big) { u16(); u16(); }                                // 8, 0
                long ifd = (long)(big ? u64() : u32());
                fs.Position = ifd;
                long count = (long)(big ? u64() : u16());
                var entries = new List<long[]>();                        // tag, type, count, data offset
                for (long i = 0; i < count; i++)
                {
                    long tag = u16(), type = u16(), n = (long)(big ? u64() : u32());
                    // pos marks the entry's value field and is skipped here so the next entry
                    // starts in the right place; values are read in a second pass because reading
                    // them seeks elsewhere.
                    long pos = fs.Position;
                    fs.Position = pos + (big ? 8 : 4);
                    entries.Add(new long[] { tag, type, n, pos });
                }
                foreach (long[] e in entries)
                {
                    long tag = e[0], type = e[1], count2 = e[2];
                    int size = TypeSize((int)type);
                    if (size == 0) continue;
                    long bytes = size * count2;
                    fs.Position = e[3];
                    // A value larger than the 4-byte field (8-byte in BigTIFF) is stored
                    // elsewhere, and the field holds its offset. A three-double pixel scale is 24
                    // bytes, so it always sits at an offset.
                    if (bytes > (big ? 8 : 4)) fs.Position = (long)(big ? u64() : u32());
                    switch (tag)
                    {
                        case 256: g.Width = (int)Num(rd, (int)type); break;
                        case 257: g.Height = (int)Num(rd, (int)type); break;
                        case 33550: g.PixelScale = Doubles(rd, (int)type, count2); break;
                        case 33922: g.Tiepoint = Doubles(rd, (int)type, count2); break;
                        case 34264: g.Transform = Doubles(rd, (int)type, count2); break;
                        case 34735: GeoKeys(g, Doubles(rd, (int)type, count2)); break;
                        // The GeoASCII text is appended with its zero separators turned into
                        // spaces and is capped at 100000 bytes; single bytes need no reordering,
                        // so r reads them directly.
                        case 34737: g.Citation += Encoding.ASCII.GetString(r.ReadBytes((int)Math.Min(count2, 100000))).Replace('\0', ' '); break;
                    }
                }
                return g;
            }
        }

        static void GeoKeys(GeoTiff g, double[] k)
        {
            // The key directory starts with four header values, the last being the key count; each
            // key then takes four values: id, location, count and value.
            if (k.Length < 4) return;
            int n = (int)k[3];
            for (int i = 0; i < n && 4 + i * 4 + 3 < k.Length; i++)
            {
                int id = (int)k[4 + i * 4], loc = (int)k[5 + i * 4], val = (int)k[7 + i * 4];
                // A non-zero location means the value is held in another tag, so only keys stored
                // inline are used.
                if (loc != 0) continue;
                switch (id)
                {
                    case 1024: g.ModelType = val; break;
                    case 1025: g.RasterType = val; break;
                    case 2048: g.GeographicCs = val; break;
                    case 3072: g.ProjectedCs = val; break;
                }
            }
        }

        /// <summary>
        /// Returns the byte size of one value of each TIFF field type; 0 marks types, such as
        /// rationals, whose entries Read skips.
        /// </summary>
        static int TypeSize(int t)
        {
            switch (t)
            {
                case 1: case 2: case 6: case 7: return 1;
                case 3: case 8: return 2;
                case 4: case 9: case 11: return 4;
                case 12: case 16: case 17: return 8;
                default: return 0;
            }
        }

        static double Num(Func<int, byte[]> rd, int t)
        {
            switch (t)
            {
                case 1: case 6: case 7: return rd(1)[0];
                case 3: return BitConverter.ToUInt16(rd(2), 0);
                case 8: return BitConverter.ToInt16(rd(2), 0);
                case 4: return BitConverter.ToUInt32(rd(4), 0);
                case 9: return BitConverter.ToInt32(rd(4), 0);
                case 11: return BitConverter.ToSingle(rd(4), 0);
                case 12: return BitConverter.ToDouble(rd(8), 0);
                case 16: return BitConverter.ToUInt64(rd(8), 0);
                case 17: return BitConverter.ToInt64(rd(8), 0);
                default: return 0;
            }
        }

        static double[] Doubles(Func<int, byte[]> rd, int t, long count)
        {
            // A larger count is read as only 100000 values.
            int n = (int)Math.Min(count, 100000);
            double[] d = new double[n];
            for (int i = 0; i < n; i++) d[i] = Num(rd, t);
            return d;
        }
    }
}
