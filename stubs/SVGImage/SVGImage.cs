// Stand-in for the SVGImage control package (not served by the package registry).
// It holds only the members PaintMagic calls: it loads an SVG file, lists its shapes and
// their fills, and draws its path and text elements scaled from the viewBox to its own size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using SVGImage.SVG.Shapes;

namespace SVGImage.SVG
{
    public class SVGImage : FrameworkElement
    {
        public SVG? SVG { get; private set; }

        public void SetImage(string filename)
        {
            SVG = new SVG(filename);
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return SVG?.Size ?? new Size();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (SVG is null)
                return;
            Rect box = SVG.ViewBox ?? new Rect(SVG.Size);
            if (box.Width <= 0 || box.Height <= 0)
                return;
            dc.PushTransform(new MatrixTransform(RenderSize.Width / box.Width, 0, 0, RenderSize.Height / box.Height,
                -box.X * RenderSize.Width / box.Width, -box.Y * RenderSize.Height / box.Height));
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Only path and text elements are drawn here and every other element is skipped,
            // whereas the SVGImage package also draws shapes such as rect, circle and polygon.
            foreach (XElement e in SVG.Document.Root!.Descendants())
            {
                if (e.Name.LocalName == "path")
                {
                    Pen? pen = null;
                    Brush? stroke = SVG.Paint(e, "stroke", "none", "stroke-opacity");
                    if (stroke != null)
                        pen = new Pen(stroke, SVG.Number(SVG.Inherited(e, "stroke-width") ?? "1"));
                    dc.DrawGeometry(SVG.Paint(e, "fill", "#000000", "fill-opacity"), pen, Geometry.Parse((string?)e.Attribute("d") ?? ""));
                }
                else if (e.Name.LocalName == "text")
                {
                    FormattedText text = new FormattedText(e.Value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Arial"), SVG.Number(SVG.Inherited(e, "font-size") ?? "16"),
                        SVG.Paint(e, "fill", "#000000", "fill-opacity") ?? Brushes.Transparent, pixelsPerDip);
                    double x = SVG.Number((string?)e.Attribute("x") ?? "0");
                    double y = SVG.Number((string?)e.Attribute("y") ?? "0") - text.Baseline;
                    if (SVG.Inherited(e, "text-anchor") == "middle")
                        x -= text.WidthIncludingTrailingWhitespace / 2;
                    if (SVG.Inherited(e, "dominant-baseline") == "central")
                        y += text.Baseline - text.Height / 2;
                    dc.DrawText(text, new Point(x, y));
                }
            }
            dc.Pop();
        }
    }

    public class SVG
    {
        public string Filename { get; }
        public List<Shape> Elements { get; }
        public Size Size { get; }
        public Rect? ViewBox { get; }
        internal XDocument Document { get; }

        public SVG(string filename)
        {
            Filename = filename;
            Document = XDocument.Load(filename);
            XElement root = Document.Root!;
            Elements = Shape.Load(root);
            string[] box = ((string?)root.Attribute("viewBox") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (box.Length == 4)
                ViewBox = new Rect(Number(box[0]), Number(box[1]), Number(box[2]), Number(box[3]));
            double width = Number((string?)root.Attribute("width") ?? "");
            double height = Number((string?)root.Attribute("height") ?? "");
            Size = (width > 0 && height > 0) ? new Size(width, height) : ViewBox?.Size ?? new Size();
        }

        /// <summary>A length such as "100" or "100px"; 0 where it is no plain number.</summary>
        internal static double Number(string value)
        {
            double.TryParse(value.Trim().Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double number);
            return number;
        }

        /// <summary>An attribute of the element or, where it has none, of the nearest group that sets it.</summary>
        internal static string? Inherited(XElement e, string name)
        {
            return e.AncestorsAndSelf().Select(a => (string?)a.Attribute(name)).FirstOrDefault(v => v != null);
        }

        /// <summary>A brush for a fill or stroke; null for "none" and for paints that are no colour, such as gradients.</summary>
        internal static Brush? Paint(XElement e, string name, string unset, string opacity)
        {
            string value = Inherited(e, name) ?? unset;
            if (value == "none")
                return null;
            Color color;
            try
            {
                color = (Color)ColorConverter.ConvertFromString(value);
            }
            catch (FormatException)
            {
                return null;
            }
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Opacity = Number(Inherited(e, opacity) ?? "1");
            return brush;
        }
    }
}

namespace SVGImage.SVG.Shapes
{
    public class Fill
    {
        public string PaintServerKey { get; }

        public Fill(string paintServerKey)
        {
            PaintServerKey = paintServerKey;
        }
    }

    public class Shape
    {
        public Fill? Fill { get; }

        internal Shape(XElement element)
        {
            string? fill = (string?)element.Attribute("fill");
            if (fill != null && fill != "none")
                Fill = new Fill(fill);
        }

        internal static List<Shape> Load(XElement parent)
        {
            return parent.Elements().Select(e => e.Name.LocalName == "g" ? new Group(e) : new Shape(e)).ToList();
        }
    }

    public class Group : Shape
    {
        public List<Shape> Elements { get; }

        internal Group(XElement element) : base(element)
        {
            Elements = Load(element);
        }
    }
}
