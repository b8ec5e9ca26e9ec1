/*
 * Declares the msacm32.dll entry points used by the ACM classes, along with the constants, flag
 * enums and struct layouts they pass. Structs use sequential layout with Pack = 1 and fixed inline
 * string and byte areas, so their marshaled form has no padding between fields. Every import
 * returns an int result code. ACMErrorException.ThrowIfError turns any nonzero code into an
 * exception carrying that code as an ACMErrorEnum. Enumeration calls take a GCHandle as the
 * instance value, which ACM hands back unchanged to the callback delegates. FormatDetails is the
 * managed record built for each enumerated format.
 */
using System;
using System.Runtime.InteropServices;

namespace AudioCodecManager
{
    public class ACM_Native
    {
        #region Enums
        /// <summary>
        /// Character counts of the fixed string areas. With the default ANSI charset each is also a
        /// byte count, so szFeatures takes 512 bytes.
        /// </summary>
        public const int ACMDRIVERDETAILS_SHORTNAME_CHARS = 32;
        public const int ACMDRIVERDETAILS_LONGNAME_CHARS = 128;
        public const int ACMDRIVERDETAILS_COPYRIGHT_CHARS = 80;
        public const int ACMDRIVERDETAILS_LICENSING_CHARS = 128;
        public const int ACMDRIVERDETAILS_FEATURES_CHARS = 512;
        public const int ACMFORMATTAGDETAILS_FORMATTAG_CHARS = 48;
        public const int ACMFORMATDETAILS_FORMAT_CHARS = 128;
        
        /// <summary>
        /// ACM-specific error codes start at ACMERR_BASE, matching ACMERR_NOTPOSSIBLE = 512 below.
        /// </summary>
        private const int ACMERR_BASE = 512;
        private const int MMSYSERR_BASE = 0;
        private const int MaxFormatSizeSupport = 300;
        [Flags()]
        public enum EnumDriverFlag : uint
        {
            ACM_DRIVERENUMF_DISABLED = 0x80000000,
            ACM_DRIVERENUMF_NOLOCAL = 0x40000000
        }

        /// <summary>
        /// Result codes as returned by the imports: 0 is success, 1 to 20 are general system
        /// errors, 32 is a bad wave format and codes from 512 up are ACM's own. LASTERROR shares 20
        /// with NODRIVERCB, so ToString may show either name for 20, and a code with no member
        /// prints as its number.
        /// </summary>
        public enum ACMErrorEnum
        {
            NOERROR = 0,

            ERROR = 1,

            BADDEVICEID = 2,

            NOTENABLED = 3,

            ALLOCATED = 4,

            INVALHANDLE = 5,

            NODRIVER = 6,

            NOMEM = 7,

            NOTSUPPORTED = 8,

            BADERRNUM = 9,

            INVALFLAG = 10,

            INVALPARAM = 11,

            HANDLEBUSY = 12,

            INVALIDALIAS = 13,

            BADDB = 14,

            KEYNOTFOUND = 15,

            READERROR = 16,

            WRITEERROR = 17,

            DELETEERROR = 18,

            VALNOTFOUND = 19,

            NODRIVERCB = 20,

            LASTERROR = 20,

            BADFORMAT = 32,

            ACMERR_NOTPOSSIBLE = 512,

            ACMERR_BUSY = 513,

            ACMERR_UNPREPARED = 514,

            ACMERR_CANCELED = 515

        }

        /// <summary>
        /// Each flag is a distinct bit from 0x10000 (65536) up to 0x1000000, so they combine with
        /// the | operator. Only WFORMATTAG is used here, to keep the enumeration to one tag.
        /// </summary>
        [Flags()]
        public enum FormatEnumFlags : uint
        {
            ACM_FORMATENUMF_WFORMATTAG = 65536,
            ACM_FORMATENUMF_NCHANNELS = 131072,
            ACM_FORMATENUMF_NSAMPLESPERSEC = 262144,
            ACM_FORMATENUMF_WBITSPERSAMPLE = 524288,
            ACM_FORMATENUMF_CONVERT = 1048576,
            ACM_FORMATENUMF_SUGGEST = 2097152,
            ACM_FORMATENUMF_HARDWARE = 4194304,
            ACM_FORMATENUMF_INPUT = 8388608,
            ACM_FORMATENUMF_OUTPUT = 16777216,
        }

        [Flags]
        public enum FormatSuggestFlags
        {
            ACM_FORMATSUGGESTF_WFORMATTAG = 65536,
            ACM_FORMATSUGGESTF_NCHANNELS = 131072,
            ACM_FORMATSUGGESTF_NSAMPLESPERSEC = 262144,
            ACM_FORMATSUGGESTF_WBITSPERSAMPLE = 524288,
            ACM_FORMATSUGGESTF_TYPEMASK = 16711680
        }

