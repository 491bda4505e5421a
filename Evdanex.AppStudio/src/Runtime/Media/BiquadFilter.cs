/*
 * Computes the five coefficients of a second-order recursive filter from its type, frequency,
 * sample rate, Quality and gain in dB, and applies them one sample at a time with separate history
 * for each channel. The constructor calls Initialize once. Reset from the base class then reaches
 * OnReset, which replaces the state array to match the channel count and recomputes the
 * coefficients only when the sample rate has changed. The DirectForm1 implementation supports only
 * Peak and uses the square root of the linear gain. Every other implementation uses
 * tangent-prewarped formulas for six filter types. Process selects the difference equation by
 * Implementation.
 */
using System;

namespace Evdanex.AppStudio.Runtime.Media
{
    public class BiquadFilter : MediaFilter
    {
        /// <summary>
        /// The coefficients are stored already divided by a0, so the difference equations in
        /// Process need no leading division.
        /// </summary>
        private double _b0;
        private double _b1;
        private double _b2;
        private double _a1;
        private double _a2;

        public BiquadFilterImplementation Implementation { get; }
        public BiquadFilterType Type { get; }
        public double Frequency { get; }
        public double SampleRate { get; private set; }
        public double Quality { get; }
        public double PeakGainDb { get; }

        /// <summary>
        /// Until Reset supplies the real channel count, only channel 0 has state.
        /// </summary>
        private State[] _channel2State= CreateState(1);

        public BiquadFilter(BiquadFilterImplementation implementation, BiquadFilterType type, double frequency, double sampleRate, double quality, double peakGainDb)
        {
            this.Implementation = implementation;
            this.Type = type;
            this.Frequency = frequency;
            this.SampleRate = sampleRate;
            this.Quality = quality;
            this.PeakGainDb = peakGainDb;

            Initialize();
        }

        /// <summary>
        /// Each channel gets a fresh State with all values at zero, so calling it also clears all
        /// filter history.
        /// </summary>
        private static State[] CreateState(int channelCount)
        {
            var state = new State[channelCount];
            for (int i = 0; i < state.Length; i++)
            {
                state[i] = new State();
            }
            return state;
        }

        protected override void OnReset(MediaInfo mi)
        {
            _channel2State = CreateState(mi.ChannelCount);
            // The coefficients depend on Frequency / SampleRate. For example, a filter built for
            // 44100 Hz and reset with 48000 Hz media is recomputed here, while a reset at the same
            // rate only clears the state.
            if (this.SampleRate != mi.SampleRate)
            {
                this.SampleRate = mi.SampleRate;
                Initialize();
            }
        }

