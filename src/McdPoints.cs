/*
 * Looks up a point by number in an .mcd file with a linear scan of its fixed 60-byte point
 * records. Find checks the leading release word, reads the point count at offset 25, checks that
 * the records fit after offset 125, and returns the first record whose number matches.
 */
using System;
using System.IO;
using System.Text;

namespace MCPlugIn
{
    /// <summary>Find a survey point's position in an .mcd by its number.</summary>
    public static class McdPoints
    {
        /// <returns>false when the number isn't in the file.</returns>
        public static bool Find(string mcd, uint number, out double e, out double n, out double h, out string code)
        {
            e = n = h = 0;
            code = "";
            // These share flags let the file be read while another program has it open for writing
            // or deletion.
            using (FileStream fs = new FileStream(mcd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (BinaryReader r = new BinaryReader(fs))
            {
                ushort rel = r.ReadUInt16();
                if (rel != 2 && rel != 3)
                    throw new InvalidDataException("unsupported .mcd release " + rel);
                fs.Position = 25;
                uint count = r.ReadUInt32();
                // Records are 60 bytes: number(4) E(8) N(8) H(8) then the code (21).
                if (125 + (ulong)count * 60 > (ulong)fs.Length)
                    throw new InvalidDataException("point count doesn't fit the file");
                fs.Position = 125;
                for (uint i = 0; i < count; i++)
                {
                    byte[] rec = r.ReadBytes(60);
                    if (BitConverter.ToUInt32(rec, 0) != number) continue;
                    e = BitConverter.ToDouble(rec, 4);
                    n = BitConverter.ToDouble(rec, 12);
                    h = BitConverter.ToDouble(rec, 20);
                    // The code runs up to the first zero byte in its 21 bytes; if there is none,
                    // IndexOf gives -1, z goes negative, and all 21 bytes are used.
                    int z = Array.IndexOf(rec, (byte)0, 28, 21) - 28;
                    code = Encoding.ASCII.GetString(rec, 28, z < 0 ? 21 : z).Trim();
                    return true;
                }
            }
            return false;
        }
    }
}
