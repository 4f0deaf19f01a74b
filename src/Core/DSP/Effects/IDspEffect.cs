/*
 * Contrato común de los efectos de una DspChain: un interruptor y la envoltura de la entrada en
 * su procesador.
 */
using NAudio.Wave;

namespace EvreRia.Core.DSP.Effects;

public interface IDspEffect
{
    /// <summary>Solo los efectos activos entran en la cadena al reconstruirla.</summary>
    bool IsEnabled { get; set; }

    /// <summary>Envuelve la entrada en un procesador nuevo de este efecto.</summary>
    ISampleProvider Process(ISampleProvider input);
}