        private void Initialize()
        {

            // Frequency in cycles per sample. For example, 1000 Hz at 44100 Hz gives about 0.0227.
            double w0 = Frequency / SampleRate;
            double A, w0T = 2 * Math.PI * w0, alpha;
            switch (Implementation)
            {
                case BiquadFilterImplementation.DirectForm1:
                    // A is the square root of the linear amplitude gain. For example, +6 dB gives
                    // 10^0.3 ≈ 1.995, so A ≈ 1.413.
                    A = Math.Sqrt(Math.Pow(10, PeakGainDb / 20));
                    w0T = 2 * Math.PI * w0;
                    // A larger Quality gives a smaller alpha, and therefore a narrower band around
                    // the frequency.
                    alpha = Math.Sin(w0T) / (2 * Quality);
                    switch (Type)
                    {
                        case BiquadFilterType.Peak:
                            // The leading denominator coefficient. Every other coefficient is
                            // divided by it, so the stored a0 is effectively 1.
                            double a0 = 1 + alpha / A;

                            _b0 = (1 + alpha * A) / a0;
                            _b1 = -2 * Math.Cos(w0T) / a0;
                            _b2 = (1 - alpha * A) / a0;
                            // In the peak form the x[n-1] and y[n-1] terms share the same value,
                            // so a1 reuses b1.
                            _a1 = _b1;
                            _a2 = (1 - alpha / A) / a0;
                            break;
                        default:
                            // For DirectForm1, any type other than Peak is rejected here.
                            throw new IndexOutOfRangeException(string.Format("Unknown type: {0}", Type));
                    }

                    break;
                default:
                    {
                        double K, norm;
                        // Here A is the full linear gain of the absolute dB value, and the sign of
                        // PeakGainDb chooses the boost or cut branch. K is tan(pi·w0). For
                        // example, w0 = 0.25 (a quarter of the sample rate) gives K = 1.
                        A = Math.Pow(10, Math.Abs(PeakGainDb) / 20);
                        K = Math.Tan(Math.PI * w0);
                        switch (Type)
                        {
                            case BiquadFilterType.LowPass:
                                // Worked example for the low-pass case with K = 1 and Quality = 1:
                                // norm = 1/3, b0 = 1/3, b1 = 2/3, b2 = 1/3, a1 = 0, a2 = 1/3.
                                norm = 1 / (1 + K / Quality + K * K);
                                _b0 = K * K * norm;
                                _b1 = 2 * _b0;
                                _b2 = _b0;
                                _a1 = 2 * (K * K - 1) * norm;
                                _a2 = (1 - K / Quality + K * K) * norm;
                                break;
                            case BiquadFilterType.HighPass:
                                norm = 1 / (1 + K / Quality + K * K);
                                _b0 = 1 * norm;
                                _b1 = -2 * _b0;
                                _b2 = _b0;
                                _a1 = 2 * (K * K - 1) * norm;
                                _a2 = (1 - K / Quality + K * K) * norm;
                                break;
                            case BiquadFilterType.BandPass:
                                norm = 1 / (1 + K / Quality + K * K);
                                _b0 = K / Quality * norm;
                                _b1 = 0;
                                _b2 = -_b0;
                                _a1 = 2 * (K * K - 1) * norm;
                                _a2 = (1 - K / Quality + K * K) * norm;
                                break;
                            case BiquadFilterType.Notch:
                                norm = 1 / (1 + K / Quality + K * K);
                                _b0 = (1 + K * K) * norm;
                                _b1 = 2 * (K * K - 1) * norm;
                                _b2 = _b0;
                                _a1 = _b1;
                                _a2 = (1 - K / Quality + K * K) * norm;
                                break;
                            case BiquadFilterType.Peak:
                                // For a boost, A scales the numerator terms. For a cut, the same
                                // positive A moves to the denominator, so a -6 dB cut mirrors a +6
                                // dB boost.
                                if (PeakGainDb >= 0)
                                {
                                    norm = 1 / (1 + 1 / Quality * K + K * K);
                                    _b0 = (1 + A / Quality * K + K * K) * norm;
                                    _b1 = 2 * (K * K - 1) * norm;
                                    _b2 = (1 - A / Quality * K + K * K) * norm;
                                    _a1 = _b1;
                                    _a2 = (1 - 1 / Quality * K + K * K) * norm;
                                }
                                else
                                {
                                    norm = 1 / (1 + A / Quality * K + K * K);
                                    _b0 = (1 + 1 / Quality * K + K * K) * norm;
                                    _b1 = 2 * (K * K - 1) * norm;
                                    _b2 = (1 - 1 / Quality * K + K * K) * norm;
                                    _a1 = _b1;
                                    _a2 = (1 - A / Quality * K + K * K) * norm;
                                }
                                break;
                            case BiquadFilterType.LowShelf:
                                // The shelf formulas use a fixed √2 in place of 1/Quality, so
                                // Quality has no effect on the shelf types.
                                if (PeakGainDb >= 0)
                                {
                                    norm = 1 / (1 + Math.Sqrt(2) * K + K * K);
                                    _b0 = (1 + Math.Sqrt(2 * A) * K + A * K * K) * norm;
                                    _b1 = 2 * (A * K * K - 1) * norm;
                                    _b2 = (1 - Math.Sqrt(2 * A) * K + A * K * K) * norm;
                                    _a1 = 2 * (K * K - 1) * norm;
                                    _a2 = (1 - Math.Sqrt(2) * K + K * K) * norm;
                                }
                                else
                                {
                                    norm = 1 / (1 + Math.Sqrt(2 * A) * K + A * K * K);
                                    _b0 = (1 + Math.Sqrt(2) * K + K * K) * norm;
                                    _b1 = 2 * (K * K - 1) * norm;
                                    _b2 = (1 - Math.Sqrt(2) * K + K * K) * norm;
                                    _a1 = 2 * (A * K * K - 1) * norm;
                                    _a2 = (1 - Math.Sqrt(2 * A) * K + A * K * K) * norm;
                                }
                                break;
                            case BiquadFilterType.HighShelf:
                                if (PeakGainDb >= 0)
                                {
                                    norm = 1 / (1 + Math.Sqrt(2) * K + K * K);
                                    _b0 = (A + Math.Sqrt(2 * A) * K + K * K) * norm;
                                    _b1 = 2 * (K * K - A) * norm;
                                    _b2 = (A - Math.Sqrt(2 * A) * K + K * K) * norm;
                                    _a1 = 2 * (K * K - 1) * norm;
                                    _a2 = (1 - Math.Sqrt(2) * K + K * K) * norm;
                                }
                                else
                                {
                                    norm = 1 / (A + Math.Sqrt(2 * A) * K + K * K);
                                    _b0 = (1 + Math.Sqrt(2) * K + K * K) * norm;
                                    _b1 = 2 * (K * K - 1) * norm;
                                    _b2 = (1 - Math.Sqrt(2) * K + K * K) * norm;
                                    _a1 = 2 * (K * K - A) * norm;
                                    _a2 = (A - Math.Sqrt(2 * A) * K + K * K) * norm;
                                }
                                break;
                            default:
                                // Types that have no case above are rejected.
                                throw new IndexOutOfRangeException(string.Format("Unknown type: {0}", Type));
                        }

                    }
                    break;
            }
        }

