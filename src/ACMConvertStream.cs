/*
 * Converts audio between two wave formats through one ACM stream opened in the constructor. Each
 * ConvertData call joins the source bytes ACM left unconsumed last time with the new ones. It
 * converts them through a single reusable ACMConvertStreamHeader and keeps the new leftover for
 * the next call. The header is rebuilt only when the input outgrows it, and Dispose disposes it
 * before closing the stream whose handle it uses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AudioCodecManager
{
    public class ACMConvertStream : IDisposable
    {
        public static int StreamCounter = 0;
        public static int count = 0;
        private static Dictionary<uint, uint> acmStreamSizeHash = new Dictionary<uint, uint>();

        internal IntPtr handle = IntPtr.Zero;
        private bool isDisposed = false;
        private ACMConvertStreamHeader header = null;
        private uint headerSize = 0;
        private byte[] previousUnusedData = new byte[0];
        private bool isFirstDataConvert = true;

        public ACMConvertStream(ACM_Native.WaveFormatEx src, ACM_Native.WaveFormatEx dst)
        {
            // A null driver handle lets ACM choose a driver able to convert src to dst.
            // NONREALTIME also allows drivers that can't convert in real time.
            ACMErrorException.ThrowIfError("acmStreamOpen",
                ACM_Native.acmStreamOpen(
                    ref handle,
                    IntPtr.Zero,
                    ref src,
                    ref dst,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    new GCHandle(),
                    ACM_Native.StreamOpenFlags.ACM_STREAMOPENF_NONREALTIME));
            isFirstDataConvert = true;
            // Starts with a header sized for one second of source, for example 176400 bytes for
            // 44.1 kHz 16-bit stereo.
            MakeHeader((uint)src.nAvgBytesPerSec);
        }
        public byte[] ConvertData(byte[] data)
        {
            lock(this)
            {
                // Example: 30 leftover bytes plus 4000 new bytes need 4030, so the existing header
                // is kept as long as headerSize is at least 4030.
                MakeHeader((uint)(previousUnusedData.Length + data.Length));

                if(header != null)
                {
                    // BLOCKALIGN is set on every call, so ACM converts only whole source blocks
                    // and the remainder comes back through GetUnusedSrcData. START is added on the
                    // first call only.
                    ACM_Native.ACMStreamConvertFlags convertFlag = ACM_Native.ACMStreamConvertFlags.ACM_STREAMCONVERTF_BLOCKALIGN;

                    if (isFirstDataConvert)
                        convertFlag |= ACM_Native.ACMStreamConvertFlags.ACM_STREAMCONVERTF_START;

                    byte[] convertedData = header.ConvertData(
                        previousUnusedData, data, convertFlag);

                    previousUnusedData = header.GetUnusedSrcData();
                    isFirstDataConvert = false;
                    return convertedData;
                }
                return new byte[0];
            }
        }
        private void MakeHeader(uint srcSize)
        {
            // The header only grows. With headerSize 176400 and srcSize 200000, the old header is
            // unprepared and unpinned, and the new one gets a destination buffer sized by
            // acmStreamSize.
            if(header == null || headerSize < srcSize)
            {
                if (header != null)
                    header.Dispose();

                uint dstSize = GetDestStreamSize(srcSize);
                header = new ACMConvertStreamHeader(this, srcSize, dstSize);

                headerSize = srcSize;
            }
        }
        /// <summary>
        /// ACM_STREAMSIZEF_SOURCE makes srcSize a source length, and ACM returns in dstSize the
        /// destination bytes needed to hold its conversion.
        /// </summary>
        private uint GetDestStreamSize(uint srcSize)
        {
            uint dstSize = 0;
            ACMErrorException.ThrowIfError("acmStreamSize",
                ACM_Native.acmStreamSize(
                    handle, srcSize, ref dstSize,
                    ACM_Native.StreamSizeFlags.ACM_STREAMSIZEF_SOURCE));

            return dstSize;
        }

        ~ACMConvertStream()
        {
            try
            {
                Dispose();
            }
            catch
            { }
        }
        public void Dispose()
        {
            GC.SuppressFinalize(this);

            if (isDisposed)
                return;

            if (header != null)
                header.Dispose();

            ACMErrorException.ThrowIfError("acmStreamClose",
                ACM_Native.acmStreamClose(handle, 0));
            isDisposed = true;
        }
    }
}
