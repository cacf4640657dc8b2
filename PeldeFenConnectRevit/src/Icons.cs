using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeldeFen.Connect.Revit
{
    internal static class Icons
    {
        // N-vormig uitroepteken (zelfde vorm als de peldeFen-logo's), tinten ongewijzigd.
        private const string NPath = "M0,0 L100,90.8 L100,124.7 L0,33.9 Z M0,47.2 L23.2,67.8 L23.2,110.2 L0,125.9 Z M77.5,15.3 L100,0 L100,77.5 L77.5,58.1 Z";
        private const double NWidth = 100.0, NHeight = 125.9;

        public static BitmapSource Publish(int size, bool dark = false)
        {
            // Draws a rounded navy square with the N shape centred on it. The dark variant adds a
            // border so the square stands out on a dark toolbar.
            return Draw(size, (dc, s) =>
            {
                // Fullbleed vierkant; bij 16-20px iets minder rond (16px-raampje voldoende herkenbaar).
                double radius = s * (s <= 20 ? 0.14 : 0.22);
                // The border is at least 1 px and otherwise s/16, so 2 px at 32.
                Pen border = dark ? new Pen(Frozen(new SolidColorBrush(DarkEdge)), Math.Max(1, s / 16)) : null;
                if (border != null) border.Freeze();
                // Insets the square by half the stroke width so the border is not clipped at the
                // bitmap edge. Without a border b is 0 and the square fills the icon.
                double b = border == null ? 0 : border.Thickness / 2;
                dc.DrawRoundedRectangle(Frozen(new SolidColorBrush(Navy)), border,
                    new Rect(b, b, s - 2 * b, s - 2 * b), radius, radius);
                // The N is 74% of the icon height up to 20 px and 57% above that, and its width
                // keeps the path's 100:125.9 ratio. At s = 32 this gives NH 18.24, scale ≈ 0.145,
                // NW ≈ 14.5 and an offset of about (8.76, 6.88).
                double NH = s * (s <= 20 ? 0.74 : 0.57), scale = NH / NHeight, NW = NWidth * scale;
                Geometry g = Geometry.Parse(NPath).Clone();   // pas niet te bevriezen; eigen transform toekennen
                g.Transform = new MatrixTransform(scale, 0, 0, scale, (s - NW) / 2, (s - NH) / 2);
                g.Freeze();
                var grad = new LinearGradientBrush(NTop, NBottom, new Point(0, 0), new Point(1, 1));
                dc.DrawGeometry(Frozen(grad), null, g);
            });
        }

        public static BitmapSource Settings(int size, bool dark = false)
        {
            // Drie schuiven met een knop, in de kleur van de tekst.
            return Draw(size, (dc, s) =>
            {
                var ink = Frozen(new SolidColorBrush(dark ? DarkInk : Navy));
                var line = new Pen(ink, Math.Max(1.5, s * 0.12)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                for (int i = 0; i < 3; i++)
                {
                    // Places the sliders at 25%, 50% and 75% of the height.
                    double y = s * (0.25 + i * 0.25);
                    dc.DrawLine(line, new Point(s * 0.12, y), new Point(s * 0.88, y));
                    // Elke schuif een eigen standpunt: boven en onder links, midden rechts
                    double knobX = s * (i == 1 ? 0.65 : 0.35);
                    dc.DrawEllipse(dark ? Frozen(new SolidColorBrush(DarkKnob)) : Brushes.White,
                        new Pen(ink, Math.Max(1, s * 0.08)), new Point(knobX, y), s * 0.1, s * 0.1);
                }
            });
        }

        private static readonly Color Navy = Color.FromRgb(0x00, 0x10, 0x3B);
        private static readonly Color NTop = Color.FromRgb(0x14, 0xDC, 0xC4);
        private static readonly Color NBottom = Color.FromRgb(0x00, 0xA8, 0x92);
        // Tinten voor de donkere werkbalk (contrast, dezelfde kleuren)
        private static readonly Color DarkEdge = Color.FromRgb(0x5A, 0x6B, 0x8C);
        private static readonly Color DarkInk = Color.FromRgb(0xD6, 0xDC, 0xE6);
        private static readonly Color DarkKnob = Color.FromRgb(0x3B, 0x3B, 0x40);

        /// <summary>
        /// Freezes the object and returns the same instance, so it can be created and frozen in a
        /// single expression.
        /// </summary>
        private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

        private static BitmapSource Draw(int size, Action<DrawingContext, double> paint)
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen()) paint(dc, size);
            // Vier maal de kopmaat, dan tekent Revit niet verzacht (het pictogram verschijnt al eerder scherp)
            var bmp = new RenderTargetBitmap(size * 4, size * 4, 96 * 4, 96 * 4, PixelFormats.Pbgra32);
            bmp.Render(v);
            bmp.Freeze();
            return bmp;
        }
    }
}