        /// <summary>
        /// _x_1/_x_2 and _y_1/_y_2 hold the last two inputs and outputs used by DirectForm1.
        /// _s1/_s2 are the two delay registers used by DirectForm2Transposed. Each implementation
        /// touches only its own pair.
        /// </summary>
        private class State
        {
            public double _x_1;
            public double _x_2;
            public double _y_1;
            public double _y_2;
            public double _s1;
            public double _s2;
        }

        public override double Process(double x, short channel)
        {
            // channel must be below the channel count given to the last Reset, or 0 before any
            // Reset.
            var state = _channel2State[channel];
            var result = Implementation;
            switch (result)
            {
                case BiquadFilterImplementation.DirectForm1:
                    // y[n] = b0·x[n] + b1·x[n-1] + b2·x[n-2] − a1·y[n-1] − a2·y[n-2].
                    double y=_b0 * x + _b1 * state._x_1 + _b2 * state._x_2 - _a1 * state._y_1 - _a2 * state._y_2;

                    // The history shifts only after y is computed, so the next call sees this
                    // sample as the most recent one.
                    state._x_2 = state._x_1;
                    state._x_1 = x;
                    state._y_2 = state._y_1;
                    state._y_1 = y;
                    return y;

                case BiquadFilterImplementation.DirectForm2Transposed:
                    // The output comes straight from the first register. Then _s1 is updated
                    // before _s2 is overwritten, because _s1 needs the old _s2.
                    double zn = _b0 * x + state._s1;
                    state._s1 = _b1 * x - _a1 * zn + state._s2;
                    state._s2 = _b2 * x - _a2 * zn;
                    return zn;
                default:
                    // Implementations without a case here are rejected.
                    throw new IndexOutOfRangeException($"{Implementation}");
            }
        }

    }
}
