/*
 * Renders any FrameworkElement into a bitmap of a requested pixel size by painting it through a
 * VisualBrush into a DrawingVisual.
 */
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Visualizator
{
    public class VisualUtility
    {
        public static BitmapSource CreateBitmapFromVisual
        (int width, int height, int dpi, FrameworkElement source)
        {
            // This offsets the DPI difference. At 72 dpi an 800-pixel bitmap spans 1066.7 DIPs, so
            // for an 800×600 element the rectangle is 1066.7×800 DIPs with scale 1, which fills
            // the bitmap exactly.
            double scale = dpi / 96.0;
            var sourceSize = source.RenderSize;
            var renderBitmap = new RenderTargetBitmap
                (width, height, dpi, dpi, PixelFormats.Pbgra32);
            var sourceBrush = new VisualBrush(source);
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // Stretches the element to the requested size when width or height differ from its
                // rendered size.
                context.PushTransform(new ScaleTransform(width / sourceSize.Width, height / sourceSize.Height));
                context.DrawRectangle(sourceBrush, null, new Rect(new Point(0, 0), new Point(sourceSize.Width / scale, sourceSize.Height / scale)));
            }
            renderBitmap.Render(visual);
            return renderBitmap;
        }
    }
}
