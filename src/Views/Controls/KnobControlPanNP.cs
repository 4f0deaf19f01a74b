/*
 * A square WPF dial keeps an integer Value between Minimum and Maximum and draws zero as a neutral
 * tick on a 270-degree ring. Mouse drag, wheel and key handlers are registered in the constructor,
 * and each works out a target and passes it through Clamp, which writes Value. The Value callback
 * then raises ValueChanged and asks for a redraw. OnRender paints the body, the background ring,
 * an arc from zero to the value, the neutral tick, the pointer and a dashed focus outline. Pens
 * are built lazily and discarded whenever the size or a visual property changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvreRia.Views.Controls
{
    /// <summary>
    /// Static helpers for converting degrees to radians and for shifting colour channels.
    /// </summary>
    public static class KnobUtils
    {
        /// <summary>
        /// Example: 90 degrees gives π/2, about 1.5708.
        /// </summary>
        public static double ToRadian(double degree) => degree * Math.PI / 180.0;
        public static float  ToRadian(float  degree) => (float)(degree * Math.PI / 180.0);

        /// <summary>
        /// Adds the amount to R, G and B, each capped at 255, and returns an opaque colour.
        /// Example: (200,100,50) plus 80 gives (255,180,130).
        /// </summary>
        public static Color LightenColor(Color color, int amount) =>
            Color.FromRgb((byte)Math.Min(255, color.R + amount),
                          (byte)Math.Min(255, color.G + amount),
                          (byte)Math.Min(255, color.B + amount));

        /// <summary>
        /// Subtracts the amount from each channel, floored at 0. Example: (30,100,200) minus 55
        /// gives (0,45,145).
        /// </summary>
        public static Color DarkenColor(Color color, int amount) =>
            Color.FromRgb((byte)Math.Max(0,   color.R - amount),
                          (byte)Math.Max(0,   color.G - amount),
                          (byte)Math.Max(0,   color.B - amount));
    }

    /// <summary>
    /// Bipolar knob control for left/right balance. Value is in the range [Minimum, Maximum]
    /// with 0 at the 12 o'clock position. Positive values (imbalance to the right channel)
    /// are drawn with <see cref="PanRightColor"/> (orange), negative values with
    /// <see cref="PanLeftColor"/> (blue).
    ///
    /// Supports mouse drag, mouse wheel, arrow keys, PageUp/PageDown, Home/End,
    /// double-click reset and a focus indicator.
    ///
    /// The arc is drawn with two solid colors; there is no animation.
    /// </summary>
    public class KnobControlPanNP : UserControl
    {
        // ---------------- Dependency properties ----------------

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(int), typeof(KnobControlPanNP),
                new PropertyMetadata(-50, OnVisualChanged));

        /// <summary>
        /// Changing either limit only redraws; Value stays as it is until an input passes through
        /// Clamp.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(int), typeof(KnobControlPanNP),
                new PropertyMetadata(50, OnVisualChanged));

        /// <summary>
        /// Binds two-way by default, so a binding on Value carries user changes back to its source
        /// without setting Mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(KnobControlPanNP),
                new FrameworkPropertyMetadata(0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged));

        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register("SmallChange", typeof(int), typeof(KnobControlPanNP),
                new PropertyMetadata(1));

        public static readonly DependencyProperty LargeChangeProperty =
            DependencyProperty.Register("LargeChange", typeof(int), typeof(KnobControlPanNP),
                new PropertyMetadata(5));

        /// <summary>
        /// Multiplies the pixel distance of a drag; at 1.0 one pixel is one unit, and at 0.5 two
        /// pixels are needed per unit.
        /// </summary>
        public static readonly DependencyProperty MouseSensitivityProperty =
            DependencyProperty.Register("MouseSensitivity", typeof(double), typeof(KnobControlPanNP),
                new PropertyMetadata(1.0));

        /// <summary>
        /// The number of wheel notches needed to cross the whole range, used as a divisor in
        /// OnMouseWheel.
        /// </summary>
        public static readonly DependencyProperty MouseWheelBarPartitionsProperty =
            DependencyProperty.Register("MouseWheelBarPartitions", typeof(int), typeof(KnobControlPanNP),
                new PropertyMetadata(10));

        public static readonly DependencyProperty KnobBackColorProperty =
            DependencyProperty.Register("KnobBackColor", typeof(Color), typeof(KnobControlPanNP),
                new PropertyMetadata(Colors.LightGray, OnVisualChanged));

        public static readonly DependencyProperty PointerColorProperty =
            DependencyProperty.Register("PointerColor", typeof(Color), typeof(KnobControlPanNP),
                new PropertyMetadata(Colors.SlateBlue, OnVisualChanged));

        public static readonly DependencyProperty PanLeftColorProperty =
            DependencyProperty.Register("PanLeftColor", typeof(Color), typeof(KnobControlPanNP),
                new PropertyMetadata(Colors.DodgerBlue, OnVisualChanged));

        public static readonly DependencyProperty PanRightColorProperty =
            DependencyProperty.Register("PanRightColor", typeof(Color), typeof(KnobControlPanNP),
                new PropertyMetadata(Colors.OrangeRed, OnVisualChanged));

        public static readonly DependencyProperty RingThicknessProperty =
            DependencyProperty.Register("RingThickness", typeof(double), typeof(KnobControlPanNP),
                new PropertyMetadata(3.0, OnVisualChanged));

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            // SetCurrentValue changes the value without replacing an existing binding with a local
            // value.
            set { SetCurrentValue(ValueProperty, value); }
        }

        public int SmallChange
        {
            get { return (int)GetValue(SmallChangeProperty); }
            set { SetValue(SmallChangeProperty, value); }
        }

        public int LargeChange
        {
            get { return (int)GetValue(LargeChangeProperty); }
            set { SetValue(LargeChangeProperty, value); }
        }

        public double MouseSensitivity
        {
            get { return (double)GetValue(MouseSensitivityProperty); }
            set { SetValue(MouseSensitivityProperty, value); }
        }

        public int MouseWheelBarPartitions
        {
            get { return (int)GetValue(MouseWheelBarPartitionsProperty); }
            set { SetValue(MouseWheelBarPartitionsProperty, value); }
        }

        public Color KnobBackColor
        {
            get { return (Color)GetValue(KnobBackColorProperty); }
            set { SetValue(KnobBackColorProperty, value); }
        }

        public Color PointerColor
        {
            get { return (Color)GetValue(PointerColorProperty); }
            set { SetValue(PointerColorProperty, value); }
        }

        public Color PanLeftColor
        {
            get { return (Color)GetValue(PanLeftColorProperty); }
            set { SetValue(PanLeftColorProperty, value); }
        }

        public Color PanRightColor
        {
            get { return (Color)GetValue(PanRightColorProperty); }
            set { SetValue(PanRightColorProperty, value); }
        }

        public double RingThickness
        {
            get { return (double)GetValue(RingThicknessProperty); }
            set { SetValue(RingThicknessProperty, value); }
        }

        /// <summary>
        /// Raised from the property callback, so it fires for changes from bindings and code as
        /// well as from user input.
        /// </summary>
        public event EventHandler<int> ValueChanged;

        // Arc geometry: the sweep starts at 135 degrees and covers 270 degrees
        // (in WPF coordinates the middle of the sweep is at 12 o'clock).
        private const float StartAngle = 135f;
        private const float EndAngle   = 405f; // 135 + 270
        /// <summary>
        /// The angle mapping uses only StartAngle and TotalSweep, scaling values linearly across
        /// the sweep.
        /// </summary>
        private const float TotalSweep = 270f; // EndAngle - StartAngle

        /// <summary>
        /// Gates wheel and keyboard input and decides whether the focus outline is drawn.
        /// </summary>
        private bool _isFocused;
        private bool _isDragging;
        /// <summary>
        /// Drag deltas are measured from one move event to the next, not from where the drag began.
        /// </summary>
        private Point _lastMouse;
        /// <summary>
        /// Holds the fractional remainder of drag movement, so slow or finely scaled drags still
        /// add up to whole steps.
        /// </summary>
        private double _dragAccum;

        // Cached pens/brushes
        private Pen _penRingBack;
        /// <summary>
        /// Each pen bakes in a colour and a thickness, so all pens must be rebuilt when either of
        /// these changes.
        /// </summary>
        private Pen _penRingLeft;
        private Pen _penRingRight;
        private Pen _penPointer;
        private Pen _penCenterMark;
        private Pen _penFocus;

        public KnobControlPanNP()
        {
            Focusable = true;
            GotFocus  += (_, _) => { _isFocused = true;  InvalidateVisual(); };
            // Losing focus also clears the drag flag, which stops any drag in progress, and gives
            // back the mouse capture and cursor the drag took.
            LostFocus += (_, _) =>
            {
                _isFocused = false;
                if (_isDragging) { ReleaseMouseCapture(); Cursor = Cursors.Arrow; }
                _isDragging = false;
                InvalidateVisual();
            };
            SizeChanged += (_, _) =>
            {
                // The width follows the height so the circle fits, or the height the width when no
                // Height is set. The pens are dropped because the pointer pen's width depends on
                // ActualWidth.
                if (double.IsNaN(Height)) Height = ActualWidth; else Width = Height; // keep square
                InvalidatePens();
                InvalidateVisual();
            };

            // Passing true makes these handlers run even when a child element has already marked
            // the event as handled.
            AddHandler(MouseDownEvent,         new MouseButtonEventHandler(OnMouseDown),       true);
            AddHandler(MouseUpEvent,           new MouseButtonEventHandler(OnMouseUp),         true);
            AddHandler(MouseMoveEvent,         new MouseEventHandler(OnMouseMove),             true);
            AddHandler(MouseWheelEvent,        new MouseWheelEventHandler(OnMouseWheel),       true);
            AddHandler(KeyDownEvent,           new KeyEventHandler(OnKeyDown),                 true);
            AddHandler(MouseDoubleClickEvent,  new MouseButtonEventHandler(OnMouseDoubleClick),true);
        }

        /// <summary>
        /// Shared callback for limits, colours and thickness: it drops the cached pens so the next
        /// render builds them with the current values.
        /// </summary>
        private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            KnobControlPanNP c = (KnobControlPanNP)d;
            c.InvalidatePens();
            c.InvalidateVisual();
        }

        /// <summary>
        /// The pens are left as they are because Value only changes geometry and which pen is
        /// chosen.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            KnobControlPanNP c = (KnobControlPanNP)d;
            c.ValueChanged?.Invoke(c, (int)e.NewValue);
            c.InvalidateVisual();
        }

        /// <summary>
        /// Only a press inside the knob disk, not on the ring, starts a drag, and any mouse button
        /// can start it. Capturing the mouse keeps move and release events arriving after the
        /// pointer leaves the control.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsPointInKnob(e.GetPosition(this))) return;
            _isDragging = true;
            _lastMouse = e.GetPosition(this);
            _dragAccum = 0;
            if (!_isFocused) { Focus(); _isFocused = true; }
            CaptureMouse();
            Cursor = Cursors.Hand;
            e.Handled = true;
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            ReleaseMouseCapture();
            _isDragging = false;
            Cursor = Cursors.Arrow;
            e.Handled = true;
        }

        /// <summary>
        /// The dominant axis wins: moving right or up increases the value. Example: dx=1 and dy=-4
        /// give a delta of +4; dx=3 and dy=-1 give +3.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || !_isDragging) return;

            Point p = e.GetPosition(this);
            double dx = p.X - _lastMouse.X;
            double dy = p.Y - _lastMouse.Y;
            double delta = Math.Abs(dx) >= Math.Abs(dy) ? dx : (-dy);

            delta *= MouseSensitivity;
            _dragAccum += delta;

            // Math.Round uses banker's rounding, so an accumulator of exactly 0.5 rounds to 0.
            // Example: at sensitivity 0.3, two one-pixel moves give 0.6, which steps by 1 and
            // leaves -0.4.
            int step = (int)Math.Round(_dragAccum);
            if (step != 0)
            {
                Clamp(Value + step);
                _dragAccum -= step;
            }
            _lastMouse = p;
            e.Handled = true;
        }

        /// <summary>
        /// Wheel input needs focus, so an unfocused dial ignores the wheel until it is clicked or
        /// tabbed to.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_isFocused) return;
            // Evaluated left to right in integers. Example: a Delta of 120, a range of 100 and 10
            // partitions give 1*100/10 = 10. A Delta below 120 gives 0, so that event has no
            // effect.
            int step = (e.Delta / Mouse.MouseWheelDeltaForOneLine) * (Maximum - Minimum) / MouseWheelBarPartitions;
            Clamp(Value + step);
            e.Handled = true;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!_isFocused) return;
            // Only the keys used here are marked handled, so other keys such as Tab keep routing
            // normally.
            bool handled = true;
            switch (e.Key)
            {
                case Key.Right:
                case Key.Up:
                    Clamp(Value + SmallChange);
                    break;
                case Key.Left:
                case Key.Down:
                    Clamp(Value - SmallChange);
                    break;
                case Key.PageUp:
                    Clamp(Value + LargeChange);
                    break;
                case Key.PageDown:
                    Clamp(Value - LargeChange);
                    break;
                // Home jumps to Minimum and End jumps to Maximum, whatever the sign of either
                // limit.
                case Key.Home:
                    Clamp(Minimum);
                    break;
                case Key.End:
                    Clamp(Maximum);
                    break;
                default:
                    handled = false;
                    break;
            }
            if (handled) e.Handled = true;
        }

        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The first press of the double-click has already started a drag, so the reset lands
            // after any small drag movement.
            if (e.ChangedButton != MouseButton.Left) return;
            if (!IsPointInKnob(e.GetPosition(this))) return;
            // Double-click resets to 0 dB (balance in the middle).
            Value = 0;
            e.Handled = true;
        }

        /// <summary>
        /// Example: with limits -50 and 50, 57 becomes 50. If Minimum is above Maximum, the result
        /// is always Minimum.
        /// </summary>
        private void Clamp(int v) => Value = Math.Max(Minimum, Math.Min(Maximum, v));

        // ---------------- Rendering ----------------

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Skips drawing until layout has given the control a size.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            Point center = new Point(ActualWidth / 2.0, ActualHeight / 2.0);
            double r = KnobRadius();

            // Later draws paint over earlier ones, so the body comes first and the pointer and
            // focus outline go on top.
            DrawKnob(dc, center, r);
            DrawRingBack(dc, center, r);
            DrawPanArc(dc, center, r);
            DrawCenterMark(dc, center, r);
            DrawPointerLine(dc, center, r);

            if (_isFocused) DrawFocus(dc, center, r);
        }

        /// <summary>
        /// The gradient runs from a lighter top-left to a darker bottom-right. A new frozen brush
        /// is made on every render because it depends on KnobBackColor.
        /// </summary>
        private void DrawKnob(DrawingContext dc, Point center, double r)
        {
            // Subtle gradient fill
            LinearGradientBrush body = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint   = new Point(1, 1)
            };
            body.GradientStops = new GradientStopCollection
            {
                new GradientStop(Lighten(KnobBackColor, 55), 0.0),
                new GradientStop(KnobBackColor, 0.5),
                new GradientStop(Darken(KnobBackColor, 55), 1.0)
            };
            body.Freeze();
            dc.DrawEllipse(body, null, center, r, r);
        }

        private void DrawRingBack(DrawingContext dc, Point center, double r)
        {
            EnsurePens();
            // The ring's centre line sits half a stroke plus one pixel outside the knob, so the
            // inner edge of the stroke clears the body by one pixel.
            double rr = r + RingThickness / 2 + 1;
            dc.DrawEllipse(null, _penRingBack, center, rr, rr);
        }

        private void DrawPanArc(DrawingContext dc, Point center, double r)
        {
            // At zero the arc would have no length, so nothing is drawn.
            if (Value == 0) return;

            EnsurePens();
            double rr = r + RingThickness / 2 + 1;

            double neutralAngle = NeutralAngle();
            double valueAngle   = ValueToAngle(Value);

            // The angles are sorted so the arc always runs clockwise from the smaller angle.
            // Example: with limits -50 and 50, neutral is 270 and a Value of 25 gives 337.5, so
            // the arc runs from 270 to 337.5.
            double from = Math.Min(neutralAngle, valueAngle);
            double to   = Math.Max(neutralAngle, valueAngle);

            double fromRad = Rad(from);
            double toRad   = Rad(to);

            // Two-point arc
            Point a = new Point(center.X + rr * Math.Cos(fromRad), center.Y + rr * Math.Sin(fromRad));
            Point b = new Point(center.X + rr * Math.Cos(toRad),   center.Y + rr * Math.Sin(toRad));

            var fig = new PathFigure { StartPoint = a };
            // The sweep is at most 270 degrees, so a large arc is needed only on long spans.
            // Example: with limits -10 and 90, neutral is 162 and a Value of 90 gives 405, a span
            // of 243.
            fig.Segments.Add(new ArcSegment
            {
                Point = b,
                Size  = new Size(rr, rr),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = (to - from) > 180
            });
            var geom = new PathGeometry();
            geom.Figures.Add(fig);

            Pen pen = Value < 0 ? _penRingLeft : _penRingRight;
            dc.DrawGeometry(null, pen, geom);
        }

        private void DrawCenterMark(DrawingContext dc, Point center, double r)
        {
            EnsurePens();
            double rad = Rad(NeutralAngle());
            double rr  = r + RingThickness / 2 + 1;
            // The tick runs from inside the ring to one pixel past its outer edge, so it crosses
            // the ring at the neutral angle. With asymmetric limits that angle is not at the top.
            double rr2 = rr + RingThickness + 1;

            Point a = new Point(center.X + (rr - RingThickness) * Math.Cos(rad),
                                center.Y + (rr - RingThickness) * Math.Sin(rad));
            Point b = new Point(center.X + rr2 * Math.Cos(rad),
                                center.Y + rr2 * Math.Sin(rad));
            dc.DrawLine(_penCenterMark, a, b);
        }

        private void DrawPointerLine(DrawingContext dc, Point center, double r)
        {
            EnsurePens();
            double rad = Rad(ValueToAngle(Value));

            // The pointer runs from 15% to 82% of the radius, leaving an empty hub in the middle
            // and a gap before the edge.
            double innerR = r * 0.15;
            double outerR = r * 0.82;

            Point a = new Point(center.X + innerR * Math.Cos(rad), center.Y + innerR * Math.Sin(rad));
            Point b = new Point(center.X + outerR * Math.Cos(rad), center.Y + outerR * Math.Sin(rad));
            dc.DrawLine(_penPointer, a, b);
        }

        private void DrawFocus(DrawingContext dc, Point center, double r)
        {
            EnsurePens();
            // The dashed outline follows the edge of the knob body, inside the ring.
            dc.DrawEllipse(null, _penFocus, center, r, r);
        }

        // ---------------- Geometry ----------------

        private double KnobRadius()
        {
            // Keep some margin so the ring+pointer doesn't clip inside of the control
            double margin = (RingThickness / 2.0) + 6;
            // Example: with a width of 60 and a thickness of 3, the margin is 7.5 and r is 22.5.
            // The tick then reaches 28, inside the half-width of 30. The radius never drops below
            // 4.
            return Math.Max(4, (ActualWidth / 2.0) - margin);
        }

        private double NeutralAngle()
        {
            int range = Maximum - Minimum;
            // With an empty range, zero is drawn at the middle of the sweep.
            if (range == 0) return StartAngle + TotalSweep / 2.0;
            return StartAngle + ((0 - Minimum) / (double)range) * TotalSweep;
        }

        private double ValueToAngle(int v)
        {
            int range = Maximum - Minimum;
            // With an empty range every value maps to the start of the sweep.
            if (range == 0) return StartAngle;
            return StartAngle + ((v - Minimum) / (double)range) * TotalSweep;
        }

        private static double Rad(double deg) => deg * Math.PI / 180.0;

        private bool IsPointInKnob(Point p)
        {
            Point center = new Point(ActualWidth / 2.0, ActualHeight / 2.0);
            double r = KnobRadius();
            double dx = p.X - center.X, dy = p.Y - center.Y;
            // Compares squared distances so no square root is needed. The ring area counts as
            // outside the knob.
            return (dx * dx + dy * dy) <= r * r;
        }

        // ---------------- Pen/brush cache ----------------

        private void EnsurePens()
        {
            // All pens are built together and cleared together, so checking one of them is enough
            // to tell whether the cache is filled.
            if (_penRingBack != null) return;
            // Ring slot (the full range background) — neutral, low contrast
            _penRingBack = Frozen(new Pen(SolidBrush(Color.FromArgb(60, 180, 180, 180)),
                                           RingThickness));
            _penRingLeft = Frozen(new Pen(SolidBrush(PanLeftColor), RingThickness)
            {
                StartLineCap   = PenLineCap.Round,
                EndLineCap     = PenLineCap.Round
            });
            _penRingRight = Frozen(new Pen(SolidBrush(PanRightColor), RingThickness)
            {
                StartLineCap   = PenLineCap.Round,
                EndLineCap     = PenLineCap.Round
            });
            // The pointer width scales with the control. Example: a width of 60 gives a 3-pixel
            // stroke, and the stroke never goes below 1.5.
            double pointerW = Math.Max(1.5, ActualWidth / 20.0);
            _penPointer = Frozen(new Pen(SolidBrush(PointerColor), pointerW)
            {
                StartLineCap   = PenLineCap.Round,
                EndLineCap     = PenLineCap.Round
            });
            _penCenterMark = Frozen(new Pen(SolidBrush(Color.FromArgb(200, 220, 220, 220)), 1.5)
            {
                StartLineCap   = PenLineCap.Round,
                EndLineCap     = PenLineCap.Round
            });
            _penFocus = Frozen(new Pen(new SolidColorBrush(Colors.Gray) { Opacity = 0.6 }, 1)
            {
                DashStyle = DashStyles.Dash
            });
            _penFocus.Freeze();
        }

        private void InvalidatePens()
        {
            // Clearing the pens makes the next EnsurePens call rebuild all of them from the
            // current properties.
            _penRingBack = _penRingLeft = _penRingRight = null;
            _penPointer = _penCenterMark = _penFocus = null;
        }

        private Color ProgressRingColorFromValue()
        {
            // Makes the same choice of colour as the pen selection in DrawPanArc.
            return Value < 0 ? PanLeftColor : PanRightColor;
        }

        private static SolidColorBrush SolidBrush(Color c)
        {
            // A frozen brush cannot change and can be shared across renders.
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static Pen Frozen(Pen p)
        {
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Same clamped channel shift as KnobUtils. Example: LightGray (211,211,211) plus 55 gives
        /// white.
        /// </summary>
        private static Color Lighten(Color c, int a) =>
            Color.FromRgb(
                (byte)Math.Min(255, c.R + a),
                (byte)Math.Min(255, c.G + a),
                (byte)Math.Min(255, c.B + a));

        /// <summary>
        /// Example: LightGray minus 55 gives (156,156,156), the dark end of the body gradient.
        /// </summary>
        private static Color Darken(Color c, int a) =>
            Color.FromRgb((byte)Math.Max(0, c.R - a),
                          (byte)Math.Max(0, c.G - a),
                          (byte)Math.Max(0, c.B - a));
    }
}