        /// <summary>
        /// These are not flags. The low four bits (QUERYMASK 15) hold one query kind: 1 for a given
        /// tag, or 2 for the largest format size.
        /// </summary>
        public enum FormatTagDetailsEnum
        {
            ACM_FORMATTAGDETAILSF_FORMATTAG = 1,

            ACM_FORMATTAGDETAILSF_LARGESTSIZE = 2,

            ACM_FORMATTAGDETAILSF_QUERYMASK = 15
        }

        [Flags]
        public enum StreamOpenFlags
        {
            ACM_NULL = 0,
            ACM_STREAMOPENF_QUERY = 1,
            ACM_STREAMOPENF_ASYNC = 2,
            ACM_STREAMOPENF_NONREALTIME = 4
        }

        /// <summary>
        /// Combinable bits. ACMConvertStream sends BLOCKALIGN on every call and adds START on the
        /// first.
        /// </summary>
        [Flags]
        public enum ACMStreamConvertFlags : uint
        {
            ACM_STREAMCONVERTF_BLOCKALIGN = 4,
            ACM_STREAMCONVERTF_START = 16,
            ACM_STREAMCONVERTF_END = 32
        }

        /// <summary>
        /// SOURCE (0) gives a source length and asks for the destination size; DESTINATION (1) does
        /// the reverse.
        /// </summary>
        public enum StreamSizeFlags
        {
            ACM_STREAMSIZEF_SOURCE = 0,
            ACM_STREAMSIZEF_DESTINATION = 1,
            ACM_STREAMSIZEF_QUERYMASK = 15
        }

        public enum StreamHeaderFlags : uint
        {
            ACMSTREAMHEADER_STATUSF_DONE = 0x00010000,
            ACMSTREAMHEADER_STATUSF_PREPARED = 0x00020000,
            ACMSTREAMHEADER_STATUSF_INQUEUE = 0x00100000
        }

        /// <summary>
        /// Values follow the native numbering with gaps. LOCAL_DRIVERS is 1 + 19 = 20 and the next
        /// four count on to 24, HARDWARE_WAVE_OUTPUT is 31, MAX_SIZE_FILTER is 51 and
        /// DRIVER_PRIORITY is 101.
        /// </summary>
        public enum ACMMetricEnum : uint
        {
            ACM_METRIC_COUNT_DRIVERS = 1,

            ACM_METRIC_COUNT_CODECS = 2,

            ACM_METRIC_COUNT_CONVERTERS = 3,

            ACM_METRIC_COUNT_FILTERS = 4,

            ACM_METRIC_COUNT_DISABLED = 5,

            ACM_METRIC_COUNT_HARDWARE = 6,


            ACM_METRIC_COUNT_LOCAL_DRIVERS = ACM_METRIC_COUNT_DRIVERS + 19,

            ACM_METRIC_COUNT_LOCAL_CODECS,

            ACM_METRIC_COUNT_LOCAL_CONVERTERS,

            ACM_METRIC_COUNT_LOCAL_FILTERS,

            ACM_METRIC_COUNT_LOCAL_DISABLED,


            ACM_METRIC_HARDWARE_WAVE_INPUT = 30,

            ACM_METRIC_HARDWARE_WAVE_OUTPUT,



            ACM_METRIC_MAX_SIZE_FORMAT = 50,

            ACM_METRIC_MAX_SIZE_FILTER,



            ACM_METRIC_DRIVER_SUPPORT = 100,

            ACM_METRIC_DRIVER_PRIORITY

        }

        #endregion

        #region Structures

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACMDriverDetails
        {
            public uint cbStruct;
            public FourCC fccType;
            public FourCC fccComp;
            public ushort wMid;
            public ushort wPid;
            public uint vdwACM;
            public uint vdwDriver;
            public uint fdwSupport;
            public uint cFormatTags;
            public uint cFilterTags;
            /// <summary>
            /// IntPtr takes 4 or 8 bytes depending on process bitness, so with Pack = 1 the offsets
            /// of the name strings after it differ between 32-bit and 64-bit processes.
            /// </summary>
            public IntPtr hicon;

            [MarshalAs(UnmanagedType.ByValTStr, 
                SizeConst = ACMDRIVERDETAILS_SHORTNAME_CHARS)]
            public string szShortName;

            [MarshalAs(UnmanagedType.ByValTStr, 
                SizeConst = ACMDRIVERDETAILS_LONGNAME_CHARS)]
            public string szLongName;

            [MarshalAs(UnmanagedType.ByValTStr, 
                SizeConst = ACMDRIVERDETAILS_COPYRIGHT_CHARS)]
            public string szCopyright;

            [MarshalAs(UnmanagedType.ByValTStr, 
                SizeConst = ACMDRIVERDETAILS_LICENSING_CHARS)]
            public string szLicensing;

            [MarshalAs(UnmanagedType.ByValTStr, 
                SizeConst = ACMDRIVERDETAILS_FEATURES_CHARS)]
            public string szFeatures;
        }

