// Part of the Office core stand-in: the blank pictures that the Excel, PowerPoint and Word stand-ins export and paste (nothing is drawn).
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.Office.Interop.Excel")]
[assembly: InternalsVisibleTo("Microsoft.Office.Interop.PowerPoint")]
[assembly: InternalsVisibleTo("Microsoft.Office.Interop.Word")]

namespace Microsoft.Office.Core
{
    internal static class Picture
    {
        // An EMF of the given size in points: header and end-of-file records only.
        internal static byte[] Emf(double w, double h)
        {
            var m = new MemoryStream();
            var b = new BinaryWriter(m);
            foreach (var i in new[] { 1, 88, 0, 0, (int)(w * 4 / 3), (int)(h * 4 / 3), 0, 0, (int)(w * 2540 / 72), (int)(h * 2540 / 72), 0x464D4520, 0x10000, 108, 2, 1, 0, 0, 0, 1024, 768, 271, 203, 14, 20, 0, 16, 20 })
                b.Write(i);
            return m.ToArray();
        }

        internal static void Save(string path, string filter, double w, double h)
        {
            if (filter.ToUpper() == "EMF") File.WriteAllBytes(path, Emf(w, h));
            else using (var b = new Bitmap((int)w + 1, (int)h + 1)) b.Save(path, ImageFormat.Png);
        }
    }
}
