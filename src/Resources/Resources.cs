using System.Drawing;

namespace SsmsVirtualFolders.Resources
{
    /// <summary>
    /// The add-in's images, embedded in the assembly as Resources/*.png.
    /// </summary>
    internal class Resources
    {
        internal static Bitmap VirtualFolder_Green => GetBitmap("VirtualFolder_Green");
        internal static Bitmap VirtualFolder_Blue => GetBitmap("VirtualFolder_Blue");
        internal static Bitmap VirtualFolder_Red => GetBitmap("VirtualFolder_Red");
        internal static Bitmap VirtualFolder_Orange => GetBitmap("VirtualFolder_Orange");
        internal static Bitmap VirtualFolder_Yellow => GetBitmap("VirtualFolder_Yellow");

        internal static Bitmap GetBitmap(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("SsmsVirtualFolders.Resources." + name + ".png"))
            using (var image = new Bitmap(stream))
            {
                // A copy, so the bitmap does not depend on the stream staying open.
                return new Bitmap(image);
            }
        }
    }
}
