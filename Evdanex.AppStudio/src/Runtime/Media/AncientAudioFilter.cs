/*
 * Builds a chain of filters from stored configuration data: an input amplifier comes first, then
 * one peak biquad for each stored filter row with a nonzero gain, in Position order. The id-based
 * CreateAsync loads the configuration item and hands it to the DataItem overload, which assembles
 * the chain. Process runs each sample through the chain in list order. OnReset passes the media
 * format to every filter, so the biquads can rebuild their per-channel state and coefficients.
 * CreateRemoteAsync returns a filter that sends only the configuration id to a remote hub under
 * the name "AncientAudio".
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime.Media
{
    public class AncientAudioFilter : MediaFilter
    {
        /// <summary>
        /// Index 0 holds the input amplifier and the biquads follow in Position order, so each
        /// sample is amplified before it is equalized.
        /// </summary>
        private readonly List<IMediaFilter> _filters=new List<IMediaFilter>();
        /// <summary>
        /// Created on the first call to GetDisabledFilter and returned again on later calls.
        /// </summary>
        private IMediaFilter _disabledFilter=null;

        public static async Task<AncientAudioFilter> CreateAsync(MobileHost mh, int configurationId,double sampleRate=44100)
        {
            var dataConfig = await mh.Data.GetDataItemAsync(new MobileQuery { ObjectName = "Configuration", 
                Criteria = new Filter { Conditions = { new FilterCondition( "ConfigurationId",configurationId.ToString()) } } }).ConfigureAwait(false);
            return await CreateAsync(dataConfig, sampleRate).ConfigureAwait(false);
        }

        /// <summary>
        /// Private, so instances come only from CreateAsync, which always adds the amplifier to
        /// _filters.
        /// </summary>
        private AncientAudioFilter() { }

        public static async Task<AncientAudioFilter> CreateAsync(DataItem diConfig, double sampleRate = 44100)
        {
            var configurationId = await diConfig.GetIntegerAsync("ConfigurationId").ConfigureAwait(false);

            var audioFilter=new AncientAudioFilter();

            var inputGain = await diConfig.GetDecimalAsync("InputGain").ConfigureAwait(false);

            audioFilter._filters.Add(new AmplifierFilter((float)inputGain));

            var diFilters = await diConfig.MobileHost.Data.GetAllDataAsync(new MobileQuery { ObjectName = "Filter", 
                Criteria = new Filter { Conditions = { new FilterCondition("ConfigurationId", configurationId.ToString()) } },
                Orders={ new ViewOrder { PropertyName = "Position" } } }).ConfigureAwait(false);
            foreach (var diFilter in diFilters)
            {
                var gain = await diFilter.GetDecimalAsync("Gain").ConfigureAwait(false);
                // A 0 dB peak gives A = 1, which makes the numerator and denominator coefficients
                // equal and the filter pass samples unchanged, so such rows are skipped.
                if (gain == 0) continue;
                var frequency = await diFilter.GetDecimalAsync("Frequency").ConfigureAwait(false);
                var quality = await diFilter.GetDecimalAsync("Quality").ConfigureAwait(false);

                // The stored decimals are converted to double. The sampleRate argument is only the
                // starting rate: OnReset recomputes the coefficients if the media rate differs.
                var biquadFilter = new BiquadFilter(BiquadFilterImplementation.DirectForm1, BiquadFilterType.Peak,(double)frequency,sampleRate, (double)quality, (double)gain);
                audioFilter._filters.Add(biquadFilter);
            }
            return audioFilter;
        }

        public override IMediaFilter GetDisabledFilter()
        {
            return _disabledFilter ?? (_disabledFilter = new AmplifierFilter(-10));
        }

        protected override void OnReset(MediaInfo mi)
        {
            foreach (var af in _filters)
            {
                af.Reset(mi);
            }
        }

        public override double Process(double data, short channel)
        {
            // A chain built by CreateAsync always holds the amplifier, so Count is zero only for
            // an instance that was not built there.
            if (_filters.Count == 0)
            {
                throw new InvalidOperationException("Not initialized");
            }

            for (int i = 0; i < _filters.Count; i++)
            {
                data = _filters[i].Process(data, channel);
            }
            return data;
        }

        public static Task<IMediaFilter> CreateRemoteAsync(MobileHost mh, int configurationId)
        {
            return Task.FromResult<IMediaFilter>(new AncientAudioRemoteFilter(mh, configurationId));
        }

        private class AncientAudioRemoteFilter : RemoteMediaFilter
        {
            public AncientAudioRemoteFilter(MobileHost mh, int configurationId) : base(mh, "AncientAudio")
            {
                // RemoteMediaFilter passes Parameters to the hub client when it connects, so the
                // remote side receives the id as a string.
                Parameters["ConfigurationId"] = configurationId.ToString();
            }

            private IMediaFilter _disabledFilter = null;

            public override IMediaFilter GetDisabledFilter()
            {
                return _disabledFilter ?? (_disabledFilter = new AmplifierFilter(-10));
            }
        }
    }
}
