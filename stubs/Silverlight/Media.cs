// Stand-in for the Silverlight plug-in runtime: colours, brushes, transforms, bitmaps and a plain renderer
// that draws a Canvas's background and children, an Image's Source stretched to its size, and a
// Rectangle's fill, through translate and scale transforms.
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Shapes;
using StbImageSharp;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    /// <summary>
    /// Only Black and White here; Silverlight's Colors also names many other colours, such as Red
    /// or Transparent.
    /// </summary>
    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
    }

    public abstract class Brush { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }

        public Color Color { get; set; }
    }

    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public abstract class ImageSource { }

    /// <summary>Each transform maps x to x * ScaleX + OffsetX, and y likewise.</summary>
    public abstract class Transform
    {
        internal abstract double[] Matrix { get; }
    }

    public class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }

        internal override double[] Matrix { get { return new[] { 1, 1, X, Y }; } }
    }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double CenterX { get; set; }

        /// <summary>
        /// Scales x alone: this stub has no ScaleY or CenterY, which Silverlight's ScaleTransform
        /// has, so y always keeps factor 1 and offset 0.
        /// </summary>
        internal override double[] Matrix { get { return new[] { ScaleX, 1, CenterX * (1 - ScaleX), 0 }; } }
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>Pixels are ARGB, one int each, row by row.</summary>
    public abstract class BitmapSource : ImageSource
    {
        internal int[] Data = new int[0];

        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }
    }

    public class BitmapImage : BitmapSource
    {
        /// <summary>Decodes JPEG or PNG; anything else throws.</summary>
        public void SetSource(Stream stream)
        {
            ImageResult image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            PixelWidth = image.Width;
            PixelHeight = image.Height;
            Data = new int[image.Width * image.Height];
            // These ints keep straight alpha, whereas Silverlight's WriteableBitmap.Pixels holds
            // premultiplied ARGB, so semi-transparent values differ from Silverlight's.
            for (int i = 0; i < Data.Length; i++)
                Data[i] = image.Data[4 * i + 3] << 24 | image.Data[4 * i] << 16 | image.Data[4 * i + 1] << 8 | image.Data[4 * i + 2];
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int width, int height)
        {
            PixelWidth = width;
            PixelHeight = height;
            Data = new int[width * height];
        }

        public WriteableBitmap(BitmapSource source) : this(source.PixelWidth, source.PixelHeight)
        {
            source.Data.CopyTo(Data, 0);
        }

        /// <summary>The element drawn at its own Width x Height.</summary>
        public WriteableBitmap(UIElement element, Transform transform)
            : this((int)((FrameworkElement)element).Width, (int)((FrameworkElement)element).Height)
        {
            Render(element, transform);
        }

        public int[] Pixels { get { return Data; } }

        public void Render(UIElement element, Transform transform)
        {
            Draw(element, transform == null ? new double[] { 1, 1, 0, 0 } : transform.Matrix);
        }

        /// <summary>
        /// An empty body here; Silverlight's Invalidate requests a redraw of the whole bitmap.
        /// </summary>
        public void Invalidate() { }

        /// <summary>Applies first, then then.</summary>
        private static double[] Compose(double[] first, double[] then)
        {
            return new[] { first[0] * then[0], first[1] * then[1], first[2] * then[0] + then[2], first[3] * then[1] + then[3] };
        }

        private void Draw(UIElement element, double[] matrix)
        {
            if (element.Visibility == Visibility.Collapsed)
                return;
            if (element.RenderTransform != null)
                matrix = Compose(element.RenderTransform.Matrix, matrix);
            // Only a Canvas, an Image or a Rectangle draws anything in this stub; any other
            // element, a Border included, draws nothing, while Silverlight renders it.
            if (element is Canvas canvas)
            {
                if (canvas.Background is SolidColorBrush background)
                    Fill(matrix, canvas.Width, canvas.Height, background.Color, null);
                foreach (UIElement child in canvas.Children.OrderBy(c => (int)(c.GetValue(Canvas.ZIndexProperty) ?? 0)))
                {
                    double left = (double)(child.GetValue(Canvas.LeftProperty) ?? 0.0), top = (double)(child.GetValue(Canvas.TopProperty) ?? 0.0);
                    Draw(child, Compose(new[] { 1, 1, left, top }, matrix));
                }
            }
            else if (element is Image image && image.Source is BitmapSource source)
            {
                // Stretches the source to the full size whatever the Image's Stretch says;
                // Silverlight honours Stretch, which defaults to Uniform.
                Fill(matrix, double.IsNaN(image.Width) ? source.PixelWidth : image.Width,
                    double.IsNaN(image.Height) ? source.PixelHeight : image.Height, default(Color), source);
            }
            else if (element is Rectangle rectangle && rectangle.Fill is SolidColorBrush fill)
            {
                Fill(matrix, rectangle.Width, rectangle.Height, fill.Color, null);
            }
        }

        /// <summary>
        /// Paints each pixel whose centre falls in the element's 0..width x 0..height, mapped through the matrix,
        /// with the colour, or with the source's pixel stretched to that size, blended over what is there.
        /// </summary>
        private void Fill(double[] matrix, double width, double height, Color color, BitmapSource source)
        {
            if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
                return;
            double x0 = matrix[2], x1 = x0 + matrix[0] * width, y0 = matrix[3], y1 = y0 + matrix[1] * height;
            int left = Math.Max(0, (int)Math.Ceiling(Math.Min(x0, x1) - 0.5)), right = Math.Min(PixelWidth, (int)Math.Ceiling(Math.Max(x0, x1) - 0.5));
            int top = Math.Max(0, (int)Math.Ceiling(Math.Min(y0, y1) - 0.5)), bottom = Math.Min(PixelHeight, (int)Math.Ceiling(Math.Max(y0, y1) - 0.5));
            int argb = color.A << 24 | color.R << 16 | color.G << 8 | color.B;
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    if (source != null)
                    {
                        int u = (int)((x + 0.5 - x0) / (x1 - x0) * source.PixelWidth), v = (int)((y + 0.5 - y0) / (y1 - y0) * source.PixelHeight);
                        argb = source.Data[Math.Min(v, source.PixelHeight - 1) * source.PixelWidth + Math.Min(u, source.PixelWidth - 1)];
                    }
                    Data[y * PixelWidth + x] = Blend(Data[y * PixelWidth + x], argb);
                }
        }

        private static int Blend(int under, int over)
        {
            int a = (over >> 24) & 255, b = (under >> 24) & 255;
            if (a == 255 || b == 0)
                return over;
            int outA = a + b * (255 - a) / 255, result = outA << 24;
            for (int shift = 0; shift < 24; shift += 8)
            {
                int top = (over >> shift) & 255, bottom = (under >> shift) & 255;
                result |= (outA == 0 ? 0 : (top * a + bottom * b * (255 - a) / 255) / outA) << shift;
            }
            return result;
        }
    }
}