        /// <summary>
        /// pwfx points at a caller-owned buffer of cbwfx bytes that ACM fills for each enumerated
        /// format; ACM.GetFormatList allocates it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACMFormatDetails
        {
            public uint cbStruct;
            public uint dwFormatIndex;
            public uint dwFormatTag;
            public uint fdwSupport;
            public IntPtr pwfx;
            public uint cbwfx;

            [MarshalAs(UnmanagedType.ByValTStr, 
                SizeConst = ACMFORMATDETAILS_FORMAT_CHARS)]
            public string szFormat;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACMFormatTagDetails
        {
            public uint cbStruct;
            public uint dwFormatTagIndex;
            public uint dwFormatTag;
            public uint cbFormatSize;
            public uint fdwSupport;
            public uint cStandardFormats;

            [MarshalAs(UnmanagedType.ByValTStr, 
                SizeConst = ACMFORMATTAGDETAILS_FORMATTAG_CHARS)]
            public string szFormatTag;
        }

        /// <summary>
        /// Size = 128 pads the struct to at least 128 bytes whatever the pointer size. The reserved
        /// ints are left for ACM and are never set here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 128)]
        public struct ACMStreamHeader
        {
            public uint cbStruct;
            public StreamHeaderFlags fdwStatus;
            public IntPtr userData;
            public IntPtr srcData;
            public uint cbSrcLength;
            public uint cbSrcLengthUsed;
            public IntPtr dwSrcUserData;
            public IntPtr dstData;
            public uint cbDstLength;
            public uint cbDstLengthUsed;
            public IntPtr dwDstUser;
            public int reserved0;
            public int reserved1;
            public int reserved2;
            public int reserved3;
            public int reserved4;
            public int reserved5;
            public int reserved6;
            public int reserved7;
            public int reserved8;
            public int reserved9;
        }

        /// <summary>
        /// Four raw bytes stored inline, in order; ACMDriverDetails uses this type for fccType and
        /// fccComp.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FourCC
        {
            public byte b1;
            public byte b2;
            public byte b3;
            public byte b4;
        }

        /// <summary>
        /// Takes 32 bytes: three uints followed by a 20-byte reserved area set by ReservedBuffer's
        /// Size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WaveFilter
        {
            public uint cbStruct;
            public uint dwFilterTag;
            public uint fdwFilter;
            public ReservedBuffer dwReserved;
            [StructLayout(LayoutKind.Sequential, Size = 20)]
            public struct ReservedBuffer
            {
                public uint FixedElementField;
            }
        }

        /// <summary>
        /// Holds 18 bytes of fixed fields followed by the 300-byte xData area
        /// (MaxFormatSizeSupport), 318 bytes in all. cbSize tells how many of those extra bytes a
        /// format uses. The spare room lets formats larger than the bare header fit when ACM writes
        /// one back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WaveFormatEx
        {
            public Int16 wFormatTag;
            public Int16 nChannels;
            public Int32 nSamplesPerSec;
            public Int32 nAvgBytesPerSec;
            public Int16 nBlockAlign;
            public Int16 wBitsPerSample;
            public Int16 cbSize;
            public ExtraDataBuffer xData;
            [StructLayout(LayoutKind.Sequential, Size = MaxFormatSizeSupport)]
            public struct ExtraDataBuffer
            {
                public byte FixedElementField;
            }
        }
        #endregion
        /// <summary>
        /// Shared static lock; in this code only ACMConvertStreamHeader.GetUnusedSrcData takes it.
        /// </summary>
        public static readonly object ACM_Lock = new object();
        /// <summary>
        /// Callback shapes that ACM calls during enumeration. Each one gets back the GCHandle
        /// passed as the instance value and returns nonzero to continue.
        /// </summary>
        public delegate int ACMDriverEnumCallback(IntPtr hadid, GCHandle dwInstance, uint fdwSupport);
        public delegate int ACMFormatEnumCallback(IntPtr hadid, ref ACMFormatDetails pafd, GCHandle dwInstance, uint fdwSupport);
        public delegate int ACMFormatTagEnumCallback(IntPtr hadid, ref ACMFormatTagDetails afd, GCHandle dwInstance, uint fdwSupport);

        /// <summary>
        /// The imports rely on the default ANSI charset, under which the runtime can also bind a
        /// name such as acmDriverDetails to its A-suffixed export, matching the one-byte strings in
        /// the structs.
        /// </summary>
        [DllImport("msacm32.dll")]
        public static extern int acmDriverEnum(ACMDriverEnumCallback callback, GCHandle instance,
            EnumDriverFlag flags);
        [DllImport("msacm32.dll")]
        public static extern int acmDriverDetails(IntPtr hadid, ref ACMDriverDetails details,
            uint fdwDetails);

        [DllImport("msacm32.dll")]
        public static extern int acmFormatTagEnum(IntPtr had, ref ACMFormatTagDetails formatTagDetails,
            ACMFormatTagEnumCallback callback, GCHandle dwInstance, uint fdwEnum);
        [DllImport("msacm32.dll")]
        public static extern int acmFormatTagDetails(IntPtr had, 
            ref ACMFormatTagDetails formatTagDetails, FormatTagDetailsEnum flags);
        [DllImport("msacm32.dll")]
        public static extern int acmFormatEnum(IntPtr had, ref ACMFormatDetails formatDetails,
            ACMFormatEnumCallback callback, GCHandle dwInstance, FormatEnumFlags flags);
        [DllImport("msacm32.dll")]
        public static extern int acmMetrics(IntPtr hao, 
            ACMMetricEnum metric, ref int value);

        /// <summary>
        /// ACM writes handle on success; it is then passed to every stream call until
        /// acmStreamClose.
        /// </summary>
        [DllImport("msacm32.dll")]
        public static extern int acmStreamOpen(ref IntPtr handle, IntPtr had, 
            ref WaveFormatEx src, ref WaveFormatEx dst,
            IntPtr filter, IntPtr callback, 
            GCHandle dwInstance, StreamOpenFlags flags);
        [DllImport("msacm32.dll")]
        public static extern int acmStreamClose(IntPtr handle, uint fdwClose);
        [DllImport("msacm32.dll")]
        public static extern int acmFormatSuggest(IntPtr had, 
            ref WaveFormatEx src,
            ref WaveFormatEx dst, int maxDstSize, 
            FormatSuggestFlags flags);
        /// <summary>
        /// outSize receives the size in bytes of the other side, chosen by flags.
        /// </summary>
        [DllImport("msacm32.dll")]
        public static extern int acmStreamSize(IntPtr streamHandle,
            uint dataLen, ref uint outSize, StreamSizeFlags flags);

        [DllImport("msacm32.dll")]
        public static extern int acmStreamPrepareHeader(IntPtr streamHandle,
            ref ACMStreamHeader header, uint fdwPrepare);

        [DllImport("msacm32.dll")]
        public static extern int acmStreamUnprepareHeader(IntPtr streamHandle, 
            ref ACMStreamHeader header, uint fdwPrepare);

        [DllImport("msacm32.dll")]
        public static extern int acmStreamConvert(IntPtr streamHandle,
            ref ACMStreamHeader header, ACMStreamConvertFlags flags);
    }

