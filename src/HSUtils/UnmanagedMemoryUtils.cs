using System;
using System.Runtime.InteropServices;
using NLog;

namespace HSUtils
{
    /// <summary>
    /// Unmanaged buffers for the structures and attribute values passed to native code.
    /// AllocateMemory and FreeMemory pair up (global heap).
    /// </summary>
    public static class UnmanagedMemoryUtils
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Allocates size bytes, zero-filled.
        /// </summary>
        public static IntPtr AllocateMemory(int size)
        {
            IntPtr ptr = Marshal.AllocHGlobal(size);

            unsafe
            {
                new Span<byte>((void*)ptr, size).Clear();
            }

            return (ptr);
        }

        /// <summary>
        /// Frees a buffer from AllocateMemory and zeroes the pointer, so a second call does nothing.
        /// </summary>
        public static void FreeMemory(ref IntPtr ptr)
        {
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
                ptr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Marshals a structure into newly allocated memory. The caller frees ptr with FreeMemory.
        /// </summary>
        public static CommonReturnCode StructureToIntPtr(object structure, ref IntPtr ptr)
        {
            CommonReturnCode retCode = CommonReturnCode.OK;
            IntPtr tmpPtr = IntPtr.Zero;

            try
            {
                if (structure == null)
                    throw new CommonException("Structure argument is invalid", CommonReturnCode.ARGUMENTS_BAD);

                tmpPtr = AllocateMemory(Marshal.SizeOf(structure));
                Marshal.StructureToPtr(structure, tmpPtr, false);

                ptr = tmpPtr;
            }
            catch (Exception e)
            {
                FreeMemory(ref tmpPtr);

                if (e.GetType() == typeof(CommonException))
                    retCode = (e as CommonException).returnCode;
                else
                    retCode = CommonReturnCode.EXCEPTION_OCCURRED;

                _logger.Error("StructureToIntPtr failed - " + e.Message);
            }

            return (retCode);
        }

        /// <summary>
        /// Copies length bytes from src to dest (the buffers must not overlap).
        /// </summary>
        public static void CopyMemory(this IntPtr dest, IntPtr src, uint length)
        {
            unsafe
            {
                Buffer.MemoryCopy((void*)src, (void*)dest, length, length);
            }
        }
    }
}
