/*
 * Owns one ACM stream header bound to the parent ACMConvertStream's handle, plus the source and
 * destination byte arrays it points at. The constructor pins both arrays and prepares the header,
 * so their addresses stay fixed while ACM may use them. ConvertData copies the input into the
 * pinned source and converts it. It returns a copy of the output and saves the unconsumed source
 * tail. Dispose unprepares the header before unpinning the arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace AudioCodecManager
{
    internal class ACMConvertStreamHeader : IDisposable
    {
        private ACMConvertStream convertStream = null;

        private int maxHeaderSize = 0;
        private ACM_Native.ACMStreamHeader header;

        private byte[] srcData;
        private byte[] unusedSrcData = new byte[0];
        private GCHandle srcHandle;
        private byte[] dstData;
        private GCHandle dstHandle;

        private bool isDisposed = false;
        private bool isPrepared = false;

        /// <summary>
        /// Count conversion calls that returned or threw, across all instances.
        /// </summary>
        public static int succ = 0, fail = 0;

        public ACMConvertStreamHeader(ACMConvertStream convertStream, uint srcSize, uint dstSize)
        {
            this.convertStream = convertStream;

            srcData = new byte[srcSize]; 
            srcHandle = GCHandle.Alloc(srcData, GCHandleType.Pinned);

            dstData = new byte[dstSize]; 
            dstHandle = GCHandle.Alloc(dstData, GCHandleType.Pinned);

            Prepare();
        }

        private void Prepare()
        {
            lock(this)
            {
                // The header describes the whole pinned buffers; ConvertData later changes only
                // cbSrcLength and the used counts per call.
                header.cbStruct = (uint)Marshal.SizeOf(header);
                header.fdwStatus = 0;
                header.srcData = srcHandle.AddrOfPinnedObject();
                header.cbSrcLength = (uint)srcData.Length;
                header.dstData = dstHandle.AddrOfPinnedObject();
                header.cbDstLength = (uint)dstData.Length;

                ACMErrorException.ThrowIfError("acmStreamPrepareHeader",
                    ACM_Native.acmStreamPrepareHeader(convertStream.handle, ref header, 0));
                isPrepared = true;
            }

        }
        private void Unprepare()
        {
            lock(this)
            {
                // Skipped when nothing was prepared or a handle is already freed. The addresses
                // and lengths are set back to the full-buffer values used at prepare time, because
                // ConvertData leaves cbSrcLength at the last call's data length.
                if(isPrepared && srcHandle.IsAllocated && dstHandle.IsAllocated)
                {
                    header.srcData = srcHandle.AddrOfPinnedObject();
                    header.cbSrcLength = (uint)srcData.Length;
                    header.dstData = dstHandle.AddrOfPinnedObject();
                    header.cbDstLength = (uint)dstData.Length;

                    ACMErrorException.ThrowIfError("acmStreamUnprepareHeader",
                        ACM_Native.acmStreamUnprepareHeader(convertStream.handle, ref header, 0));
                    isPrepared = false;
                }
            }
        }
        public byte[] ConvertData(byte[] previousData, byte[] newData, 
            ACM_Native.ACMStreamConvertFlags streamConvertFlags)
        {
            lock(this)
            {
                uint totalSrcLength = (uint)(previousData.Length + newData.Length);

                // ACMConvertStream sizes the header for exactly this total before calling, so
                // calls from there pass this check.
                if (totalSrcLength > srcData.Length)
                    throw new Exception("Source buffer not large enough to hold both buffers");

                Buffer.BlockCopy(previousData, 0, this.srcData, 0, previousData.Length);
                Buffer.BlockCopy(newData, 0, this.srcData, previousData.Length, newData.Length);

                try
                {

                    // Example: 30 leftover bytes plus 4000 new bytes give cbSrcLength 4030. If ACM
                    // consumes 4000, the 30 bytes from offset 4000 become the next leftover.
                    // cbDstLengthUsed bytes of output are copied out so the pinned buffer can be
                    // reused.
                    header.cbSrcLength = totalSrcLength;
                    header.cbSrcLengthUsed = 0;
                    header.cbDstLengthUsed = 0;

                    ACMErrorException.ThrowIfError("acmStreamConvert",
                        ACM_Native.acmStreamConvert(convertStream.handle, ref header, streamConvertFlags));

                    byte[] finalData = new byte[header.cbDstLengthUsed];
                    Buffer.BlockCopy(dstData, 0, finalData, 0, finalData.Length);

                    unusedSrcData = new byte[header.cbSrcLength - header.cbSrcLengthUsed];
                    Buffer.BlockCopy(srcData, (int)header.cbSrcLengthUsed, unusedSrcData, 0, unusedSrcData.Length);

                    succ++;
                    return finalData;
                }
                catch(Exception)
                {
                    fail++;
                    throw;
                }
            }
        }

        public byte[] GetUnusedSrcData()
        {
            // Returns the tail saved by the last ConvertData, or an empty array before any call.
            lock(ACM_Native.ACM_Lock)
            {
                return unusedSrcData;
            }

        }

        ~ACMConvertStreamHeader()
        {
            try
            {
                Dispose();
            }
            catch
            { }
        }
        /// <summary>
        /// A second call finds isPrepared false and both handles freed, so it does nothing more.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);

            Unprepare();

            if (srcHandle.IsAllocated)
                srcHandle.Free();

            if (dstHandle.IsAllocated)
                dstHandle.Free();
        }
    }
}
