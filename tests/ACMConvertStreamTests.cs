/*
 * Tests ACMConvertStream.ConvertData between PCM formats built by AcmTests.Pcm and the u-Law
 * format ACM.FormatSuggest gives for tag 7. Each test opens a fresh stream in a using block and
 * compares output lengths or exact bytes. The last test checks that an impossible conversion fails
 * when the stream is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace AudioCodecManager.Tests
{
    public class ACMConvertStreamTests
    {
        /// <summary>
        /// Copies the shorts' memory as is, so the expected bytes assume little-endian order.
        /// </summary>
        private static byte[] Samples16(params short[] samples)
        {
            byte[] bytes = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        [Fact]
        public void ConvertsStereo16BitToMono8Bit()
        {
            using (ACMConvertStream stream = new ACMConvertStream(AcmTests.Pcm(22050, 16, 2), AcmTests.Pcm(22050, 8, 1)))
            {
                // Four stereo frames go in. The expected bytes fit averaging the two channels and
                // offsetting the high byte by 128: (0x1000+0x3000)/2 = 0x2000 gives 0x20+0x80 =
                // 0xA0, and (-256-768)/2 = -512 gives -2+128 = 126.
                byte[] output = stream.ConvertData(Samples16(0x1000, 0x3000, -256, -768, 32767, 32767, 0, 0));

                Assert.Equal(new byte[] { 0xA0, 126, 255, 128 }, output);
            }
        }

        [Fact]
        public void ChunksOfAnySizeGiveTheSameOutputAsOneCall()
        {
            // 3000 samples are 1500 stereo 16-bit frames, 6000 bytes in all.
            short[] samples = Enumerable.Range(0, 3000).Select(i => (short)(i * 37 - 20000)).ToArray();
            byte[] input = Samples16(samples);
            byte[] whole;
            List<byte> chunked = new List<byte>();

            using (ACMConvertStream stream = new ACMConvertStream(AcmTests.Pcm(8000, 16, 2), AcmTests.Pcm(8000, 8, 1)))
            {
                whole = stream.ConvertData(input);
            }
            using (ACMConvertStream stream = new ACMConvertStream(AcmTests.Pcm(8000, 16, 2), AcmTests.Pcm(8000, 8, 1)))
            {
                int offset = 0;
                // The sizes add up to 6000 and include odd sizes that split 4-byte frames, so the
                // final equality only holds if partial frames carry over between calls.
                foreach (int size in new[] { 1, 3, 1001, 2, 2999, 1994 })
                {
                    chunked.AddRange(stream.ConvertData(input.Skip(offset).Take(size).ToArray()));
                    offset += size;
                }
                Assert.Equal(input.Length, offset);
            }

            // Each 4-byte stereo 16-bit frame becomes one 8-bit mono byte.
            Assert.Equal(input.Length / 4, whole.Length);
            Assert.Equal(whole, chunked.ToArray());
        }

        [Fact]
        public void AChunkLongerThanOneSecondIsConvertedWhole()
        {
            using (ACMConvertStream stream = new ACMConvertStream(AcmTests.Pcm(8000, 16, 1), AcmTests.Pcm(8000, 8, 1)))
            {
                // 40000 bytes are 20000 samples, 2.5 seconds at 8000 Hz, and each sample comes out
                // as one byte.
                Assert.Equal(20000, stream.ConvertData(new byte[40000]).Length);
            }
        }

        [Fact]
        public void PcmToULawAndBackStaysWithinTheG711Step()
        {
            ACM_Native.WaveFormatEx pcm = AcmTests.Pcm(8000, 16, 1);
            ACM_Native.WaveFormatEx ulaw = ACM.FormatSuggest(pcm, 7);
            // 1024 samples in steps of 64 across the 16-bit range, nudged by i % 7 so they are not
            // all multiples of 64.
            short[] samples = Enumerable.Range(-32768 / 64, 1024).Select(i => (short)(i * 64 + i % 7)).ToArray();
            byte[] encoded;
            byte[] decoded;

            using (ACMConvertStream stream = new ACMConvertStream(pcm, ulaw))
            {
                encoded = stream.ConvertData(Samples16(samples));
            }
            using (ACMConvertStream stream = new ACMConvertStream(ulaw, pcm))
            {
                decoded = stream.ConvertData(encoded);
            }

            Assert.Equal(samples.Length, encoded.Length);
            for (int i = 0; i < samples.Length; i++)
            {
                int back = BitConverter.ToInt16(decoded, i * 2);
                // The tolerance grows with magnitude like G.711 steps, (|x|+132)/16: 8 for a
                // sample of 0 and 2056 for 32767.
                Assert.InRange(Math.Abs(back - samples[i]), 0, (Math.Abs(samples[i]) + 132) / 16);
            }
        }

        [Fact]
        public void ARateChangeCannotBeOpened()
        {
            // A change of sample rate is refused when the stream is opened, so the constructor
            // throws.
            ACMErrorException e = Assert.Throws<ACMErrorException>(
                () => new ACMConvertStream(AcmTests.Pcm(44100, 16, 2), AcmTests.Pcm(22050, 16, 2)));

            Assert.Equal("acmStreamOpen: ACMERR_NOTPOSSIBLE", e.ToString());
        }
    }
}
