/*
 * Draws a two-channel vertical level meter in OnRender. The left and right channels stand side by
 * side as columns of 20 coloured segments that fill upward by where the level falls on a -60 to 0
 * dB scale, with an optional dB tick strip on the right. Levels, peaks and options come in through
 * dependency properties, and each change requests a redraw. OnRender lifts the held peaks to the
 * incoming PeakL/PeakR, while a 50 ms dispatcher timer shrinks or clears those same fields and
 * invalidates the control so the marker visibly falls.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvreRia.Views.Controls
{
    /// <summary>
    /// VU meter vertical estético
    /// segmentos rectangulares, escala dB a la derecha, peak holder
    /// </summary>
    public sealed class LevelmeterNPV : FrameworkElement
    {
        public static readonly DependencyProperty LevelLProperty =
            DependencyProperty.Register(nameof(LevelL), typeof(float), typeof(LevelmeterNPV),
                new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty LevelRProperty =
            DependencyProperty.Register(nameof(LevelR), typeof(float), typeof(LevelmeterNPV),
                new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty PeakLProperty =
            DependencyProperty.Register(nameof(PeakL), typeof(float), typeof(LevelmeterNPV),
                new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty PeakRProperty =
            DependencyProperty.Register(nameof(PeakR), typeof(float), typeof(LevelmeterNPV),
                new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ShowScaleProperty =
            DependencyProperty.Register(nameof(ShowScale), typeof(bool), typeof(LevelmeterNPV),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Only VUOnly is tested in OnRender; it suppresses both peak markers, and any other value
        /// shows them.
        /// </summary>
        public static readonly DependencyProperty MeterModeProperty =
            DependencyProperty.Register(nameof(MeterMode), typeof(MeterMode), typeof(LevelmeterNPV),
                new FrameworkPropertyMetadata(MeterMode.RMSWithPeakHold, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ShowClipIndicatorProperty =
            DependencyProperty.Register(nameof(ShowClipIndicator), typeof(bool), typeof(LevelmeterNPV),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public float LevelL
        {
            get => (float)GetValue(LevelLProperty);
            set => SetValue(LevelLProperty, value);
        }

        public float LevelR
        {
            get => (float)GetValue(LevelRProperty);
            set => SetValue(LevelRProperty, value);
        }

        public float PeakL
        {
            get => (float)GetValue(PeakLProperty);
            set => SetValue(PeakLProperty, value);
        }

        public float PeakR
        {
            get => (float)GetValue(PeakRProperty);
            set => SetValue(PeakRProperty, value);
        }

        public bool ShowScale
        {
            get => (bool)GetValue(ShowScaleProperty);
            set => SetValue(ShowScaleProperty, value);
        }

        public MeterMode MeterMode
        {
            get => (MeterMode)GetValue(MeterModeProperty);
            set => SetValue(MeterModeProperty, value);
        }

        public bool ShowClipIndicator
        {
            get => (bool)GetValue(ShowClipIndicatorProperty);
            set => SetValue(ShowClipIndicatorProperty, value);
        }

        /// <summary>
        /// -60 dB is the bottom of each column and 0 dB the top. LinearToPos and DbToY divide by
        /// this span, while DrawBar's segment dB formula uses a literal 60, so they must change
        /// together.
        /// </summary>
        private const double MinDb = -60.0;
        private const double YellowDb = -10.0;
        private const double RedDb = -3.0;
        /// <summary>
        /// With 20 segments, segment i stands for -60 + (i + 0.5) * 3 dB. Segments 0-16 are green,
        /// 17 and 18 are yellow (-7.5 and -4.5 dB), and only 19 is red (-1.5 dB).
        /// </summary>
        private const int Segments = 20;
        private const double SegGap = 1.5;
        /// <summary>
        /// Width reserved at the right edge for ticks and labels when ShowScale is true.
        /// </summary>
        private const double ScaleW = 18.0;
        private const double BarGap = 2.0;
        private const double FontSz = 5.5;

        private static readonly (double db, string label)[] ScaleMarks =
        {
            (0, "0"), (-3, "3"), (-6, "6"), (-10, "10"),
            (-20, "20"), (-30, "30"), (-40, "40"), (-60, "60")
        };

        private static readonly Brush BgBrush = Freeze(8, 8, 8);
        private static readonly Brush BarBgBrush = Freeze(18, 18, 18);
        private static readonly Brush GreenLit = Freeze(34, 221, 68);
        private static readonly Brush YellowLit = Freeze(255, 221, 0);
        private static readonly Brush RedLit = Freeze(255, 34, 51);
        private static readonly Brush GreenDim = Freeze(7, 34, 12);
        private static readonly Brush YellowDim = Freeze(38, 30, 0);
        private static readonly Brush RedDim = Freeze(38, 5, 8);
        private static readonly Brush PeakWhite = Freeze(255, 255, 255);
        private static readonly Brush ScaleColor = Freeze(102, 102, 102);
        private static readonly Typeface ScaleTypeface =
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                FontWeights.Normal, FontStretches.Normal);

        /// <summary>
        /// Held peak per channel, separate from the bound PeakL/PeakR. Each timestamp marks the
        /// last time its peak rose and starts at construction time.
        /// </summary>
        private DispatcherTimer _decayTimer;
        private float _internalPeakL = 0f;
        private float _internalPeakR = 0f;
        private DateTime _lastPeakUpdateL = DateTime.Now;
        private DateTime _lastPeakUpdateR = DateTime.Now;
        /// <summary>
        /// Ticks come every 50 ms, so a held 0.5 shrinks to 0.36, then about 0.259, and so on. It
        /// is zeroed at the first tick more than 500 ms after its last rise.
        /// </summary>
        private const double DecayTimeoutMs = 500.0;
        private const float DecayRate = 0.72f;

        public LevelmeterNPV()
        {
            // Ticks run on this control's dispatcher thread, the same one that runs OnRender, so
            // the two alternate on the held-peak fields.
            _decayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50.0) };
            _decayTimer.Tick += OnDecayTick;
            // Ticks only while the meter is in a window; a stopped timer is no longer held by the
            // dispatcher, so a closed view lets the meter go.
            Loaded += (_, _) => _decayTimer.Start();
            Unloaded += (_, _) => _decayTimer.Stop();
        }

        private void OnDecayTick(object? sender, EventArgs e)
        {
            var now = DateTime.Now;
            bool needsRedraw = false;

            // Timeout comes first: once the hold window has expired the peak drops straight to
            // zero instead of shrinking further.
            if ((now - _lastPeakUpdateL).TotalMilliseconds > DecayTimeoutMs && _internalPeakL > 0.00001f)
            {
                _internalPeakL = 0f;
                needsRedraw = true;
            }
            else if (_internalPeakL > 0.00001f)
            {
                _internalPeakL *= DecayRate;
                // Without this snap a tiny product would keep the channel above zero for more
                // ticks, each one triggering a redraw.
                if (_internalPeakL < 0.00001f) _internalPeakL = 0f;
                needsRedraw = true;
            }

            if ((now - _lastPeakUpdateR).TotalMilliseconds > DecayTimeoutMs && _internalPeakR > 0.00001f)
            {
                _internalPeakR = 0f;
                needsRedraw = true;
            }
            else if (_internalPeakR > 0.00001f)
            {
                _internalPeakR *= DecayRate;
                if (_internalPeakR < 0.00001f) _internalPeakR = 0f;
                needsRedraw = true;
            }

            // The redraw this requests runs OnRender, which takes PeakL/PeakR back if they still
            // beat the decayed value and restarts the hold window. A steady peak property
            // therefore pins the marker, and it only sinks after the property drops.
            if (needsRedraw)
                InvalidateVisual();
        }

        private static Brush Freeze(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // When the control is this small, the peak capture below is skipped too, so held peaks
            // are not refreshed from PeakL/PeakR.
            if (w < 4 || h < 4) return;

            // Only a strictly higher incoming peak replaces the held one and resets its 500 ms
            // window.
            if (PeakL > _internalPeakL) { _internalPeakL = PeakL; _lastPeakUpdateL = DateTime.Now; }
            if (PeakR > _internalPeakR) { _internalPeakR = PeakR; _lastPeakUpdateR = DateTime.Now; }

            dc.DrawRectangle(BgBrush, null, new Rect(0, 0, w, h));

            // For example, w = 60 with the scale leaves barAreaW = 42 and eachW = 20. The left
            // column then spans x 0-20, the right column x 22-42, and the scale begins at x 42.
            double scaleW = ShowScale ? ScaleW : 0;
            double barAreaW = w - scaleW;
            if (barAreaW < 4) return;

            double eachW = (barAreaW - BarGap) / 2.0;
            if (eachW < 1.0) return;

            float peakL = MeterMode == MeterMode.VUOnly ? 0f : _internalPeakL;
            float peakR = MeterMode == MeterMode.VUOnly ? 0f : _internalPeakR;

            DrawBar(dc, 0, eachW, h, LevelL, peakL);
            DrawBar(dc, eachW + BarGap, eachW, h, LevelR, peakR);

            // 0.95 linear is about -0.45 dB. The square is placed 2 px inside the top-right corner
            // of the bar area, which is over the right column, and is at most 8 px and at most
            // half a column wide.
            if (ShowClipIndicator && (LevelL >= 0.95f || LevelR >= 0.95f))
            {
                double indSize = Math.Min(8, eachW / 2);
                dc.DrawRectangle(RedLit, null, new Rect(barAreaW - indSize - 2, 2, indSize, indSize));
            }

            if (ShowScale)
                DrawScale(dc, barAreaW, h);
        }

        private static void DrawBar(DrawingContext dc, double x, double bw, double h, float level, float peak)
        {
            double gaps = (Segments - 1) * SegGap;
            // For example, h = 200 leaves 200 - 19 * 1.5 = 171.5 px, or 8.575 px per segment, so
            // the column exactly fills the height.
            double segH = Math.Max(1.0, (h - gaps) / Segments);
            int active = (int)Math.Round(LinearToPos(level) * Segments);
            active = Math.Clamp(active, 0, Segments);

            // Bottom to top
            for (int i = 0; i < Segments; i++)
            {
                // Segment 0 lands at the bottom (ys = 19 * (segH + 1.5)) and segment 19 at y 0, so
                // lit segments, which are the lowest indices, grow upward.
                double ys = (Segments - 1 - i) * (segH + SegGap);
                bool isActive = i < active;
                // Colour follows each segment's fixed dB band, so the zones stay put and only
                // brightness shows the level.
                double segDb = MinDb + (i + 0.5) / Segments * 60.0;

                Brush b;
                if (segDb >= RedDb)
                    b = isActive ? RedLit : RedDim;
                else if (segDb >= YellowDb)
                    b = isActive ? YellowLit : YellowDim;
                else
                    b = isActive ? GreenLit : GreenDim;

                dc.DrawRectangle(b, null, new Rect(x, ys, bw, segH));
            }

            if (peak > 0.00001f)
            {
                // Y is measured from the top. For example, a peak of 0.5 gives position 0.8997, so
                // with h = 200 the line starts near y 20.1 and runs 2 px down. The clamp keeps it
                // inside the column.
                double pk = LinearToPos(peak);
                double pky = (1.0 - pk) * h;
                pky = Math.Clamp(pky, 0, h - 2);
                // The peak is above 0.00001 here, so Log10 is finite. Thresholds match the
                // segments, except that white replaces green below -10 dB.
                double peakDb = 20.0 * Math.Log10(peak);

                Brush pb;
                if (peakDb >= RedDb) pb = RedLit;
                else if (peakDb >= YellowDb) pb = YellowLit;
                else pb = PeakWhite;

                dc.DrawRectangle(pb, null, new Rect(x, pky, bw, 2));
            }
        }

        private void DrawScale(DrawingContext dc, double x, double h)
        {
            // PixelsPerDip lets FormattedText lay out the labels for the monitor's DPI.
            double ppd = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;

            foreach (var (dB, label) in ScaleMarks)
            {
                // For example, with h = 200, -6 dB lands at y 20, 0 dB at y 0 and -60 dB at y 200.
                // Each 3 px tick starts 1 px right of the bar area, and its label is centred
                // vertically on it 5 px right.
                double y = DbToY(dB, h);
                dc.DrawRectangle(ScaleColor, null, new Rect(x + 1, y - 0.5, 3, 1));
                var ft = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, ScaleTypeface, FontSz, ScaleColor, ppd);
                dc.DrawText(ft, new Point(x + 5, y - ft.Height / 2.0));
            }
        }

        private static double LinearToPos(float level)
        {
            // Amplitude becomes dB via 20·log10, then 0-1 via (dB + 60) / 60, clamped. Values at
            // or below 0.00001 return 0 before Log10 can see zero or a negative.
            if (level <= 0.00001f) return 0.0;
            return Math.Clamp((20.0 * Math.Log10(level) - MinDb) / (0.0 - MinDb), 0.0, 1.0);
        }

        private static double DbToY(double dB, double h)
        {
            // Flips the 0-1 position because WPF's y grows downward, so 0 dB maps to the top edge.
            double pos = Math.Clamp((dB - MinDb) / (0.0 - MinDb), 0.0, 1.0);
            return h - pos * h;
        }
    }
}
