namespace EvreRia.Views.Controls
{
    /// <summary>Qué dibujan los vúmetros: nivel RMS con el pico retenido, o sólo el nivel.</summary>
    public enum MeterMode
    {
        RMSWithPeakHold,
        VUOnly,
    }
}
