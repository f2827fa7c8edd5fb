// Stand-in for System.Drawing.Text.PrivateFontCollection: libgdiplus lists fonts added from memory
// but cannot draw with them. Built only off Windows. Each font is written to a temporary file and
// added to fontconfig's application fonts, so its family is found by name like an installed one.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Drawing.Text
{
    sealed class PrivateFontCollection
    {
        [DllImport("libfontconfig.so.1")]
        static extern bool FcConfigAppFontAddFile(IntPtr config, string file);

        // The framework's own collection still reads the family names.
        readonly dynamic names = Activator.CreateInstance(typeof(FontCollection).Assembly.GetType("System.Drawing.Text.PrivateFontCollection"));

        public void AddMemoryFont(IntPtr memory, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(memory, bytes, 0, length);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ttf");
            File.WriteAllBytes(file, bytes);
            if (!FcConfigAppFontAddFile(IntPtr.Zero, file)) throw new ArgumentException(file);
            names.AddMemoryFont(memory, length);
        }

        public FontFamily[] Families
        {
            get { return ((IEnumerable<FontFamily>)names.Families).Select(f => f.Name).Distinct().Select(n => new FontFamily(n)).ToArray(); }
        }
    }
}
