/*
 * A WPF control that lays out its Text with FormattedText, turns the glyphs into geometry,
 * rasterizes them at three times device resolution, averages each 3×3 block into one pixel, and
 * draws that bitmap over its bounds. MeasureOverride and OnRender both build text through Format,
 * so sizing and drawing share the same wrapping, trimming and line settings. The downsampled
 * bitmap is kept with a string key joining the rendering inputs and rebuilt only when that key
 * changes. An automation peer reports Text as the element name, and a Button subclass wraps string
 * content in the control.
 */
#pragma warning disable 0618
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenroRio
{
    /// <summary>
    /// Smooth text. Renders the text as grayscale geometry at supersampled resolution, downsamples it,
    /// then draws it at the target pixel bounds.
    /// </summary>
    public class SmoothText : System.Windows.Controls.Control
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(SmoothText),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure |
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TextWrappingProperty =
            TextBlock.TextWrappingProperty.AddOwner(typeof(SmoothText),
                new FrameworkPropertyMetadata(TextWrapping.NoWrap,
                    FrameworkPropertyMetadataOptions.AffectsMeasure |
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TextTrimmingProperty =
            TextBlock.TextTrimmingProperty.AddOwner(typeof(SmoothText),
                new FrameworkPropertyMetadata(TextTrimming.None,
                    FrameworkPropertyMetadataOptions.AffectsMeasure |
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Unlike the other properties here, alignment only requests a re-render, not a re-measure.
        /// </summary>
        public static readonly DependencyProperty TextAlignmentProperty =
            TextBlock.TextAlignmentProperty.AddOwner(typeof(SmoothText),
                new FrameworkPropertyMetadata(TextAlignment.Left,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// NaN is the default and means Format leaves FormattedText's own line height in place.
        /// </summary>
        public static readonly DependencyProperty LineHeightProperty =
            TextBlock.LineHeightProperty.AddOwner(typeof(SmoothText),
                new FrameworkPropertyMetadata(double.NaN,
                    FrameworkPropertyMetadataOptions.AffectsMeasure |
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        public TextTrimming TextTrimming
        {
            get { return (TextTrimming)GetValue(TextTrimmingProperty); }
            set { SetValue(TextTrimmingProperty, value); }
        }

        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        public double LineHeight
        {
            get { return (double)GetValue(LineHeightProperty); }
            set { SetValue(LineHeightProperty, value); }
        }

        /// <summary>
        /// Plain CLR properties: assigning them triggers no measure or render pass by itself.
        /// </summary>
        public LineStackingStrategy LineStackingStrategy { get; set; }
        public TextDecorationCollection TextDecorations { get; set; }

        /// <summary>
        /// Frozen downsampled bitmap paired with cachedKey, the key it was built for; both stay
        /// null until the first render with non-empty text and a positive size.
        /// </summary>
        private BitmapSource cached;
        private string cachedKey;

        public SmoothText()
        {
            // Display-only text, so it is never a keyboard focus or tab stop.
            Focusable = false;
            IsTabStop = false;
        }

        private System.Windows.Media.FormattedText Format(double width)
        {
            var ft = new System.Windows.Media.FormattedText(
                Text ?? "", System.Globalization.CultureInfo.GetCultureInfo("th-TH"), FlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize, Foreground ?? System.Windows.Media.Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // An infinite width (unconstrained measure) leaves MaxTextWidth unset so lines keep
            // their natural length; otherwise horizontal padding is removed and the result clamped
            // to 1, e.g. width 10 with padding 6+6 gives 1.
            if (!double.IsInfinity(width))
                ft.MaxTextWidth = Math.Max(1, width - Padding.Left - Padding.Right);
            ft.TextAlignment = TextAlignment;
            ft.Trimming = TextTrimming;
            // NoWrap is enforced as a single line, so overflow is handled by Trimming instead of
            // wrapping.
            if (TextWrapping == TextWrapping.NoWrap) ft.MaxLineCount = 1;
            if (!double.IsNaN(LineHeight)) ft.LineHeight = LineHeight;
            if (TextDecorations != null) ft.SetTextDecorations(TextDecorations);
            return ft;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var ft = Format(constraint.Width);
            // Width is capped by the constraint but height is not; e.g. text 52.3 wide with
            // padding 4+4 under a 200 constraint measures 53 + 8 = 61.
            return new Size(Math.Min(constraint.Width,
                Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + Padding.Left + Padding.Right),
                Math.Ceiling(ft.Height) + Padding.Top + Padding.Bottom);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Returning here draws nothing and keeps any existing cache.
            if (string.IsNullOrEmpty(Text) || ActualWidth <= 0 || ActualHeight <= 0) return;
            var dpi = VisualTreeHelper.GetDpi(this);
            double dpiScale = dpi.PixelsPerDip;
            // At 1.5 pixels per DIP this is 4.5, so the supersampled bitmap runs at 96 × 4.5 = 432
            // DPI.
            double scale = 3 * dpiScale;
            // ActualWidth and ActualHeight are included because they set both the wrap width and
            // the bitmap size; decorations enter only by location.
            string key = dpiScale + "|" + Text + "|" + FontFamily.Source + "|" + FontSize + "|" + FontWeight + "|" +
                Foreground + "|" + ActualWidth + "|" + ActualHeight + "|" + Padding + "|" + TextTrimming + "|" +
                TextWrapping + "|" + LineHeight + "|" + TextAlignment + "|" + FontStyle + "|" + FontStretch + "|" + FlowDirection + "|" +
                (TextDecorations == null ? "" : string.Join(",", TextDecorations.Select(d => d.Location)));
            if (cached == null || key != cachedKey)
            {
                var ft = Format(ActualWidth);
                // The origin is the padding's top-left, so padding is baked into the bitmap rather
                // than applied when drawing.
                var geom = ft.BuildGeometry(new Point(Padding.Left, Padding.Top));
                var dv = new DrawingVisual();
                using (var d = dv.RenderOpen()) d.DrawGeometry(Foreground, null, geom);
                // Device-pixel size, at least 1; e.g. ActualWidth 100.2 at 1.25 pixels per DIP
                // gives 125.25, rounded up to 126.
                int w = Math.Max(1, (int)Math.Ceiling(ActualWidth * dpiScale));
                int h = Math.Max(1, (int)Math.Ceiling(ActualHeight * dpiScale));
                // DPI of 96 × scale makes one DIP span 3 × dpiScale pixels, so DIP geometry fills
                // the w*3 by h*3 surface.
                var bmp = new RenderTargetBitmap(w * 3, h * 3, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                bmp.Render(dv);
                // 3×3 coverage average = anti-aliasing. These are pre-multiplied BGRA bytes, so average each byte.
                byte[] px = new byte[(w * 3) * (h * 3) * 4];
                // Stride is w*3 pixels times 4 bytes.
                bmp.CopyPixels(px, w * 12, 0);
                byte[] averaged = new byte[w * h * 4];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int ch = 0; ch < 4; ch++)
                        {
                            int sum = 0;
                            for (int j = 0; j < 3; j++)
                                for (int i = 0; i < 3; i++)
                                    sum += px[((y * 3 + j) * w * 3 + x * 3 + i) * 4 + ch];
                            // Adding 4 rounds to nearest instead of truncating; the largest sum, 9
                            // × 255 = 2295, still yields 255.
                            averaged[(y * w + x) * 4 + ch] = (byte)((sum + 4) / 9);
                        }
                // Created at 96 × dpiScale DPI so its w pixels span exactly ActualWidth DIPs.
                cached = BitmapSource.Create(w, h, 96 * dpiScale, 96 * dpiScale, PixelFormats.Pbgra32, null, averaged, w * 4);
                cached.Freeze();
                cachedKey = key;
            }
            // Nearest-neighbor keeps WPF from adding its own filtering on top of the 3×3 average.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            dc.DrawImage(cached, new Rect(0, 0, ActualWidth, ActualHeight));
        }

        public override string ToString() { return Text; }

        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new SmoothTextPeer(this);
        }
    }

    public class SmoothTextPeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
    {
        public SmoothTextPeer(SmoothText owner) : base(owner) {}

        protected override string GetNameCore()
        {
            // Assistive tools read the raw Text, or an empty name when it is null.
            return ((SmoothText)Owner).Text ?? "";
        }

        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
        {
            return System.Windows.Automation.Peers.AutomationControlType.Text;
        }
    }

    public class SmoothButton : System.Windows.Controls.Button
    {
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            // Assigning Content re-enters this method with a SmoothText, which is not a string and
            // so reaches the base; the base never sees the original string.
            if (newContent is string)
                Content = new SmoothText { Text = (string)newContent };
            else
                base.OnContentChanged(oldContent, newContent);
        }
    }
}
