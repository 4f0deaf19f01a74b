/*
 * Declares four attached properties any DependencyObject, such as a button, can carry: images for
 * normal, disabled and flashing appearances, plus an IsFlashing flag. Each is registered with
 * plain metadata and no change callback, so the class only stores values and draws nothing itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvreRia.Views.Controls
{
    /// <summary>
    /// Attached properties para Button styled con imágenes (Normal/Disabled/Flash)
    /// </summary>
    public static class TBtn
    {
        /// <summary>
        /// The static GetX/SetX pair for each property is the accessor pattern XAML needs to set it
        /// as TBtn.X. Every image property defaults to null.
        /// </summary>
        public static readonly DependencyProperty NormalSourceProperty =
            DependencyProperty.RegisterAttached("NormalSource", typeof(ImageSource), typeof(TBtn),
                new PropertyMetadata(null));

        public static ImageSource GetNormalSource(DependencyObject d) => (ImageSource)d.GetValue(NormalSourceProperty);
        public static void SetNormalSource(DependencyObject d, ImageSource value) => d.SetValue(NormalSourceProperty, value);

        public static readonly DependencyProperty DisabledSourceProperty =
            DependencyProperty.RegisterAttached("DisabledSource", typeof(ImageSource), typeof(TBtn),
                new PropertyMetadata(null));

        public static ImageSource GetDisabledSource(DependencyObject d) => (ImageSource)d.GetValue(DisabledSourceProperty);
        public static void SetDisabledSource(DependencyObject d, ImageSource value) => d.SetValue(DisabledSourceProperty, value);

        public static readonly DependencyProperty FlashSourceProperty =
            DependencyProperty.RegisterAttached("FlashSource", typeof(ImageSource), typeof(TBtn),
                new PropertyMetadata(null));

        public static ImageSource GetFlashSource(DependencyObject d) => (ImageSource)d.GetValue(FlashSourceProperty);
        public static void SetFlashSource(DependencyObject d, ImageSource value) => d.SetValue(FlashSourceProperty, value);

        /// <summary>
        /// Defaults to false; setting it only records the flag and triggers nothing here.
        /// </summary>
        public static readonly DependencyProperty IsFlashingProperty =
            DependencyProperty.RegisterAttached("IsFlashing", typeof(bool), typeof(TBtn),
                new PropertyMetadata(false));

        public static bool GetIsFlashing(DependencyObject d) => (bool)d.GetValue(IsFlashingProperty);
        public static void SetIsFlashing(DependencyObject d, bool value) => d.SetValue(IsFlashingProperty, value);
    }
}
