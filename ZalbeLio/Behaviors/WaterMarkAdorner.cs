using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ZalbeLio.Behaviors
{
    /// <summary>
    /// Draws a dimmed, single-line text over the adorned element without taking its input.
    /// </summary>
    public class WaterMarkAdorner : Adorner
    {
        private readonly string _fontFamily;
        private readonly double _fontSize;
        private readonly Brush _foreground;
        private readonly string _text;

        public WaterMarkAdorner(UIElement element, string text,
            double fontsize, string font, Brush foreground)
            : base(element)
        {
            // Clicks and focus pass through to the adorned element underneath.
            IsHitTestVisible = false;
            Opacity = 0.4;
            _text = text;
            _fontSize = fontsize;
            _fontFamily = font;
            _foreground = foreground;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var textToPaint = new FormattedText(_text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(_fontFamily), _fontSize, _foreground);

            // Text starts 10 px right and 5 px down from the adorned element's top-left, and is
            // never wrapped or clipped.
            drawingContext.DrawText(textToPaint, new Point(10, 5));
        }
    }
}
