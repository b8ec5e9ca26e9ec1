/*
 * Tests the static ACM queries (driver, tag and format listings, metrics, format suggestion and
 * largest format size) and ACMErrorException.ThrowIfError. The expected values describe two
 * drivers, a PCM converter and a u-Law codec. Pcm builds the WaveFormatEx values these tests and
 * ACMConvertStreamTests both use. Failures are checked through the exception's Error value or its
 * "call: ERROR" ToString form.
 */
using System.Linq;
using Xunit;

namespace AudioCodecManager.Tests
{
    public class AcmTests
    {
        /// <summary>
        /// A PCM format as a caller fills it in.
        /// </summary>
        internal static ACM_Native.WaveFormatEx Pcm(int rate, int bits, int channels)
        {
            ACM_Native.WaveFormatEx format = new ACM_Native.WaveFormatEx();
            format.wFormatTag = 1;
            format.nChannels = (short)channels;
            format.nSamplesPerSec = rate;
            // Block align is bytes per frame: 16-bit stereo gives 2*16/8 = 4, and at 22050 Hz that
            // makes nAvgBytesPerSec 88200. cbSize stays 0.
            format.nBlockAlign = (short)(channels * bits / 8);
            format.nAvgBytesPerSec = rate * format.nBlockAlign;
            format.wBitsPerSample = (short)bits;
            return format;
        }

        [Fact]
        public void GetDriversListGivesEachDriverWithItsNamesAndFlags()
        {
            ACM_Native.ACMDriverDetails[] drivers = ACM.GetDriversList();

            // Drivers come in this order, and each reports exactly one format tag.
            Assert.Equal(new[] { "PCM", "G.711" }, drivers.Select(d => d.szShortName));
            Assert.Equal(new[] { "PCM Converter", "G.711 u-Law Codec" }, drivers.Select(d => d.szLongName));
            Assert.Equal(new uint[] { 0x2, 0x1 }, drivers.Select(d => d.fdwSupport));
            Assert.All(drivers, d => Assert.Equal(1u, d.cFormatTags));
        }

        [Fact]
        public void GetTagFormatsListGivesTheTagsOfAllDrivers()
        {
            ACM_Native.ACMFormatTagDetails[] tags = ACM.GetTagFormatsList();

            // There is one tag per driver, in driver order: tag 1 with 16 standard formats and tag
            // 7 with 8.
            Assert.Equal(new uint[] { 1, 7 }, tags.Select(t => t.dwFormatTag));
            Assert.Equal(new[] { "PCM", "u-Law" }, tags.Select(t => t.szFormatTag));
            Assert.Equal(new uint[] { 16, 8 }, tags.Select(t => t.cStandardFormats));
        }

        [Fact]
        public void GetFormatListGivesEveryFormatOfTheTagWithItsFormat()
        {
            FormatDetails[] formats = ACM.GetFormatList(1);

            Assert.Equal(16, formats.Length);
            // Indexes run 0 to 15 in order, and each name is built from rate, bits and channel
            // count.
            Assert.Equal(Enumerable.Range(0, 16).Select(i => (uint)i), formats.Select(f => f.Index));
            Assert.Equal("8000 Hz, 8 Bit, Mono", formats[0].Name);
            Assert.Equal("22050 Hz, 16 Bit, Stereo", formats[11].Name);
            Assert.Equal("44100 Hz, 16 Bit, Stereo", formats[15].Name);
            foreach (FormatDetails f in formats)
            {
                Assert.Equal(1u, f.Tag);
                Assert.Equal(1, f.format.wFormatTag);
                string expected = f.format.nSamplesPerSec + " Hz, " + f.format.wBitsPerSample + " Bit, "
                    + (f.format.nChannels == 1 ? "Mono" : "Stereo");
                Assert.Equal(expected, f.Name);
            }

            // A listed format is what a stream opens with.
            using (ACMConvertStream stream = new ACMConvertStream(Pcm(8000, 16, 1), formats[0].format))
            {
                // formats[0] is 8000 Hz 8-bit mono. The little-endian sample 0x1000 keeps its high
                // byte 0x10, plus 128, giving 0x90.
                Assert.Equal(new byte[] { 0x90 }, stream.ConvertData(new byte[] { 0x00, 0x10 }));
            }
            // A tag that no driver lists makes the lookup fail inside acmFormatTagDetails.
            ACMErrorException e = Assert.Throws<ACMErrorException>(() => ACM.GetFormatList(85));
            Assert.Equal("acmFormatTagDetails: ACMERR_NOTPOSSIBLE", e.ToString());
        }

        [Fact]
        public void GetMetricsCountsDriversAndRefusesAnUnsupportedMetric()
        {
            Assert.Equal(2, ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_COUNT_DRIVERS));
            Assert.Equal(1, ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_COUNT_CODECS));
            // The maximum format size, 18, matches the largest format size reported below for tags
            // 7 and 0.
            Assert.Equal(18, ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_MAX_SIZE_FORMAT));

            ACMErrorException e = Assert.Throws<ACMErrorException>(
                () => ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_HARDWARE_WAVE_INPUT));
            // An unsupported metric is identified by the Error value rather than by message text.
            Assert.Equal(ACM_Native.ACMErrorEnum.NOTSUPPORTED, e.Error);
        }

        [Fact]
        public void FormatTagDetailsAndLargestFormatSize()
        {
            ACM_Native.ACMFormatTagDetails details = ACM.FormatTagDetails(7, false);

            Assert.Equal("u-Law", details.szFormatTag);
            // PCM alone needs 16 bytes, u-Law 18, and tag 0 also returns 18.
            Assert.Equal(16u, ACM.GetLargestFormatSize(1));
            Assert.Equal(18u, ACM.GetLargestFormatSize(7));
            Assert.Equal(18u, ACM.GetLargestFormatSize(0));
        }

        [Fact]
        public void FormatSuggestGivesAFormatWithTheTagOrThrows()
        {
            // A u-Law suggestion for 22050 Hz 16-bit stereo keeps rate and channels and drops to 8
            // bits, so block align is 2 and bytes per second 22050*2 = 44100.
            ACM_Native.WaveFormatEx suggested = ACM.FormatSuggest(Pcm(22050, 16, 2), 7);

            Assert.Equal(7, suggested.wFormatTag);
            Assert.Equal(2, suggested.nChannels);
            Assert.Equal(22050, suggested.nSamplesPerSec);
            Assert.Equal(8, suggested.wBitsPerSample);
            Assert.Equal(2, suggested.nBlockAlign);
            Assert.Equal(44100, suggested.nAvgBytesPerSec);

            // An 8-bit source gets no u-Law suggestion.
            ACMErrorException e = Assert.Throws<ACMErrorException>(() => ACM.FormatSuggest(Pcm(22050, 8, 2), 7));
            Assert.Equal("acmFormatSuggest: ACMERR_NOTPOSSIBLE", e.ToString());
        }

        [Fact]
        public void ThrowIfErrorThrowsOnAnyNonzeroCodeWithItsNameAndError()
        {
            // Zero means success, so the call returns without throwing.
            ACMErrorException.ThrowIfError("acmStreamClose", 0);

            ACMErrorException e = Assert.Throws<ACMErrorException>(
                () => ACMErrorException.ThrowIfError("acmStreamConvert", 514));
            Assert.Equal(ACM_Native.ACMErrorEnum.ACMERR_UNPREPARED, e.Error);
            Assert.Equal("acmStreamConvert: ACMERR_UNPREPARED", e.ToString());
        }
    }
}
