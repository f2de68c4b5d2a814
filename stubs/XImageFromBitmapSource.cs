/*
 * Stand-in for XImage.FromBitmapSource, a member of PDFsharp's WPF build, which is not served; the
 * core build that the program uses lacks just this member. It encodes the WPF bitmap as PNG and
 * hands it to the core build's XImage.FromStream.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace PdfSharp.Drawing;

public static class XImageFromBitmapSource
{
    extension(XImage)
    {
        public static XImage FromBitmapSource(BitmapSource source)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            // XImage reads the stream when the page is written, so it stays open.
            var stream = new MemoryStream();
            encoder.Save(stream);
            stream.Position = 0;
            return XImage.FromStream(stream);
        }
    }
}