    /// <summary>
    /// The public Message field hides Exception.Message. ToString prints it with the code's name,
    /// for example "acmStreamOpen: ACMERR_NOTPOSSIBLE" for code 512.
    /// </summary>
    public class ACMErrorException : Exception
    {
        public string Message = "";

        public ACM_Native.ACMErrorEnum Error = new ACM_Native.ACMErrorEnum();

        public ACMErrorException(string msg, int errorCode) : base(msg)
        {
            Message = msg;

            Error = (ACM_Native.ACMErrorEnum)errorCode;
        }
        public override string ToString()
        {
            return Message + ": " + Error.ToString();
        }

        /// <summary>
        /// Any code other than 0 throws, including codes with no ACMErrorEnum member.
        /// </summary>
        public static void ThrowIfError(string msg, int errorCode)
        {
            if (errorCode != (int)ACM_Native.ACMErrorEnum.NOERROR)
                throw new ACMErrorException(msg, errorCode);
        }
    }

    /// <summary>
    /// Managed copy of one enumerated format: its index, its tag, a full WaveFormatEx copied from
    /// ACM's buffer, and the display name.
    /// </summary>
    public struct FormatDetails
    {
        public uint Index;
        public uint Tag;
        public ACM_Native.WaveFormatEx format;
        public string Name;
    }
}
