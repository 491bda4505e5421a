/*
 * Scales every sample on every channel by one fixed linear gain that is worked out once from a
 * decibel value.
 */
using System;

namespace Evdanex.AppStudio.Runtime.Media
{
  public class AmplifierFilter : MediaFilter
  {
    public float GainDb { get; }

    private readonly float _voltageAmplificationFactor;

    public AmplifierFilter(float gainDb)
    {
      GainDb = gainDb;
      // Converts decibels to an amplitude ratio: 6 dB gives 10^(6/20) ≈ 1.995, 0 dB gives 1, and
      // −20 dB gives 0.1.
      _voltageAmplificationFactor = (float)Math.Pow(10, gainDb / 20);
    }

    public override double Process(double data, short channel) => data * _voltageAmplificationFactor;
  }
}
