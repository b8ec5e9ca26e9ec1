/*
 * Lists the ACM drivers, format tags and metrics. It then reads a WAV file, asks ACM for a
 * destination format with the requested tag, converts the audio in 4096-byte chunks through a
 * single ACMConvertStream, and writes the result as a new WAV file. Main drives the whole run.
 * ReadWave and WriteWave move between RIFF chunk bytes and a WaveFormatEx by copying through a
 * pinned buffer sized to the marshalled struct. Only ACMErrorException is caught and turned into
 * exit code 1; any other exception, such as InvalidDataException for a bad file, leaves Main
 * uncaught.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AudioCodecManager.Example
{
    /// <summary>
    /// Converts a WAV file through ACM to a format with the given tag, after listing what ACM has.
    /// Usage: dotnet run --project example -- IN.wav OUT.wav [TAG]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Both paths are required; the tag argument is optional.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- IN.wav OUT.wav [TAG]");
                return 1;
            }
            // The tag defaults to 7 when there is no third argument. UInt16.Parse throws on text
            // that is not a whole number from 0 to 65535, and that exception is not caught below.
            UInt16 tag = (args.Length > 2) ? UInt16.Parse(args[2]) : (UInt16)7;

            try
            {
                foreach (ACM_Native.ACMDriverDetails driver in ACM.GetDriversList())
                    Console.WriteLine("driver " + driver.szShortName + ": " + driver.szLongName);
                foreach (ACM_Native.ACMFormatTagDetails details in ACM.GetTagFormatsList())
                    Console.WriteLine("tag " + details.dwFormatTag + ": " + details.szFormatTag
                        + ", largest format " + ACM.GetLargestFormatSize(details.dwFormatTag) + " bytes");
                Console.WriteLine("drivers: " + ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_COUNT_DRIVERS)
                    + ", codecs: " + ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_COUNT_CODECS));

                ACM_Native.WaveFormatEx srcFormat;
                byte[] data;
                ReadWave(args[0], out srcFormat, out data);

                // The destination format is whatever ACM suggests for this source and tag, so its
                // rate, bits and channels may differ from the input's.
                ACM_Native.WaveFormatEx dstFormat = ACM.FormatSuggest(srcFormat, tag);
                Console.WriteLine("suggested: tag " + dstFormat.wFormatTag + ", " + dstFormat.nSamplesPerSec + " Hz, "
                    + dstFormat.wBitsPerSample + " bit, " + dstFormat.nChannels + " channel(s)");
                foreach (FormatDetails format in ACM.GetFormatList(tag))
                    Console.WriteLine("  format " + format.Index + ": " + format.Name);

                MemoryStream converted = new MemoryStream();
                // One stream converts every chunk. The tests show that ConvertData calls on one
                // stream with arbitrary chunk sizes give the same bytes as a single call, so 4096
                // need not match the format's block size.
                using (ACMConvertStream stream = new ACMConvertStream(srcFormat, dstFormat))
                {
                    for (int offset = 0; offset < data.Length; offset += 4096)
                    {
                        // The last chunk is shorter; for example, 10000 bytes of data go in as
                        // 4096, 4096 and 1808.
                        byte[] chunk = new byte[Math.Min(4096, data.Length - offset)];
                        Buffer.BlockCopy(data, offset, chunk, 0, chunk.Length);
                        byte[] output = stream.ConvertData(chunk);
                        converted.Write(output, 0, output.Length);
                    }
                }
                WriteWave(args[1], dstFormat, converted.ToArray());
                Console.WriteLine(data.Length + " bytes in, " + converted.Length + " bytes out");
                return 0;
            }
            catch (ACMErrorException e)
            {
                // ToString gives the failing call and the error name, for example "acmStreamOpen:
                // ACMERR_NOTPOSSIBLE".
                Console.WriteLine(e.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Reads the fmt chunk into a WaveFormatEx and the data chunk's bytes; other chunks are
        /// skipped.
        /// </summary>
        private static void ReadWave(string path, out ACM_Native.WaveFormatEx format, out byte[] data)
        {
            byte[] fmt = null;
            data = null;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                // The first "WAVE" in the 12-byte header must start at offset 8, after the RIFF
                // tag and size; those two fields are not otherwise checked.
                if (Encoding.ASCII.GetString(reader.ReadBytes(12)).IndexOf("WAVE") != 8)
                    throw new InvalidDataException(path + " is not a RIFF/WAVE file");
                // The loop runs while a full 8-byte chunk header (id and size) remains; a shorter
                // tail is ignored.
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    // ReadBytes returns fewer bytes than the declared size when the file ends
                    // early, so a truncated chunk is kept short instead of failing.
                    byte[] body = reader.ReadBytes(reader.ReadInt32());
                    // RIFF pads odd-sized chunks to an even length, so a 17-byte body is followed
                    // by one pad byte. It is skipped only if the file still has bytes.
                    if (body.Length % 2 == 1 && reader.BaseStream.Position < reader.BaseStream.Length)
                        reader.ReadByte();
                    // A later fmt or data chunk replaces an earlier one; unknown ids are dropped.
                    if (id == "fmt ")
                        fmt = body;
                    else if (id == "data")
                        data = body;
                }
            }
            if (fmt == null || data == null)
                throw new InvalidDataException(path + " has no fmt or data chunk");

            // The fmt body is copied into a buffer the size of the marshalled struct. A longer
            // body is truncated, and after a shorter one such as a 16-byte PCM chunk the remaining
            // fields stay zero.
            byte[] buffer = new byte[Marshal.SizeOf(typeof(ACM_Native.WaveFormatEx))];
            Buffer.BlockCopy(fmt, 0, buffer, 0, Math.Min(fmt.Length, buffer.Length));
            // Pinning keeps the array from moving while PtrToStructure reads from its address.
            GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            format = (ACM_Native.WaveFormatEx)Marshal.PtrToStructure(pin.AddrOfPinnedObject(), typeof(ACM_Native.WaveFormatEx));
            pin.Free();
        }

        /// <summary>
        /// Writes a RIFF/WAVE file: a PCM format takes 16 bytes of fmt chunk, any other 18 plus
        /// its cbSize extra bytes.
        /// </summary>
        private static void WriteWave(string path, ACM_Native.WaveFormatEx format, byte[] data)
        {
            // The struct is serialised the reverse way, and only the first fmtSize bytes of the
            // buffer go into the file.
            byte[] buffer = new byte[Marshal.SizeOf(typeof(ACM_Native.WaveFormatEx))];
            GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            Marshal.StructureToPtr(format, pin.AddrOfPinnedObject(), false);
            pin.Free();
            // Tag 1 (PCM) is written as 16 bytes without cbSize. Any other tag includes cbSize and
            // its extra bytes, so cbSize 0 gives 18.
            int fmtSize = (format.wFormatTag == 1) ? 16 : 18 + format.cbSize;

            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: "WAVE" (4), the fmt header (8)
                // and body, the data header (8), the data, and its pad byte. For PCM with 1001
                // data bytes that is 4+8+16+8+1001+1 = 1038.
                writer.Write(4 + 8 + fmtSize + 8 + data.Length + data.Length % 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(fmtSize);
                writer.Write(buffer, 0, fmtSize);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(data.Length);
                writer.Write(data);
                // The pad byte is counted in the RIFF size above but not in the data chunk size
                // written just before.
                if (data.Length % 2 == 1)
                    writer.Write((byte)0);
            }
        }
    }
}
