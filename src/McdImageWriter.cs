/*
 * Writes an .mcd file whose one layer holds text records that stand for images. Write first finds
 * the bounding box of all images. It then builds every record through Records, which splits each
 * file name into Key-prefixed pieces and calls Text for each. Header, layer index and records are
 * written in that order, and the layer index carries the record count. Text lays out one fixed
 * 148-byte record, with Str writing zero-padded Windows-1252 fields.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace MCPlugIn
{
    /// <summary>One image to put on the map: the file named as typed, and its placement in the plan's frame.</summary>
    public class McdImage
    {
        public string File;
        public double E, N, Width, Height, Rotation;
    }

    /// <summary>
    /// Write an .mcd holding the images as texts named by their file names, placed where the images go.
    /// </summary>
    public static class McdImageWriter
    {
        const string Key = "__IMG__";
        const int TextMax = 60;                         // longer names run across texts joined by the chain
        const ushort DrawBehind = 0x40, LinkedChild = 0x200, LinkedParent = 0x400;

        static Encoding GetCp1252()
        {
            // On .NET Core and later, code page 1252 is available only through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }
        static readonly Encoding Cp1252 = GetCp1252();

        public static void Write(string path, string layer, int colour, IList<McdImage> images)
        {
            // Bounds treat E and N as the lower-left corner, with Width and Height added; with no
            // images, the Max/Min starting values are written unchanged.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (McdImage im in images)
            {
                x0 = Math.Min(x0, im.E); y0 = Math.Min(y0, im.N);
                x1 = Math.Max(x1, im.E + im.Width); y1 = Math.Max(y1, im.N + im.Height);
            }
            var recs = new List<byte[]>();
            ushort chain = 0;
            // Chain numbers start at 1 for each image, leaving 0 for names that fit in one record.
            foreach (McdImage im in images) recs.AddRange(Records(im, ++chain));
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                //      Header
                w.Write((ushort)3);
                w.Write((ushort)0);
                Str(w, 20, layer);
                w.Write((byte)0);
                w.Write(0u);
                for (int i = 0; i < 3; i++) { w.Write(x0); w.Write(y0); w.Write(x1); w.Write(y1); }
                for (int i = 0; i < 2; i++) { w.Write((ushort)0); w.Write((ushort)0); }

                //      Layer index
                Str(w, 20, layer);
                w.Write((byte)0);
                w.Write((byte)'y'); w.Write((byte)'N'); w.Write((byte)'0');
                w.Write(colour);
                w.Write(0);                             // pattern
                w.Write(0.25);
                w.Write((byte)'Y'); w.Write((byte)'0');
                w.Write((ushort)0);                     // primary layer
                w.Write(0u);
                w.Write(0u);
                w.Write(0u);
                // This count must equal the number of records written below.
                w.Write((uint)recs.Count);
                for (int i = 0; i < 6; i++) w.Write(0u);

                foreach (byte[] rec in recs) w.Write(rec);
            }
        }

        /// <summary>
        /// One text per TextMax - Key.Length characters of the file name, each starting with Key. The image's
        /// width goes in the text's 14-character justification field.
        /// </summary>
        static IEnumerable<byte[]> Records(McdImage im, ushort chain)
        {
            string name = im.File;
            // room is 53 characters, so a 120-character name gives parts = (120 + 52) / 53 = 3,
            // with pieces of 53, 53 and 14 characters. An empty name still yields one record
            // holding only Key.
            int room = TextMax - Key.Length;
            int parts = Math.Max(1, (name.Length + room - 1) / room);
            double rot = im.Rotation;
            for (int i = 0; i < parts; i++)
            {
                string s = Key + name.Substring(i * room, Math.Min(room, name.Length - i * room));
                ushort type = DrawBehind;
                if (parts > 1) type |= (i == 0 ? LinkedParent : LinkedChild);
                // Each later piece adds another 0.0001 to the rotation, so piece i carries i *
                // 0.0001 more than the first.
                if (i > 0) rot += 0.0001;
                yield return Text(s, type, im.E, im.N, im.Height, rot, Width(im.Width),
                                  parts > 1 ? chain : (ushort)0);
            }
        }

        static string Width(double w)
        {
            string s = w.ToString("0.#####", CultureInfo.InvariantCulture);
            // The justification field is 14 bytes including a closing zero, which leaves 13
            // characters. For example, 123456789.123456 gives 15 characters at five decimals, so
            // it drops to 123456789.123.
            if (s.Length > 13) s = w.ToString("0.###", CultureInfo.InvariantCulture);
            return s;
        }

        static byte[] Text(string s, ushort type, double e, double n, double ht, double rot, string justify, ushort chain)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                Str(w, TextMax + 1, s);
                w.Write((byte)'0');
                w.Write(type);
                w.Write(e);
                w.Write(n);
                w.Write(ht < 0.0001 ? 3.3 : ht);
                w.Write(rot);
                Str(w, 33, "Arial");
                w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);
                Str(w, 14, justify);
                w.Write(chain);
                w.Flush();
                // The record is 61 + 1 + 2 + 4 * 8 + 33 + 3 + 14 + 2 = 148 bytes, so any change to
                // a field's width must keep this total.
                if (ms.Length != 148) throw new InvalidOperationException("text record length " + ms.Length);
                return ms.ToArray();
            }
        }

        static void Str(BinaryWriter w, int len, string s)
        {
            byte[] b = new byte[len];
            byte[] src = Cp1252.GetBytes(s ?? "");
            // At most len - 1 bytes are copied, so every field ends in a zero byte and longer text
            // is cut off.
            Array.Copy(src, b, Math.Min(src.Length, len - 1));
            w.Write(b);
        }
    }
}
