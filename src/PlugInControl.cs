/*
 * Host entry points: Start stores the input data, DisplayDialog passes it to a FormImage dialog
 * and keeps what the dialog returns, and GetData hands that back, null until DisplayDialog has
 * run.
 */
using System.IO;
using System.Windows.Forms;

namespace MCPlugIn
{
    public static class PlugInControl
    {
        public static void Start(string[] data) { datain = data; }
        public static string GetVersion() { return "1.0"; }
        public static string GetDescription() { return "Image from World File"; }

        static string[] datain, dataout;

        public static void DisplayDialog()
        {
            using (FormImage f = new FormImage())
            {
                if (datain != null) f.SetPlugInData(datain);
                f.ShowDialog();
                dataout = f.GetPlugInData();
            }
        }

        public static string[] GetData() { return dataout; }
    }
}
