/*
 * Status codes, flags and structures for rules and TCP/UDP connection data. The structures use
 * Pack = 1, so their field offsets follow the declared order byte for byte with no padding.
 * Fixed-size address buffers are sized by NF_CONSTS and marshaled inline.
 */
using System;
using System.Runtime.InteropServices;

namespace ZentaVik.FilterApi.Api
{
    public enum NF_DIRECTION
    {
        NF_D_IN = 1,
        NF_D_OUT,
        /// <summary>
        /// NF_D_BOTH, 3, equals NF_D_IN | NF_D_OUT numerically.
        /// </summary>
        NF_D_BOTH
    }

    public enum NF_FLAGS
    {
        NFF_NONE = 0,
        NFF_DONT_DISABLE_TEREDO = 0x00000001,
        NFF_DONT_DISABLE_TCP_OFFLOADING = 0x00000002
    } ;

    /// <summary>
    /// Zero means success and every failure code is negative, so status &lt; 0 tests for any
    /// failure.
    /// </summary>
    public enum NF_STATUS
    {
        NF_STATUS_SUCCESS = 0,
        NF_STATUS_FAIL = -1,
        NF_STATUS_INVALID_ENDPOINT_ID = -2,
        NF_STATUS_NOT_INITIALIZED = -3,
        NF_STATUS_IO_ERROR = -4
    }

    /// <summary>
    /// With Pack = 1 the unmanaged size is 4 + 4 + 1 + 2 + 2 + 2 + 4 * 16 + 4 = 83 bytes. direction
    /// is a byte, so NF_DIRECTION values are stored narrowed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NF_RULE
    {
        public int protocol;
        public uint processId;
        public byte direction;
        public UInt16 localPort;
        public UInt16 remotePort;
        public UInt16 ip_family;
        /// <summary>
        /// ByValArray embeds each array inline, so the marshaler expects exactly
        /// NF_MAX_IP_ADDRESS_LENGTH (16) elements in each of the four address arrays.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_IP_ADDRESS_LENGTH)]
        public byte[] localIpAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_IP_ADDRESS_LENGTH)]
        public byte[] localIpAddressMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_IP_ADDRESS_LENGTH)]
        public byte[] remoteIpAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_IP_ADDRESS_LENGTH)]
        public byte[] remoteIpAddressMask;
        public uint filteringFlag;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NF_TCP_CONN_INFO
    {
        public UInt32 filteringFlag;
        public UInt32 processId;
        public byte direction;
        public UInt16 ip_family;
        /// <summary>
        /// Each address takes 28 bytes inline, giving a packed size of 4 + 4 + 1 + 2 + 28 + 28 = 67
        /// bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_ADDRESS_LENGTH)]
        public byte[] localAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_ADDRESS_LENGTH)]
        public byte[] remoteAddress;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NF_UDP_CONN_INFO
    {
        public UInt32 processId;

        public UInt16 ip_family;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_ADDRESS_LENGTH)]
        public byte[] localAddress;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NF_UDP_CONN_REQUEST
    {
        public UInt32 filteringFlag;
        public UInt32 processId;
        public UInt16 ip_family;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_ADDRESS_LENGTH)]
        public byte[] localAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (Int32)NF_CONSTS.NF_MAX_ADDRESS_LENGTH)]
        public byte[] remoteAddress;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NF_UDP_OPTIONS
    {
        public uint flags;
        public Int32 optionsLength;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public Byte[] options;
    }

    public enum ActionType
    {
        Allow,
        AllowOnce,
        Ask,
        Block,
        BlockOnce
    }

    public enum NF_CONSTS
    {
        NF_MAX_ADDRESS_LENGTH = 28,
        /// <summary>
        /// 16 bytes is enough to hold an IPv6 address.
        /// </summary>
        NF_MAX_IP_ADDRESS_LENGTH = 16
    }
}
