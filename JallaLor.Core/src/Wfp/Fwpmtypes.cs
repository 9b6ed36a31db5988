/*
 * Windows Filtering Platform structures and enums as fwptypes.h and fwpmtypes.h declare them, for
 * the calls in NativeMethods. Unions are explicit layouts; the sequential structures that hold them
 * get the native alignment on 32- and 64-bit alike.
 */
using System;
using System.Runtime.InteropServices;

namespace JallaLor.Core.Wfp
{
    public class Fwpmtypes
    {
        /// <summary>
        /// A bit for FWPM_FILTER0_.flags; the value must equal the native constant.
        /// </summary>
        public static uint FWPM_FILTER_FLAG_CLEAR_ACTION_RIGHT = 0x00000008;

        /// <summary>
        /// Only the data types this code uses; each value must equal the native enum's, since it
        /// crosses into native code as a plain uint.
        /// </summary>
        public enum FWP_DATA_TYPE_ : uint
        {
            FWP_UINT8 = 1,
            FWP_UINT16 = 2,
            FWP_UINT32 = 3,
            FWP_BYTE_BLOB_TYPE = 12,
            FWP_V4_ADDR_MASK = 0x100
        }

        public enum FWP_MATCH_TYPE_ : uint
        {
            FWP_MATCH_EQUAL = 0,
            FWP_MATCH_NOT_EQUAL = 10
        }

        /// <summary>
        /// size counts the bytes at data. data must point to memory that stays in place until the
        /// native call returns, such as a Marshal.AllocHGlobal buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_BYTE_BLOB_
        {
            public uint size;
            public IntPtr data;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_V4_ADDR_AND_MASK_
        {
            public uint addr;
            public uint mask;
        }

        // Only pointers and values up to 32 bits: the union is pointer-sized.
        [StructLayout(LayoutKind.Explicit)]
        public struct FWP_VALUE0_UNION_
        {
            [FieldOffset(0)] public sbyte int8;
            [FieldOffset(0)] public IntPtr uint64;
        }

        /// <summary>
        /// type says which union member holds the value. The union's IntPtr member gives it pointer
        /// alignment, so it sits at offset 4 on 32-bit and 8 on 64-bit, as in the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_VALUE0_
        {
            public FWP_DATA_TYPE_ type;
            public FWP_VALUE0_UNION_ Union;
        }

        /// <summary>
        /// All members overlap at offset 0, so writing uint8 or uint16 sets only the low bytes, and
        /// a struct reused after holding a pointer keeps its old upper bytes. byteBlob points to an
        /// FWP_BYTE_BLOB_ and v4AddrMask to an FWP_V4_ADDR_AND_MASK_, each in unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct FWP_CONDITION_VALUE0_UNION_
        {
            [FieldOffset(0)] public byte uint8;
            [FieldOffset(0)] public ushort uint16;
            [FieldOffset(0)] public uint uint32;
            [FieldOffset(0)] public IntPtr byteBlob;
            [FieldOffset(0)] public IntPtr v4AddrMask;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWP_CONDITION_VALUE0_
        {
            public FWP_DATA_TYPE_ type;
            public FWP_CONDITION_VALUE0_UNION_ Union;
        }

        /// <summary>
        /// The marshaller copies each string to a native wide string when the struct is marshalled;
        /// a null string becomes a null pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_DISPLAY_DATA0_
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string name;
            [MarshalAs(UnmanagedType.LPWStr)] public string description;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_SESSION0_
        {
            public Guid sessionKey;
            public FWPM_DISPLAY_DATA0_ displayData;
            public uint flags;
            public uint txnWaitTimeoutInMSec;
            public uint processId;
            public IntPtr sid;
            public IntPtr username;
            public int kernelMode;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_SUBLAYER0_
        {
            public Guid subLayerKey;
            public FWPM_DISPLAY_DATA0_ displayData;
            public uint flags;
            /// <summary>
            /// Pointer to a GUID, or zero for none.
            /// </summary>
            public IntPtr providerKey;
            public FWP_BYTE_BLOB_ providerData;
            /// <summary>
            /// ushort to match the native UINT16.
            /// </summary>
            public ushort weight;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_FILTER_CONDITION0_
        {
            public Guid fieldKey;
            public FWP_MATCH_TYPE_ matchType;
            public FWP_CONDITION_VALUE0_ conditionValue;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_ACTION0_
        {
            public uint type;
            public Guid filterType; // union with calloutKey
        }

        // Holds a UINT64, so it is 8-aligned on 32-bit too.
        [StructLayout(LayoutKind.Explicit)]
        public struct FWPM_FILTER0_UNION_
        {
            [FieldOffset(0)] public ulong rawContext;
            [FieldOffset(0)] public Guid providerContextKey;
        }

        /// <summary>
        /// Field order and types must stay exactly as in the native struct: inserting or retyping a
        /// field shifts every later offset the native call reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FWPM_FILTER0_
        {
            public Guid filterKey;
            public FWPM_DISPLAY_DATA0_ displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB_ providerData;
            public Guid layerKey;
            public Guid subLayerKey;
            public FWP_VALUE0_ weight;
            public uint numFilterConditions;
            /// <summary>
            /// Points to numFilterConditions FWPM_FILTER_CONDITION0_ structs laid end to end in
            /// unmanaged memory, each Marshal.SizeOf apart.
            /// </summary>
            public IntPtr filterCondition;
            public FWPM_ACTION0_ action;
            public FWPM_FILTER0_UNION_ Union;
            public IntPtr reserved;
            public ulong filterId;
            public FWP_VALUE0_ effectiveWeight;
        }
    }
}
