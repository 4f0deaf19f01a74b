/*
 * Implements a circular knob that holds a clamped integer Value and redraws itself whenever a
 * visual dependency property or the value changes. Mouse drag, wheel and arrow or page keys all go
 * through SetProperValue, which clamps to Minimum..Maximum and sets Value; the value callback then
 * raises ValueChanged and invalidates the visual. OnRender draws in a fixed order: shaded knob,
 * scale, progress ring, pointer, then the focus ring, each sized from GetKnobRadius and the
 * width-derived _drawRatio. Pens are built lazily, frozen and cached in fields, and a size change
 * clears them so the next render rebuilds them at the new scale. Wheel and key input act only
 * while the control holds focus, which a press on the knob takes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;

namespace EvreRia.Views.Controls
{
    /// <summary>
    /// Everything this class shows is drawn in OnRender, and its width is forced to equal its
    /// height so the knob stays round.
    /// </summary>
    public class KnobControlNP : UserControl
    {

        /// <summary>
        /// Ring color, thickness and visibility use OnVisualPropertyChanged, so setting them
        /// schedules a redraw; thickness and visibility also feed GetKnobRadius, which shrinks the
        /// knob to leave room for the ring.
        /// </summary>
        public static readonly DependencyProperty ProgressRingColorProperty =
DependencyProperty.Register(
    nameof(ProgressRingColor), typeof(Color), typeof(KnobControlNP),
    new PropertyMetadata(Colors.Orange, OnVisualPropertyChanged));

        public static readonly DependencyProperty ProgressRingThicknessProperty =
            DependencyProperty.Register(
                nameof(ProgressRingThickness), typeof(double), typeof(KnobControlNP),
                new PropertyMetadata(3.0, OnVisualPropertyChanged));

        public static readonly DependencyProperty ShowProgressRingProperty =
            DependencyProperty.Register(
                nameof(ShowProgressRing), typeof(bool), typeof(KnobControlNP),
                new PropertyMetadata(true, OnVisualPropertyChanged));

        public static readonly DependencyProperty KnobPointerStyleProperty =
DependencyProperty.Register(
    nameof(KnobPointerStyle), typeof(KnobPointerStyles), typeof(KnobControlNP),
    new PropertyMetadata(KnobPointerStyles.circle, OnVisualPropertyChanged));


        /// <summary>
        /// Minimum and Maximum redraw on change because they set the scale labels, the label slot
        /// size and the pointer angle; clamping of Value happens only in SetProperValue.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(int), typeof(KnobControlNP), new PropertyMetadata(default(int), OnVisualPropertyChanged));
        public static readonly DependencyProperty MaximumProperty =
    DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(KnobControlNP), new PropertyMetadata(100, OnVisualPropertyChanged));

        /// <summary>
        /// Step sizes have no change callback since they are read only when a key arrives and never
        /// affect drawing; with the defaults Up adds 1 and PageUp adds 5.
        /// </summary>
        public static readonly DependencyProperty LargeChangeProperty =
            DependencyProperty.Register(nameof(LargeChange), typeof(int), typeof(KnobControlNP), new PropertyMetadata(5));
        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register(nameof(SmallChange), typeof(int), typeof(KnobControlNP), new PropertyMetadata(1));

        /// <summary>
        /// Value binds two-way by default, so a binding on it pushes knob edits back to its source;
        /// it uses its own callback so that ValueChanged is raised besides the redraw.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
    DependencyProperty.Register(nameof(Value), typeof(int), typeof(KnobControlNP),
        new FrameworkPropertyMetadata(0,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnValueDependencyPropertyChanged));

        /// <summary>
        /// Angles are in degrees measured clockwise from the positive X axis, because the WPF Y
        /// axis points down; the defaults 135 and 405 give a 270-degree sweep from lower left, over
        /// the top, to lower right.
        /// </summary>
        public static readonly DependencyProperty StartAngleProperty =
            DependencyProperty.Register(nameof(StartAngle), typeof(float), typeof(KnobControlNP), new PropertyMetadata(135F, OnVisualPropertyChanged));
        public static readonly DependencyProperty EndAngleProperty =
            DependencyProperty.Register(nameof(EndAngle), typeof(float), typeof(KnobControlNP), new PropertyMetadata(405F, OnVisualPropertyChanged));
        /// <summary>
        /// ScaleDivisions counts labelled main ticks including both ends, so 11 over 0..100 gives
        /// labels every 10; ScaleSubDivisions counts the small ticks between two main ticks.
        /// </summary>
        public static readonly DependencyProperty ScaleDivisionsProperty =
            DependencyProperty.Register(nameof(ScaleDivisions), typeof(int), typeof(KnobControlNP), new PropertyMetadata(11, OnVisualPropertyChanged));
        public static readonly DependencyProperty ScaleSubDivisionsProperty =
            DependencyProperty.Register(nameof(ScaleSubDivisions), typeof(int), typeof(KnobControlNP), new PropertyMetadata(4, OnVisualPropertyChanged));
        public static readonly DependencyProperty ScaleFontProperty =
            DependencyProperty.Register(nameof(ScaleFont), typeof(FontFamily), typeof(KnobControlNP), new PropertyMetadata(new FontFamily("Segoe UI"), OnVisualPropertyChanged));
        public static readonly DependencyProperty ScaleFontSizeProperty =
            DependencyProperty.Register(nameof(ScaleFontSize), typeof(double), typeof(KnobControlNP), new PropertyMetadata(10.0, OnVisualPropertyChanged));
        public static readonly DependencyProperty ScaleFontAutoSizeProperty =
            DependencyProperty.Register(nameof(ScaleFontAutoSize), typeof(bool), typeof(KnobControlNP), new PropertyMetadata(true, OnVisualPropertyChanged));
        public static readonly DependencyProperty DrawDivInsideProperty =
            DependencyProperty.Register(nameof(DrawDivInside), typeof(bool), typeof(KnobControlNP), new PropertyMetadata(false, OnVisualPropertyChanged));
        public static readonly DependencyProperty ShowSmallScaleProperty =
            DependencyProperty.Register(nameof(ShowSmallScale), typeof(bool), typeof(KnobControlNP), new PropertyMetadata(false, OnVisualPropertyChanged));
        public static readonly DependencyProperty ShowLargeScaleProperty =
            DependencyProperty.Register(nameof(ShowLargeScale), typeof(bool), typeof(KnobControlNP), new PropertyMetadata(true, OnVisualPropertyChanged));
        public static readonly DependencyProperty PointerColorProperty =
            DependencyProperty.Register(nameof(PointerColor), typeof(Color), typeof(KnobControlNP), new PropertyMetadata(Colors.SlateBlue, OnVisualPropertyChanged));
        public static readonly DependencyProperty ScaleColorProperty =
            DependencyProperty.Register(nameof(ScaleColor), typeof(Color), typeof(KnobControlNP), new PropertyMetadata(Colors.Black, OnVisualPropertyChanged));
        public static readonly DependencyProperty KnobBackColorProperty =
            DependencyProperty.Register(nameof(KnobBackColor), typeof(Color), typeof(KnobControlNP), new PropertyMetadata(Colors.LightGray, OnVisualPropertyChanged));
        /// <summary>
        /// MouseWheelBarPartitions splits the full range into wheel steps and MouseSensitivity
        /// scales drag distance into value units; neither redraws, as both are read only during
        /// input.
        /// </summary>
        public static readonly DependencyProperty MouseWheelBarPartitionsProperty =
            DependencyProperty.Register(nameof(MouseWheelBarPartitions), typeof(int), typeof(KnobControlNP), new PropertyMetadata(10));
        public static readonly DependencyProperty MouseSensitivityProperty =
            DependencyProperty.Register(nameof(MouseSensitivity), typeof(double), typeof(KnobControlNP), new PropertyMetadata(1.0));


        /// <summary>
        /// Shared callback for every property that changes the look; InvalidateVisual schedules a
        /// new OnRender pass, with fresh pens, instead of drawing at once.
        /// </summary>
        private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cached pens bake in colours and thickness, so they are rebuilt on the next render.
            ((KnobControlNP)d).InvalidatePens();
            ((KnobControlNP)d).InvalidateVisual();
        }
        /// <summary>
        /// WPF calls this only when the stored value actually differs, so clamping again to the
        /// same bound raises no event.
        /// </summary>
        private static void OnValueDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            KnobControlNP knob = (KnobControlNP)d;
            knob.ValueChanged?.Invoke(knob, (int)e.NewValue);
            knob.InvalidateVisual();
        }


        /// <summary>
        /// circle draws a shaded ball riding near the rim; line draws a radial bar running in from
        /// the knob edge.
        /// </summary>
        public enum KnobPointerStyles { circle = 0, line = 1 };


        /// <summary>
        /// Mirrors keyboard focus through GotFocus and LostFocus; wheel and key handlers ignore
        /// input while it is false, and OnRender adds the dashed ring while it is true.
        /// </summary>
        private bool _isFocused;
        /// <summary>
        /// True from a press inside the knob until the matching release or loss of focus; move
        /// events change the value only while it is set.
        /// </summary>
        private bool _isKnobRotating;
        private Point _lastMousePosition;
        /// <summary>
        /// Holds drag movement not yet turned into whole steps, so slow drags moving less than one
        /// unit per event still add up.
        /// </summary>
        private double _dragAccumulator;

        /// <summary>
        /// Scale factor of the current width against a 150-unit reference, used for tick length,
        /// pen widths and the auto font size.
        /// </summary>
        private double _drawRatio = 1.0;
        private double _gradLength = 4;

        /// <summary>
        /// Cached frozen pens, created on first use in their draw methods and cleared by
        /// InvalidatePens on resize.
        /// </summary>
        private Pen _penLarge, _penSmall, _penFocus;
        private Pen _penRingBack, _penRingFront;
        private Pen _penPointerLine;

        /// <summary>
        /// Handlers are attached with handledEventsToo set to true, so the knob still sees mouse,
        /// wheel and key events that another handler has already marked handled.
        /// </summary>
        public KnobControlNP()
        {
            // Focusable must be true for Focus() in OnMouseDown to succeed and for key events to
            // be routed here.
            Focusable = true;
            IsVisibleChanged += OnIsVisibleChanged;
            LostFocus += OnLostFocus;
            GotFocus += OnGotFocus;
            SizeChanged += OnSizeChanged;

            AddHandler(MouseDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
            AddHandler(MouseUpEvent, new MouseButtonEventHandler(OnMouseUp), true);
            AddHandler(MouseMoveEvent, new MouseEventHandler(OnMouseMove), true);
            AddHandler(MouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel), true);
            AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
        }

        [Description("Style of pointer: circle or line"), Category(nameof(KnobControlNP))]
        public KnobPointerStyles KnobPointerStyle { get => (KnobPointerStyles)GetValue(KnobPointerStyleProperty); set => SetValue(KnobPointerStyleProperty, value); }
        [Description("Set the minimum value for the knob control"), Category(nameof(KnobControlNP))]
        public int Minimum { get => (int)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        [Description("Set the maximum value for the knob control"), Category(nameof(KnobControlNP))]
        public int Maximum { get => (int)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        [Description("Set the value for the large changes"), Category(nameof(KnobControlNP))]
        public int LargeChange { get => (int)GetValue(LargeChangeProperty); set => SetValue(LargeChangeProperty, value); }
        [Description("Set the value for the small changes"), Category(nameof(KnobControlNP))]
        public int SmallChange { get => (int)GetValue(SmallChangeProperty); set => SetValue(SmallChangeProperty, value); }
        /// <summary>
        /// The setter uses SetCurrentValue, which changes the value without replacing a binding or
        /// style setter on ValueProperty, so edits from input keep flowing through a two-way
        /// binding.
        /// </summary>
        [Description("Set the current value of the knob control"), Category(nameof(KnobControlNP))]
        public int Value { get => (int)GetValue(ValueProperty); set => SetCurrentValue(ValueProperty, value); }
        [Description("Start angle in degrees (min 90)"), Category(nameof(KnobControlNP))]
        public float StartAngle { get => (float)GetValue(StartAngleProperty); set => SetValue(StartAngleProperty, value); }
        [Description("End angle in degrees (max 450)"), Category(nameof(KnobControlNP))]
        public float EndAngle { get => (float)GetValue(EndAngleProperty); set => SetValue(EndAngleProperty, value); }
        [Description("Number of main graduations"), Category(nameof(KnobControlNP))]
        public int ScaleDivisions { get => (int)GetValue(ScaleDivisionsProperty); set => SetValue(ScaleDivisionsProperty, value); }
        [Description("Number of sub-divisions between main graduations"), Category(nameof(KnobControlNP))]
        public int ScaleSubDivisions { get => (int)GetValue(ScaleSubDivisionsProperty); set => SetValue(ScaleSubDivisionsProperty, value); }
        [Description("Font family of graduations"), Category(nameof(KnobControlNP))]
        public FontFamily ScaleFont { get => (FontFamily)GetValue(ScaleFontProperty); set => SetValue(ScaleFontProperty, value); }
        [Description("Font size of graduations"), Category(nameof(KnobControlNP))]
        public double ScaleFontSize { get => (double)GetValue(ScaleFontSizeProperty); set => SetValue(ScaleFontSizeProperty, value); }
        [Description("Autosize font of graduations"), Category(nameof(KnobControlNP)), DefaultValue(true)]
        public bool ScaleFontAutoSize { get => (bool)GetValue(ScaleFontAutoSizeProperty); set => SetValue(ScaleFontAutoSizeProperty, value); }

        [Description("Draw graduation strings inside the knob circle")]
        [Category(nameof(KnobControlNP))]
        [DefaultValue(false)]
        public bool DrawDivInside { get => (bool)GetValue(DrawDivInsideProperty); set => SetValue(DrawDivInsideProperty, value); }

        [Description("Show sub-divisions of graduations"), Category(nameof(KnobControlNP))]
        public bool ShowSmallScale { get => (bool)GetValue(ShowSmallScaleProperty); set => SetValue(ShowSmallScaleProperty, value); }
        [Description("Show main graduations"), Category(nameof(KnobControlNP))]
        public bool ShowLargeScale { get => (bool)GetValue(ShowLargeScaleProperty); set => SetValue(ShowLargeScaleProperty, value); }
        [Description("Color of the pointer"), Category(nameof(KnobControlNP))]
        public Color PointerColor { get => (Color)GetValue(PointerColorProperty); set => SetValue(PointerColorProperty, value); }
        [Description("Color of graduations"), Category(nameof(KnobControlNP))]
        public Color ScaleColor { get => (Color)GetValue(ScaleColorProperty); set => SetValue(ScaleColorProperty, value); }
        [Description("Background color of the knob"), Category(nameof(KnobControlNP))]
        public Color KnobBackColor { get => (Color)GetValue(KnobBackColorProperty); set => SetValue(KnobBackColorProperty, value); }

        [Description("Number of partitions for mouse wheel step"), Category(nameof(KnobControlNP)), DefaultValue(10)]
        public int MouseWheelBarPartitions { get => (int)GetValue(MouseWheelBarPartitionsProperty); set => SetValue(MouseWheelBarPartitionsProperty, value); }
        [Description("Mouse sensitivity for drag movement"), Category(nameof(KnobControlNP)), DefaultValue(1.0)]
        public double MouseSensitivity { get => (double)GetValue(MouseSensitivityProperty); set => SetValue(MouseSensitivityProperty, value); }

        [Description("Color del anillo progresivo"), Category(nameof(KnobControlNP))]
        public Color ProgressRingColor { get => (Color)GetValue(ProgressRingColorProperty); set => SetValue(ProgressRingColorProperty, value); }

        [Description("Grosor del anillo progresivo"), Category(nameof(KnobControlNP))]
        public double ProgressRingThickness { get => (double)GetValue(ProgressRingThicknessProperty); set => SetValue(ProgressRingThicknessProperty, value); }

        [Description("Mostrar anillo progresivo alrededor del knob"), Category(nameof(KnobControlNP))]
        public bool ShowProgressRing { get => (bool)GetValue(ShowProgressRingProperty); set => SetValue(ShowProgressRingProperty, value); }

        /// <summary>
        /// Raised from the Value property callback with the new value, whether the change came from
        /// input, code or a binding.
        /// </summary>
        public event EventHandler<int> ValueChanged;




        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                Focusable = true;
            }
        }
        /// <summary>
        /// Setting Width to Height makes the control square, which drawing relies on since radii
        /// come from ActualWidth while the center uses both dimensions; without a Height, the
        /// height follows the width instead. The ratio and pens are then refreshed for the new size.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (double.IsNaN(Height)) Height = ActualWidth; else Width = Height;
            UpdateDrawRatio();
            InvalidatePens();
        }
        private void OnGotFocus(object sender, RoutedEventArgs e)
        {
            _isFocused = true;
            InvalidateVisual();
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus also ends a drag so a later move cannot keep turning the knob, and gives
            // back the mouse capture and cursor the drag took.
            _isFocused = false;
            if (_isKnobRotating) { ReleaseMouseCapture(); Cursor = Cursors.Arrow; }
            _isKnobRotating = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Only a press inside the knob face starts a drag; presses on the scale or ring area stay
        /// unhandled.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var mousePos = e.GetPosition(this);
            Point center = new Point(ActualWidth / 2, ActualHeight / 2);

            // Uses the same GetKnobRadius as rendering, so the hit area matches the drawn face.
            if (IsPointInCircle(mousePos, center, GetKnobRadius()))
            {
                _isKnobRotating = true;
                _lastMousePosition = mousePos;
                // Clearing the accumulator keeps a fraction left from an earlier drag from adding
                // a step.
                _dragAccumulator = 0;

                if (!_isFocused)
                {
                    Focus();
                    _isFocused = true;
                }

                // Capturing the mouse keeps move and up events coming to the knob when the pointer
                // leaves its bounds mid-drag.
                CaptureMouse();
                Cursor = Cursors.Hand;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends only a drag this control started; other releases pass through unhandled.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isKnobRotating)
            {
                ReleaseMouseCapture();
                _isKnobRotating = false;
                Cursor = Cursors.Arrow;
                e.Handled = true;
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || !_isKnobRotating)
                return;

            var currentPos = e.GetPosition(this);
            var deltaX = currentPos.X - _lastMousePosition.X;
            var deltaY = currentPos.Y - _lastMousePosition.Y;

            // The larger axis wins; moving up gives a negative Y delta, negated so up and right
            // both raise the value. Example: delta (3, -1) gives 3, delta (1, -4) gives 4.
            double movement = Math.Abs(deltaX) >= Math.Abs(deltaY) ? deltaX : -deltaY;
            movement *= MouseSensitivity;
            _dragAccumulator += movement;

            // Math.Round uses banker's rounding by default, so 0.5 gives no step and 1.5 gives 2.
            // Only whole steps are applied and subtracted: at sensitivity 0.3 a 2-unit move adds
            // 0.6, rounds to 1 and leaves -0.4; the next leaves 0.2 and no step.
            int steps = (int)Math.Round(_dragAccumulator);
            if (steps != 0)
            {
                // SetProperValue clamps, so steps past either end are dropped rather than stored.
                SetProperValue(Value + steps);
                _dragAccumulator -= steps;
            }

            // Updated on each event so every delta measures only the movement since the previous
            // one.
            _lastMousePosition = currentPos;
            e.Handled = true;
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_isFocused)
                return;

            // Integer arithmetic runs left to right: one notch (Delta 120) over 0..100 with 10
            // partitions gives 1 * 100 / 10 = 10, two notches down give -20, and a Delta below 120
            // divides to 0 and moves nothing.
            int step = (e.Delta / Mouse.MouseWheelDeltaForOneLine) * (Maximum - Minimum) / MouseWheelBarPartitions;
            SetProperValue(Value + step);
            e.Handled = true;
        }

        /// <summary>
        /// Only the arrows and page keys are handled; any other key returns without setting Handled
        /// so it keeps routing to other handlers.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!_isFocused)
                return;

            // Up and Right raise by SmallChange; Down and Left lower by it; the page keys use
            // LargeChange.
            if (e.Key == Key.Up || e.Key == Key.Right)
            {
                SetProperValue(Value + SmallChange);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down || e.Key == Key.Left)
            {
                SetProperValue(Value - SmallChange);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.PageUp)
            {
                SetProperValue(Value + LargeChange);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.PageDown)
            {
                SetProperValue(Value - LargeChange);
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Later layers draw over earlier ones, so the pointer sits above the ring and the focus
        /// ring above everything; UpdateDrawRatio runs first so all sizes use the current width.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            UpdateDrawRatio();

            Point center = new Point(ActualWidth / 2, ActualHeight / 2);
            double radius = GetKnobRadius();

            DrawKnob(dc, center, radius);
            DrawDivisions(dc, center, radius);

            if (ShowProgressRing)
            {
                DrawProgressRing(dc, center, radius);
            }

            DrawPointer(dc, center, radius);

            if (_isFocused)
            {
                DrawFocusIndicator(dc, center, radius);
            }
        }

        /// <summary>
        /// The gradient runs across the ellipse's bounding box from top left to bottom right, light
        /// to dark around KnobBackColor. Freezing makes the brush immutable, so WPF renders it
        /// without change tracking.
        /// </summary>
        private void DrawKnob(DrawingContext dc, Point center, double radius)
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(KnobUtils.LightenColor(KnobBackColor, 55), 0   ),
                    new GradientStop(KnobBackColor,                             0.5 ),
                    new GradientStop(KnobUtils.DarkenColor(KnobBackColor, 55),  1   )
                }
            }; brush.Freeze();

            dc.DrawEllipse(brush, null, center, radius, radius);
        }

        private void DrawPointer(DrawingContext dc, Point center, double radius)
        {
            if (KnobPointerStyle == KnobPointerStyles.line)
            {
                // Example: radius 40 gives a 26-unit bar from 14 to 40 units out, with pen width
                // 26 / 4 = 6.5.
                double l2 = radius * 0.65;
                var lp = GetKnobLinePoints(center, radius, l2);

                // The pen's color and width are fixed when it is created and reused until
                // InvalidatePens clears it.
                if (_penPointerLine is null)
                {
                    var bPointerLine = new SolidColorBrush(PointerColor); bPointerLine.Freeze();
                    _penPointerLine = new Pen(bPointerLine, Math.Max(1.0, l2 / 4)); _penPointerLine.Freeze();
                }
                dc.DrawLine(_penPointerLine, lp[0], lp[1]);
            }
            else
            {
                // The ball is sized from the widest or tallest of the Minimum and Maximum labels,
                // the same measure the scale uses for its label slot.
                double fontSize = GetScaleFontSize();
                var tf = new Typeface(ScaleFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                double pix = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                var ftMax = MakeFormattedText(Maximum.ToString(), tf, fontSize, Brushes.Black, pix);
                var ftMin = MakeFormattedText(Minimum.ToString(), tf, fontSize, Brushes.Black, pix);

                int maxSize = (int)Math.Max(
                    Math.Max(ftMax.Width, ftMax.Height),
                    Math.Max(ftMin.Width, ftMin.Height)
                );
                // Integer math: radius 48 and maxSize 18 give l = 48 - 9 = 39; the ball is
                // centered 37 from the middle with radius 9, so its outer edge sits at 46, just
                // inside the rim.
                int l = (int)radius - maxSize / 2;
                var pos = GetKnobPosition(center, radius, l - 2);

                var brush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(KnobUtils.LightenColor(PointerColor, 55), 0   ),
                        new GradientStop(                           PointerColor,  0.5 ),
                        new GradientStop(KnobUtils.DarkenColor(    PointerColor,  55), 1   )
                    }
                }; brush.Freeze();

                // A thin outline in the lightened color rims the ball.
                var penBrush = new SolidColorBrush(KnobUtils.LightenColor(PointerColor, 55)); penBrush.Freeze();
                var pen = new Pen(penBrush, 1); pen.Freeze();
                dc.DrawEllipse(brush, pen, pos, maxSize / 2.0, maxSize / 2.0);
            }
        }

        /// <summary>
        /// Main ticks run outward from the rim by _gradLength, with labels centered on a circle
        /// outside them or, with DrawDivInside, just inside the rim.
        /// </summary>
        private void DrawDivisions(DrawingContext dc, Point center, double radius)
        {
            // Returning when ScaleDivisions is 1 or less also keeps the later divisions by
            // ScaleDivisions - 1 from running on zero.
            if (!ShowLargeScale || ScaleDivisions <= 1) return;

            // Crear pens solo una vez
            if (_penLarge is null)
            {
                var bLarge = new SolidColorBrush(ScaleColor); bLarge.Freeze();
                _penLarge = new Pen(bLarge, 2 * _drawRatio); _penLarge.Freeze();
            }
            if (_penSmall is null)
            {
                var bSmall = new SolidColorBrush(ScaleColor); bSmall.Freeze();
                _penSmall = new Pen(bSmall, 1 * _drawRatio); _penSmall.Freeze();
            }

            double xOrigin = center.X, yOrigin = center.Y;
            // Counts small-step intervals across the whole sweep: the defaults give 10 * 5 = 50
            // steps of 270 / 50 = 5.4 degrees, so every fifth step lands on a main tick.
            int scaleSubDiv = (ScaleDivisions - 1) * (ScaleSubDivisions + 1);
            double div = KnobUtils.ToRadian((EndAngle - StartAngle) / scaleSubDiv);
            double a = KnobUtils.ToRadian(StartAngle);
            double v = Minimum;
            // Label step is 100 / 10 = 10 with defaults. v is a double and each label is rounded,
            // so 0..7 with 3 divisions steps by 3.5 and labels 0, 4 (3.5 rounds to even) and 7.
            double vInc = (double)(Maximum - Minimum) / (ScaleDivisions - 1);
            double fontSize = GetScaleFontSize();
            var tf = new Typeface(ScaleFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double pix = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var ftMax = MakeFormattedText(Maximum.ToString(), tf, fontSize, new SolidColorBrush(ScaleColor), pix);
            var ftMin = MakeFormattedText(Minimum.ToString(), tf, fontSize, new SolidColorBrush(ScaleColor), pix);
            // The larger of the Minimum and Maximum labels in either dimension serves as one fixed
            // slot, so every label's center lies on the same circle.
            int maxSize = (int)Math.Max(Math.Max(ftMax.Width, ftMax.Height), Math.Max(ftMin.Width, ftMin.Height));

            _gradLength = 4 * _drawRatio;

            for (int i = 0; i < ScaleDivisions; i++)
            {
                var pt1 = new Point(xOrigin + radius * Math.Cos(a), yOrigin + radius * Math.Sin(a));
                var pt2 = new Point(xOrigin + (radius + _gradLength) * Math.Cos(a), yOrigin + (radius + _gradLength) * Math.Sin(a));
                dc.DrawLine(_penLarge, pt1, pt2);

                var text = MakeFormattedText(((int)Math.Round(v)).ToString(), tf, fontSize, new SolidColorBrush(ScaleColor), pix);
                // Inside labels sit half a slot plus 2 units in from the rim; outside labels sit
                // half a slot beyond the tick end, within the space GetKnobRadius reserved.
                double textRadius = DrawDivInside ? radius - maxSize / 2.0 - 2 : radius + _gradLength + maxSize / 2.0;
                double x = xOrigin + textRadius * Math.Cos(a);
                double y = yOrigin + textRadius * Math.Sin(a);
                // Offsetting by half the text size centers the label on the computed point.
                dc.DrawText(text, new Point(x - text.Width / 2, y - text.Height / 2));

                v += vInc;

                // The last main tick has no interval after it, so the loop stops before advancing
                // the angle past EndAngle.
                if (i == ScaleDivisions - 1) break;

                // Runs ScaleSubDivisions + 1 times; the final advance reaches the next main tick,
                // so with ShowSmallScale a short tick is also drawn there before the main tick
                // covers it.
                for (int j = 0; j <= ScaleSubDivisions; j++)
                {
                    a += div;

                    if (ShowSmallScale)
                    {
                        var pt3 = new Point(xOrigin + radius * Math.Cos(a), yOrigin + radius * Math.Sin(a));
                        var pt4 = new Point(xOrigin + (radius + _gradLength / 2) * Math.Cos(a), yOrigin + (radius + _gradLength / 2) * Math.Sin(a));
                        dc.DrawLine(_penSmall, pt3, pt4);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a faint full circle as a track, then a clockwise arc from StartAngle to the
        /// value's angle on top.
        /// </summary>
        private void DrawProgressRing(DrawingContext dc, Point center, double radius)
        {
            // With thickness 3 the ring's center line is 2.5 out and its stroke spans 1 to 4 units
            // past the knob edge, inside the thickness + 2 = 5 units GetKnobRadius leaves.
            double ringRadius = radius + ProgressRingThickness / 2 + 1; // Un poco más afuera del knob

            // Pens solo una vez
            if (_penRingBack is null)
            {
                // Alpha 80 of 255 makes the track a translucent version of the ring color.
                var bBack = new SolidColorBrush(Color.FromArgb(80, ProgressRingColor.R, ProgressRingColor.G, ProgressRingColor.B)); bBack.Freeze();
                _penRingBack = new Pen(bBack, ProgressRingThickness); _penRingBack.Freeze();
            }

            // Dibuja anillo base
            dc.DrawEllipse(null, _penRingBack, center, ringRadius, ringRadius);

            // Solo dibuja si hay valor positivo
            if (Value <= Minimum) return;

            // Reached only when Value is above Minimum, so at the minimum only the track shows;
            // round caps soften both arc ends.
            if (_penRingFront is null)
            {
                var bFront = new SolidColorBrush(ProgressRingColor); bFront.Freeze();
                _penRingFront = new Pen(bFront, ProgressRingThickness)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                _penRingFront.Freeze();
            }

            // 2. Dibuja anillo progresivo frontal
            float angular = (EndAngle - StartAngle) * (Value - Minimum) / (Maximum - Minimum);
            // Example with 0..100 and default angles: Value 50 gives angular 270 * 50 / 100 = 135,
            // so the arc runs from 135 to 270 degrees, straight up; Value 75 gives 202.5.
            double startRad = KnobUtils.ToRadian(StartAngle);
            double endRad = KnobUtils.ToRadian(StartAngle + angular);

            var pt1 = new Point(center.X + ringRadius * Math.Cos(startRad), center.Y + ringRadius * Math.Sin(startRad));
            var pt2 = new Point(center.X + ringRadius * Math.Cos(endRad), center.Y + ringRadius * Math.Sin(endRad));

            var figure = new PathFigure
            {
                StartPoint = pt1,
                Segments =
        {
            new ArcSegment
            {
                // IsLargeArc is needed because two arcs join the same end points; at 202.5 degrees
                // it picks the long way, at 135 the short way.
                Point = pt2,
                Size = new Size(ringRadius, ringRadius),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = angular > 180
            }
        }
            };
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            dc.DrawGeometry(null, _penRingFront, geometry);
        }

        /// <summary>
        /// A dashed gray circle on the knob edge marks keyboard focus.
        /// </summary>
        private void DrawFocusIndicator(DrawingContext dc, Point center, double radius)
        {
            if (_penFocus is null)
            {
                var b = new SolidColorBrush(Colors.Gray); b.Freeze();
                _penFocus = new Pen(b, 1) { DashStyle = DashStyles.Dash }; _penFocus.Freeze();
            }
            dc.DrawEllipse(null, _penFocus, center, radius, radius);
        }

        /// <summary>
        /// Width 150 gives ratio 1 and 300 gives 2; before layout ActualWidth is 0, so the ratio
        /// falls back to 1.
        /// </summary>
        private void UpdateDrawRatio()
        {
            _drawRatio = ActualWidth > 0 ? ActualWidth / 150.0 : 1.0;
            _gradLength = 4 * _drawRatio;
        }
        /// <summary>
        /// The next render recreates each pen with widths from the new _drawRatio.
        /// </summary>
        private void InvalidatePens()
        {
            _penLarge = _penSmall = _penFocus = null;
            _penRingBack = _penRingFront = null;
            _penPointerLine = null;
        }
        /// <summary>
        /// Leaves room at the edge for the ring and, with the scale on, for ticks and outside
        /// labels. At width 150 with the ring on and 18-unit labels: 75 - 18 - 4 - 5 = 48; with
        /// DrawDivInside the slot is not subtracted, giving 66.
        /// </summary>
        private double GetKnobRadius()
        {
            double progressRingExtra = ShowProgressRing ? ProgressRingThickness + 2 : 0;

            if (ShowLargeScale)
            {
                double fontSize = GetScaleFontSize();
                var tf = new Typeface(ScaleFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                double pix = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                var ftMax = MakeFormattedText(Maximum.ToString(), tf, fontSize, Brushes.Black, pix);
                var ftMin = MakeFormattedText(Minimum.ToString(), tf, fontSize, Brushes.Black, pix);

                int maxSize = (int)Math.Max(
                    Math.Max(ftMax.Width, ftMax.Height),
                    Math.Max(ftMin.Width, ftMin.Height)
                );

                // Recomputes _gradLength from the current ratio so the reserved space matches the
                // ticks DrawDivisions draws.
                _gradLength = 4 * _drawRatio;
                return DrawDivInside
                    ? ActualWidth / 2 - _gradLength - progressRingExtra
                    : ActualWidth / 2 - maxSize - _gradLength - progressRingExtra;
            }
            return ActualWidth / 2 - progressRingExtra;
        }
        /// <summary>
        /// Auto size gives 6 units per 150 of width, never below 6: width 300 gives 12, width 90
        /// gives 3.6 raised to 6.
        /// </summary>
        private double GetScaleFontSize()
        {
            if (ScaleFontAutoSize)
            {
                double val = 6 * _drawRatio;
                return val < 6 ? 6 : val;
            }
            return ScaleFontSize;
        }
        /// <summary>
        /// Compares squared distances to avoid a square root; points exactly on the edge count as
        /// inside.
        /// </summary>
        private bool IsPointInCircle(Point p, Point center, double radius)
        {
            var dx = p.X - center.X;
            var dy = p.Y - center.Y;
            return dx * dx + dy * dy <= radius * radius;
        }
        /// <summary>
        /// Maps Value linearly onto the sweep, so over 0..100 with default angles 50 lands at 270
        /// degrees, straight up; l sets the distance from the center.
        /// </summary>
        private Point GetKnobPosition(Point center, double radius, double l)
        {
            double angle = KnobUtils.ToRadian((EndAngle - StartAngle) * (Value - Minimum) / (Maximum - Minimum) + StartAngle);
            return new Point(
                center.X + l * Math.Cos(angle),
                center.Y + l * Math.Sin(angle));
        }
        /// <summary>
        /// Returns the inner point first and the rim point second; the bar covers the outer l units
        /// of the radius.
        /// </summary>
        private Point[] GetKnobLinePoints(Point center, double radius, double l)
        {
            double angle = KnobUtils.ToRadian((EndAngle - StartAngle) * (Value - Minimum) / (Maximum - Minimum) + StartAngle);
            var pt1 = new Point(
                center.X + radius * Math.Cos(angle),
                center.Y + radius * Math.Sin(angle)
            );
            var pt2 = new Point(
                center.X + (radius - l) * Math.Cos(angle),
                center.Y + (radius - l) * Math.Sin(angle)
            );
            return new Point[] { pt2, pt1 };
        }
        /// <summary>
        /// Clamps into Minimum..Maximum before assigning: Value 98 plus LargeChange 5 with Maximum
        /// 100 gives 100.
        /// </summary>
        private void SetProperValue(int val)
        {
            this.Value = Math.Max(Minimum, Math.Min(Maximum, val));
        }
        /// <summary>
        /// Builds text with the current culture, left-to-right flow and the visual's
        /// pixels-per-dip, so measured sizes match the monitor's DPI.
        /// </summary>
        static FormattedText MakeFormattedText(
    string text, Typeface typeface, double fontSize, Brush brush, double pixPerDip)
        {
            return new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush,
                pixPerDip);
        }

    }
}
