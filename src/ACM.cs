/*
 * Wraps ACM queries in static helpers that return managed arrays. The three enumerations share one
 * pattern. A new List is wrapped in a GCHandle and passed to ACM as the instance value, and ACM
 * calls the matching private callback once per item. The callback recovers the list through Target
 * and appends an entry, and the handle is freed in a finally block before the list is copied out.
 * Every native result code goes through ACMErrorException.ThrowIfError. GetFormatList and
 * FormatSuggest first ask GetLargestFormatSize for the tag's largest format in bytes and size
 * their buffers from it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AudioCodecManager
{
    public class ACM
    {
        #region Internal members

        /// <summary>
        /// Called once per installed driver by acmDriverEnum. The driver id only identifies the
        /// driver, so its details are fetched here, and cbStruct must be set first so ACM knows how
        /// much of the struct to fill. Returning 1 asks ACM to go on to the next driver.
        /// </summary>
        private static int DriverEnumCallback(IntPtr hadid, GCHandle dwInstance, uint fdwSupport)
        {
            List<ACM_Native.ACMDriverDetails> list = dwInstance.Target as List<ACM_Native.ACMDriverDetails>;

            ACM_Native.ACMDriverDetails details = new ACM_Native.ACMDriverDetails();
            details.cbStruct = (uint)Marshal.SizeOf(details);

            ACMErrorException.ThrowIfError("acmDriverDetails",
                ACM_Native.acmDriverDetails(hadid, ref details, 0));

            list.Add(details);

            return 1;
        }
        /// <summary>
        /// Called once per format tag. afd is the struct ACM filled for this tag, and adding it to
        /// the list stores a copy of the value, so later callbacks that refill afd leave stored
        /// entries unchanged.
        /// </summary>
        private static int FormatTagEnumCallback(IntPtr hadid, ref ACM_Native.ACMFormatTagDetails afd,
            GCHandle dwInstance, uint fdwSupport)
        {
            List<ACM_Native.ACMFormatTagDetails> list = dwInstance.Target as List<ACM_Native.ACMFormatTagDetails>;

            list.Add(afd);

            return 1;
        }
        /// <summary>
        /// Keeps the index, tag and display name, and copies the format that ACM wrote at pafd.pwfx
        /// for this call.
        /// </summary>
        private static int FormatEnumCallback(IntPtr hadid, ref ACM_Native.ACMFormatDetails pafd,
            GCHandle dwInstance, uint fdwSupport)
        {
            List<FormatDetails> list = dwInstance.Target as List<FormatDetails>;

            FormatDetails fd = new FormatDetails();
            fd.Index = pafd.dwFormatIndex;
            fd.Tag = pafd.dwFormatTag;
            fd.Name = pafd.szFormat;
            fd.format = (ACM_Native.WaveFormatEx)Marshal.PtrToStructure(pafd.pwfx, typeof(ACM_Native.WaveFormatEx));

            list.Add(fd);

            return 1;
        }
        #endregion

        /// <summary>
        /// The GCHandle keeps the list reachable while native code holds only the handle. It is
        /// freed once enumeration has returned or thrown.
        /// </summary>
        public static ACM_Native.ACMDriverDetails[] GetDriversList()
        {
            List<ACM_Native.ACMDriverDetails> list = new List<ACM_Native.ACMDriverDetails>();
            GCHandle handle = GCHandle.Alloc(list);
            try
            {
                ACMErrorException.ThrowIfError("acmDriverEnum",
                    ACM_Native.acmDriverEnum(DriverEnumCallback, handle, 0));
            }
            finally
            {
                handle.Free();
            }
            return list.ToArray();
        }
        /// <summary>
        /// With a null driver handle and zero flags, tagDetails serves only as the struct ACM
        /// refills for each callback, so just cbStruct is set beforehand.
        /// </summary>
        public static ACM_Native.ACMFormatTagDetails[] GetTagFormatsList()
        {
            ACM_Native.ACMFormatTagDetails tagDetails = new ACM_Native.ACMFormatTagDetails();
            tagDetails.cbStruct = (uint)Marshal.SizeOf(tagDetails);


            List<ACM_Native.ACMFormatTagDetails> list = new List<ACM_Native.ACMFormatTagDetails>();
            GCHandle handle = GCHandle.Alloc(list);

            try
            {
                ACMErrorException.ThrowIfError(
                    "acmFormatTagEnum",
                    ACM_Native.acmFormatTagEnum(
                    IntPtr.Zero,
                    ref tagDetails,
                    FormatTagEnumCallback,
                    handle,
                    0));
            }
            finally
            {
                handle.Free();
            }


            return list.ToArray();
        }
        /// <summary>
        /// Lists the standard formats of one tag. The ACM_FORMATENUMF_WFORMATTAG flag restricts the
        /// enumeration to the tag held both in dwFormatTag and in the buffer's wFormatTag, which is
        /// why both are set. cbwfx gives ACM the tag's largest format size, while the allocation
        /// may be bigger: for a tag whose largest format is 50 bytes, 318 bytes (the WaveFormatEx
        /// size) are allocated and cbwfx is 50.
        /// </summary>
        public static FormatDetails[] GetFormatList(UInt16 tagId)
        {
            uint size = GetLargestFormatSize(tagId);


            ACM_Native.ACMFormatDetails formatDetails = new ACM_Native.ACMFormatDetails();
            ACM_Native.WaveFormatEx waveFormat = new ACM_Native.WaveFormatEx();

            // The buffer spans the whole WaveFormatEx, including its 300-byte extra area, or the
            // tag's largest format where that is larger, because the enumeration writes each
            // format into it.
            IntPtr waveFormatPtr = Marshal.AllocHGlobal(
                Math.Max((int)size, Marshal.SizeOf(typeof(ACM_Native.WaveFormatEx))));
            waveFormat.wFormatTag = (Int16)tagId;
            Marshal.StructureToPtr(waveFormat, waveFormatPtr, false);

            formatDetails.cbStruct = (uint)Marshal.SizeOf(formatDetails);
            formatDetails.dwFormatTag = tagId;
            formatDetails.cbwfx = size;
            formatDetails.pwfx = waveFormatPtr;

            List<FormatDetails> list = new List<FormatDetails>();
            GCHandle handle = GCHandle.Alloc(list);


            try
            {
                ACMErrorException.ThrowIfError(
                    "acmFormatEnum",
                    ACM_Native.acmFormatEnum(
                        IntPtr.Zero,
                        ref formatDetails,
                        FormatEnumCallback,
                        handle,
                        ACM_Native.FormatEnumFlags.ACM_FORMATENUMF_WFORMATTAG));
            }
            finally
            {
                // Freed only after acmFormatEnum returns or throws, since ACM writes into this
                // buffer throughout the call.
                Marshal.FreeHGlobal(waveFormatPtr);
                GC.KeepAlive(waveFormatPtr);
                GC.KeepAlive(waveFormat);
                GC.KeepAlive(formatDetails);

                handle.Free();
            }


            return list.ToArray();
        }

        /// <summary>
        /// Reads one system-wide metric such as ACM_METRIC_MAX_SIZE_FORMAT. ACM writes the result
        /// into val, and a nonzero result code throws instead of returning.
        /// </summary>
        public static int GetMetrics(ACM_Native.ACMMetricEnum metric)
        {
            int val = 0;
            ACMErrorException.ThrowIfError("acmMetrics",
                ACM_Native.acmMetrics(IntPtr.Zero, metric, ref val));

            return val;
        }
        /// <summary>
        /// Asks ACM for a destination format with the given tag that srcFormat can convert to. Only
        /// the tag is fixed; the driver picks the channels, rate and bit depth. The largest format
        /// size for that tag, but never more than dstFormat holds, bounds what ACM may write into
        /// dstFormat.
        /// </summary>
        public static ACM_Native.WaveFormatEx FormatSuggest(
            ACM_Native.WaveFormatEx srcFormat, UInt16 dstFormatTag)
        {
            ACM_Native.WaveFormatEx dstFormat = new ACM_Native.WaveFormatEx();
            dstFormat.wFormatTag = (Int16)dstFormatTag;
            uint maxDstSize = GetLargestFormatSize(dstFormatTag);

            maxDstSize = Math.Min(maxDstSize, (uint)Marshal.SizeOf(dstFormat));
            ACMErrorException.ThrowIfError("acmFormatSuggest",
                ACM_Native.acmFormatSuggest(IntPtr.Zero, ref srcFormat, ref dstFormat, (int)maxDstSize,
                ACM_Native.FormatSuggestFlags.ACM_FORMATSUGGESTF_WFORMATTAG));


            return dstFormat;
        }
        /// <summary>
        /// Returns the details of one format tag, looked up by dwFormatTag. With largestSize true,
        /// ACM returns for that tag the details with the largest cbFormatSize, which
        /// GetLargestFormatSize relies on. cbStruct must be set so ACM knows the struct size.
        /// </summary>
        public static ACM_Native.ACMFormatTagDetails FormatTagDetails(uint tagId, bool largestSize)
        {
            ACM_Native.ACMFormatTagDetails wftDetails = new ACM_Native.ACMFormatTagDetails();
            wftDetails.cbStruct = (uint)Marshal.SizeOf(wftDetails);
            wftDetails.dwFormatTag = tagId;

            ACM_Native.FormatTagDetailsEnum detailFlags;
            detailFlags = (largestSize) ? ACM_Native.FormatTagDetailsEnum.ACM_FORMATTAGDETAILSF_LARGESTSIZE
                                        : ACM_Native.FormatTagDetailsEnum.ACM_FORMATTAGDETAILSF_FORMATTAG;
            ACMErrorException.ThrowIfError("acmFormatTagDetails",
                ACM_Native.acmFormatTagDetails(IntPtr.Zero, ref wftDetails, detailFlags));
            return wftDetails;
        }
        /// <summary>
        /// Gives the byte size of the largest format of tagId, as used to size WaveFormatEx
        /// buffers. Any ACM error surfaces as ACMErrorException from FormatTagDetails.
        /// </summary>
        public static uint GetLargestFormatSize(uint tagId)
        {
            ACM_Native.ACMFormatTagDetails details = FormatTagDetails(tagId, true);
            return details.cbFormatSize;
        }
    }
}
