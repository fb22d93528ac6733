// Stand-in for Silverlight for Windows Phone (System.Windows.Media, .Imaging, .Shapes, .Input): only what WorldNews uses.
using System;
using System.Buffers.Binary;
using System.Net;
using System.Windows.Media;

namespace System.Windows.Media
{
    /// <summary>
    /// Gives colours, brushes and bitmaps without any drawing: a BitmapImage downloads its bytes
    /// through WebClient when it is constructed and reads its pixel size from the PNG header, and
    /// Color prints as #AARRGGBB.
    /// </summary>
    public struct Color
    {
        public byte A, R, G, B;

        /// <summary>
        /// This is internal here, whereas Silverlight's Color.FromArgb is public, so app code can't
        /// call it.
        /// </summary>
        internal static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            Color c = new Color();
            c.A = a;
            c.R = r;
            c.G = g;
            c.B = b;
            return c;
        }

        public override string ToString()
        {
            return "#" + A.ToString("X2") + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
        }

        public static bool operator ==(Color a, Color b)
        {
            return a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B;
        }

        public static bool operator !=(Color a, Color b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Color && (Color)obj == this;
        }

        public override int GetHashCode()
        {
            return (A << 24) | (R << 16) | (G << 8) | B;
        }
    }

    // The phone's named colours
    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(0xFF, 0x00, 0x00, 0x00); } }
        public static Color Blue { get { return Color.FromArgb(0xFF, 0x00, 0x00, 0xFF); } }
        public static Color Brown { get { return Color.FromArgb(0xFF, 0xA5, 0x2A, 0x2A); } }
        public static Color Cyan { get { return Color.FromArgb(0xFF, 0x00, 0xFF, 0xFF); } }
        public static Color DarkGray { get { return Color.FromArgb(0xFF, 0xA9, 0xA9, 0xA9); } }
        public static Color Gray { get { return Color.FromArgb(0xFF, 0x80, 0x80, 0x80); } }
        public static Color Green { get { return Color.FromArgb(0xFF, 0x00, 0x80, 0x00); } }
        public static Color LightGray { get { return Color.FromArgb(0xFF, 0xD3, 0xD3, 0xD3); } }
        public static Color Magenta { get { return Color.FromArgb(0xFF, 0xFF, 0x00, 0xFF); } }
        public static Color Orange { get { return Color.FromArgb(0xFF, 0xFF, 0xA5, 0x00); } }
        public static Color Purple { get { return Color.FromArgb(0xFF, 0x80, 0x00, 0x80); } }
        public static Color Red { get { return Color.FromArgb(0xFF, 0xFF, 0x00, 0x00); } }
        public static Color White { get { return Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF); } }
        public static Color Yellow { get { return Color.FromArgb(0xFF, 0xFF, 0xFF, 0x00); } }
    }

    public class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public Color Color { get; set; }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }
    }

    public class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    // Fetches its picture through WebClient, so that the proxy setting applies, and takes the PNG's pixel size
    public class BitmapImage : ImageSource
    {
        public Uri UriSource { get; set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        // Raised for the Images that show it once it has its size
        internal event EventHandler Opened;

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
            WebClient client = new WebClient();
            client.DownloadDataCompleted += Downloaded;
            client.DownloadDataAsync(uriSource);
        }

        void Downloaded(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // A failed download leaves the size at zero and raises nothing; this stub has no
                // ImageFailed event.
                return;
            }
            // The PNG's header chunk holds its width and height, big-endian, from byte 16
            PixelWidth = BinaryPrimitives.ReadInt32BigEndian(e.Result.AsSpan(16, 4));
            PixelHeight = BinaryPrimitives.ReadInt32BigEndian(e.Result.AsSpan(20, 4));
            if (Opened != null)
            {
                Opened(this, EventArgs.Empty);
            }
        }
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement
    {
        public Brush Fill { get; set; }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
    }
}
