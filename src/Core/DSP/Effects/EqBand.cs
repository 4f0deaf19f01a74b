/*
 * Plain settings for one equalizer band, read by the equalizer's filters.
 */
namespace EvreRia.Core.DSP.Effects
{
    public class EqBand
    {
        public float Frequency { get; set; }
        public float Bandwidth { get; set; } = 1.0f;
        public float Gain { get; set; }
    }
}
