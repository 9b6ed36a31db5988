/*
 * P/Invoke declarations for the Windows Filtering Platform and IP Helper. A session opens an
 * engine handle, adds a sublayer and filters through it, deletes filters by id and closes the
 * handle; FwpmFreeMemory0 frees what WFP allocated for the caller. Each other call returns a
 * status code that is zero on success.
 */
using System;
using System.Runtime.InteropServices;

namespace JallaLor.Core.Wfp
{
	public static class NativeMethods
	{
		/// <summary>
		/// engineHandle receives the session handle that every other Fwpm call here needs and that
		/// FwpmEngineClose0 releases.
		/// </summary>
		[DllImport("FWPUClnt.dll")]
		public static extern UInt32 FwpmEngineOpen0(
			[MarshalAs(UnmanagedType.LPWStr), In]string serverName,
			uint authnService,
			[In] IntPtr authIdentity,
			[In] IntPtr session,
			ref IntPtr engineHandle
		);

		[DllImport("FWPUClnt.dll")]
		public static extern uint FwpmEngineClose0(
			[In] IntPtr engineHandle
		);

		[DllImport("FWPUClnt.dll")]
		public static extern uint FwpmSubLayerAdd0(
			[In] IntPtr engineHandle,
			[In] ref Fwpmtypes.FWPM_SUBLAYER0_ subLayer,
			[In] IntPtr sd);

		[DllImport("FWPUClnt.dll")]
		public static extern uint FwpmFilterAdd0(
			[In] IntPtr engineHandle,
			[In] ref Fwpmtypes.FWPM_FILTER0_ filter,
			[In] IntPtr sd,
			ref ulong id);

		[DllImport("FWPUClnt.dll")]
		public static extern uint FwpmFilterDeleteById0(
			[In] IntPtr engineHandle,
			[In] ulong id);

		[DllImport("FWPUClnt.dll")]
		public static extern uint FwpmGetAppIdFromFileName0(
			[MarshalAs(UnmanagedType.LPWStr), In]string fileName,
			ref IntPtr appId);

		[DllImport("FWPUClnt.dll")]
		public static extern void FwpmFreeMemory0(ref IntPtr p);

		[DllImport("Iphlpapi.dll")]
		public static extern uint ConvertInterfaceIndexToLuid([In] uint InterfaceIndex, ref UInt64 InterfaceLuid);
	}
}
