/*
 * Draws a two-channel horizontal level meter entirely in OnRender. The left channel fills the
 * upper bar and the right channel the lower one. Each bar is 30 coloured segments lit by where the
 * level falls on a -60 to 0 dB scale, and an optional strip of dB ticks and labels sits beneath
 * them. Levels, peaks and display options arrive through dependency properties, and any change to
 * them requests a redraw. A 50 ms dispatcher timer and OnRender share the held-peak fields:
 * OnRender raises them to the incoming PeakL/PeakR, while the timer shrinks or clears them and
 * invalidates the control.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvreRia.Views.Controls
{
    /// <summary>
    /// VU meter horizontal estético
    /// segmentos rectangulares, escala dB debajo, peak holder
    /// </summary>
    public sealed class LevelmeterNPH : FrameworkElement
    {
        public static readonly DependencyProperty LevelLProperty =
            DependencyProperty.Register(nameof(LevelL), typeof(float), typeof(LevelmeterNPH),
                new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty LevelRProperty =
            DependencyProperty.Register(nameof(LevelR), typeof(float), typeof(LevelmeterNPH),
                new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty PeakLProperty =
            DependencyProperty.Register(nameof(PeakL), typeof(float), typeof(LevelmeterNPH),
                new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty PeakRProperty =
            DependencyProperty.Register(nameof(PeakR), typeof(float), typeof(LevelmeterNPH),
                new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ShowScaleProperty =
            DependencyProperty.Register(nameof(ShowScale), typeof(bool), typeof(LevelmeterNPH),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Only VUOnly is tested below, where it hides both peak markers; every other value shows
        /// them.
        /// </summary>
        public static readonly DependencyProperty MeterModeProperty =
            DependencyProperty.Register(nameof(MeterMode), typeof(MeterMode), typeof(LevelmeterNPH),
                new FrameworkPropertyMetadata(MeterMode.RMSWithPeakHold, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ShowClipIndicatorProperty =
            DependencyProperty.Register(nameof(ShowClipIndicator), typeof(bool), typeof(LevelmeterNPH),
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
        /// The -60 dB floor maps to the left edge and 0 dB to the right edge. LinearToPos and DbToX
        /// divide by 0 - MinDb, but DrawBar's segment dB formula uses a literal 60, so all of these
        /// must change together.
        /// </summary>
        private const double MinDb = -60.0;
        private const double YellowDb = -10.0;
        private const double RedDb = -3.0;
        /// <summary>
        /// With 30 segments, segment i stands for -60 + (i + 0.5) * 2 dB. Segments 0-24 are green,
        /// 25-27 are yellow (-9 to -5 dB) and 28-29 are red (-3 and -1 dB).
        /// </summary>
        private const int Segments = 30;
        private const double SegGap = 1.5;
        private const double ScaleH = 14.0;
        private const double BarGap = 2.0;
        private const double FontSz = 5.5;

        /// <summary>
        /// Labels omit the minus sign; each mark is placed by its dB value through DbToX, never by
        /// its text.
        /// </summary>
        private static readonly (double db, string label)[] ScaleMarks =
        {
            (0, "0"), (-3, "3"), (-6, "6"), (-10, "10"),
            (-20, "20"), (-30, "30"), (-40, "40"), (-60, "60")
        };

        /// <summary>
        /// Built once and frozen, so every instance shares the same unmodifiable brushes.
        /// </summary>
        private static readonly Brush BgBrush = Freeze(8, 8, 8);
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
        /// Held peak per channel, kept apart from PeakL/PeakR: it only rises in OnRender and only
        /// falls in OnDecayTick, and the timestamps record its last rise (construction time at
        /// first).
        /// </summary>
        private DispatcherTimer _decayTimer;
        private float _internalPeakL = 0f;
        private float _internalPeakR = 0f;
        private DateTime _lastPeakUpdateL = DateTime.Now;
        private DateTime _lastPeakUpdateR = DateTime.Now;
        /// <summary>
        /// A held peak that has not risen for more than 500 ms is cleared. Until then each 50 ms
        /// tick multiplies it by 0.72, so 1.0 falls to about 0.037 (roughly -28.6 dB) after ten
        /// ticks, and the next tick zeroes it.
        /// </summary>
        private const double DecayTimeoutMs = 500.0;
        private const float DecayRate = 0.72f;

        public LevelmeterNPH()
        {
            // The timer belongs to the constructing thread's dispatcher, so ticks run on the UI
            // thread and take turns with OnRender on the held-peak fields.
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

            // The timeout check wins over decay. The 0.00001 threshold matches LinearToPos's
            // silence cutoff, so a zero peak requests no redraw and an idle meter stops
            // invalidating itself.
            if ((now - _lastPeakUpdateL).TotalMilliseconds > DecayTimeoutMs && _internalPeakL > 0.00001f)
            {
                _internalPeakL = 0f;
                needsRedraw = true;
            }
            else if (_internalPeakL > 0.00001f)
            {
                _internalPeakL *= DecayRate;
                // Snapping tiny products to zero lets the channel fall below the threshold and
                // stop triggering redraws.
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

            // The resulting OnRender re-captures PeakL/PeakR if they still exceed the decayed
            // value, which restarts the 500 ms window. As a result, a steady peak property holds
            // the marker in place, and decay only shows once the property itself drops.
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
            // Below 4 px nothing is drawn and the peak capture below is skipped as well, so held
            // peaks only follow PeakL/PeakR while the control has a usable size.
            if (w < 4 || h < 4) return;

            // A PeakL equal to or below the held value leaves both the peak and its hold time
            // unchanged.
            if (PeakL > _internalPeakL) { _internalPeakL = PeakL; _lastPeakUpdateL = DateTime.Now; }
            if (PeakR > _internalPeakR) { _internalPeakR = PeakR; _lastPeakUpdateR = DateTime.Now; }

            dc.DrawRectangle(BgBrush, null, new Rect(0, 0, w, h));

            // For example, h = 40 with the scale gives barAreaH = 26 and eachH = 12. The left bar
            // then covers y 0-12, the right bar y 14-26, and the scale starts at y 26.
            double scaleH = ShowScale ? ScaleH : 0;
            double barAreaH = h - scaleH;
            if (barAreaH < 4) return;

            double eachH = (barAreaH - BarGap) / 2.0;
            if (eachH < 1.0) return;

            float peakL = MeterMode == MeterMode.VUOnly ? 0f : _internalPeakL;
            float peakR = MeterMode == MeterMode.VUOnly ? 0f : _internalPeakR;

            DrawBar(dc, 0, eachH, w, LevelL, peakL);
            DrawBar(dc, eachH + BarGap, eachH, w, LevelR, peakR);

            // A linear level of 0.95 is about -0.45 dB. The square sits 2 px inside the top-right
            // corner, over the left bar, and is at most 8 px and at most half a bar high.
            if (ShowClipIndicator && (LevelL >= 0.95f || LevelR >= 0.95f))
            {
                double indSize = Math.Min(8, eachH / 2);
                dc.DrawRectangle(RedLit, null, new Rect(w - indSize - 2, 2, indSize, indSize));
            }

            if (ShowScale)
                DrawScale(dc, barAreaH, w);
        }

        private static void DrawBar(DrawingContext dc, double y, double bh, double w, float level, float peak)
        {
            // For w = 300 the 29 gaps take 43.5 px, leaving 256.5 / 30 = 8.55 px per segment, so
            // the row exactly fills the width.
            double gaps = (Segments - 1) * SegGap;
            double segW = Math.Max(1.0, (w - gaps) / Segments);
            // For example, level 0.5 is -6.02 dB, giving position 0.8997; times 30 that rounds to
            // 27, lighting segments 0-26. A level of 1.0 or more lights all 30.
            int active = (int)Math.Round(LinearToPos(level) * Segments);
            active = Math.Clamp(active, 0, Segments);

            for (int i = 0; i < Segments; i++)
            {
                double xs = i * (segW + SegGap);
                bool isActive = i < active;
                // Colour comes from the segment's fixed dB band, not from the current level, so
                // unlit segments keep a dim version of their zone colour.
                double segDb = MinDb + (i + 0.5) / Segments * 60.0;

                Brush b;
                if (segDb >= RedDb)
                    b = isActive ? RedLit : RedDim;
                else if (segDb >= YellowDb)
                    b = isActive ? YellowLit : YellowDim;
                else
                    b = isActive ? GreenLit : GreenDim;

                dc.DrawRectangle(b, null, new Rect(xs, y, segW, bh));
            }

            if (peak > 0.00001f)
            {
                // The marker uses the continuous dB position rather than the segment grid, so it
                // can sit between segments. Subtracting 1 centres the 2 px marker, and the clamp
                // keeps it inside the bar.
                double pk = LinearToPos(peak) * w;
                pk = Math.Clamp(pk - 1.0, 0, w - 2);
                // The peak is above 0.00001 here, so Log10 is finite. The colour thresholds match
                // the segments, but below -10 dB the marker is white instead of green.
                double peakDb = 20.0 * Math.Log10(peak);

                Brush pb;
                if (peakDb >= RedDb) pb = RedLit;
                else if (peakDb >= YellowDb) pb = YellowLit;
                else pb = PeakWhite;

                dc.DrawRectangle(pb, null, new Rect(pk, y, 2, bh));
            }
        }

        private void DrawScale(DrawingContext dc, double y, double w)
        {
            // PixelsPerDip lets FormattedText lay out the label glyphs for the monitor's DPI.
            double ppd = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;

            foreach (var (dB, label) in ScaleMarks)
            {
                // For example, with w = 300, -6 dB maps to 270 px and -60 dB to 0. Each tick is 1
                // px wide and 3 px tall, 1 px below the bars, with its label centred horizontally
                // 5 px down.
                double x = DbToX(dB, w);
                dc.DrawRectangle(ScaleColor, null, new Rect(x - 0.5, y + 1, 1, 3));
                var ft = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, ScaleTypeface, FontSz, ScaleColor, ppd);
                dc.DrawText(ft, new Point(x - ft.Width / 2.0, y + 5));
            }
        }

        private static double LinearToPos(float level)
        {
            // 20·log10 turns the amplitude into dB, which is shifted up by 60 and divided by 60.
            // So 0.001 (-60 dB) maps to 0 and 1.0 (0 dB) maps to 1. Values at or below 0.00001
            // return 0 before Log10 sees zero or a negative.
            if (level <= 0.00001f) return 0.0;
            return Math.Clamp((20.0 * Math.Log10(level) - MinDb) / (0.0 - MinDb), 0.0, 1.0);
        }

        private static double DbToX(double dB, double w)
        {
            // Same mapping as LinearToPos but starting from dB, then scaled to the pixel width.
            return Math.Clamp((dB - MinDb) / (0.0 - MinDb), 0.0, 1.0) * w;
        }
    }
}
