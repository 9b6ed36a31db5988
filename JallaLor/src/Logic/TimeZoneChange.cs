/*
 * Saves the system time zone, switches Windows to a whole-hour UTC offset given by the caller, and
 * later restores the saved zone, calling kernel32 and advapi32 through P/Invoke. GetTimeZone must
 * run first, because SetTimeZone and ReturnTimeZone both read _currentTimeZone. The new zone
 * copies the saved daylight and standard rules, so only the bias changes. Each set call is wrapped
 * by enabling SeTimeZonePrivilege on the process token and disabling it afterwards.
 * IsTimezoneReturned turns false only after a successful SetTimeZone and true again in
 * ReturnTimeZone.
 */
namespace JallaLor.Logic
{
  using System;
  using System.Runtime.InteropServices;

  class TimeZoneChange
  {
    private static class NativeMethods
    {
      /// <summary>
      /// Both constants are compared against the last Win32 error after a failed dynamic set.
      /// </summary>
      public const int ERROR_ACCESS_DENIED = 5;
      public const int CORSEC_E_MISSING_STRONGNAME = -2146233317;

      [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
      public static extern int GetTimeZoneInformation(out TimeZoneInformation lpTimeZoneInformation);
      [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
      public static extern bool SetTimeZoneInformation([In] ref TimeZoneInformation lpTimeZoneInformation);
      /// <summary>
      /// Only this import sets SetLastError, so Marshal.GetLastWin32Error has meaning only after
      /// SetDynamicTimeZoneInformation.
      /// </summary>
      [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
      public static extern bool SetDynamicTimeZoneInformation([In] ref DynamicTimeZoneInformation lpTimeZoneInformation);

      /// <summary>
      /// Token-privilege helpers. Handles and results are declared as plain ints.
      /// </summary>
      public static class TokenPrivilegesAccess
      {
        public const int TOKEN_ASSIGN_PRIMARY = 0x00000001;
        public const int TOKEN_DUPLICATE = 0x00000002;
        public const int TOKEN_IMPERSONATE = 0x00000004;
        public const int TOKEN_QUERY = 0x00000008;
        public const int TOKEN_QUERY_SOURCE = 0x00000010;
        public const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        public const int TOKEN_ADJUST_GROUPS = 0x00000040;
        public const int TOKEN_ADJUST_DEFAULT = 0x00000080;

        public const UInt32 SE_PRIVILEGE_ENABLED_BY_DEFAULT = 0x00000001;
        public const UInt32 SE_PRIVILEGE_ENABLED = 0x00000002;
        public const UInt32 SE_PRIVILEGE_REMOVED = 0x00000004;
        public const UInt32 SE_PRIVILEGE_USED_FOR_ACCESS = 0x80000000;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int OpenProcessToken(int ProcessHandle, int DesiredAccess, ref int TokenHandle);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetCurrentProcess();

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int LookupPrivilegeValue(string lpSystemName, string lpName,
           [MarshalAs(UnmanagedType.Struct)]
           ref LUID lpLuid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int AdjustTokenPrivileges(int TokenHandle, int DisableAllPrivileges,
           [MarshalAs(UnmanagedType.Struct)]
           ref TOKEN_PRIVILEGE NewState,
           int BufferLength, int PreviousState, int ReturnLength);

        /// <summary>
        /// Opens the current process token with adjust and query access, looks up the named
        /// privilege's LUID, and applies a single entry marked SE_PRIVILEGE_ENABLED. Native return
        /// values are not examined, so the method returns true unless a managed exception occurs.
        /// </summary>
        public static bool EnablePrivilege(string privilege)
        {
          try
          {
            int hToken = 0;
            var newPrivileges = new TOKEN_PRIVILEGE();
            var luid = new LUID();

            OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref hToken);
            LookupPrivilegeValue(null, privilege, ref luid);
            newPrivileges.PrivilegeCount = 1;
            newPrivileges.Privilege = new LUID_AND_ATTRIBUTES
            {
              Attributes = SE_PRIVILEGE_ENABLED,
              Luid = luid
            };
            // DisableAllPrivileges 0 means only the listed entry changes, and no previous state is
            // requested.
            AdjustTokenPrivileges(hToken, 0, ref newPrivileges, 1024, 0, 0);
            return true;
          }
          catch
          {
            return false;
          }
        }

        /// <summary>
        /// Follows the same sequence as EnablePrivilege, but leaves the entry's Attributes at 0,
        /// which disables the privilege without removing it.
        /// </summary>
        public static bool DisablePrivilege(string privilege)
        {
          try
          {
            int hToken = 0;
            var newPrivileges = new TOKEN_PRIVILEGE();
            var luid = new LUID();

            OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref hToken);
            LookupPrivilegeValue(null, privilege, ref luid);
            newPrivileges.PrivilegeCount = 1;
            // With Attributes left at zero, AdjustTokenPrivileges turns the privilege off.
            newPrivileges.Privilege = new LUID_AND_ATTRIBUTES
            {
              Luid = luid
            };
            AdjustTokenPrivileges(hToken, 0, ref newPrivileges, 1024, 0, 0);
            return true;
          }
          catch
          {
            return false;
          }
        }
      }

      /// <summary>
      /// Sequential layouts mirror the native structures. TOKEN_PRIVILEGE holds exactly one entry,
      /// matching PrivilegeCount 1.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct LUID
      {
        internal uint LowPart;
        internal uint HighPart;
      }

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct LUID_AND_ATTRIBUTES
      {
        internal LUID Luid;
        internal uint Attributes;
      }

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct TOKEN_PRIVILEGE
      {
        internal uint PrivilegeCount;
        internal LUID_AND_ATTRIBUTES Privilege;
      }

      // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724253(v=vs.85).aspx
      public struct SystemTime
      {
        /// <summary>
        /// Each field marshals as an unsigned 16-bit value to match the native WORD fields.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public short Year;
        [MarshalAs(UnmanagedType.U2)]
        public short Month;
        [MarshalAs(UnmanagedType.U2)]
        public short DayOfWeek;
        [MarshalAs(UnmanagedType.U2)]
        public short Day;
        [MarshalAs(UnmanagedType.U2)]
        public short Hour;
        [MarshalAs(UnmanagedType.U2)]
        public short Minute;
        [MarshalAs(UnmanagedType.U2)]
        public short Second;
        [MarshalAs(UnmanagedType.U2)]
        public short Milliseconds;
      }

      // https://msdn.microsoft.com/en-us/library/windows/desktop/ms725481(v=vs.85).aspx
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct DynamicTimeZoneInformation
      {
        /// <summary>
        /// Bias is in minutes, with UTC equal to local time plus Bias. The name fields are inline
        /// fixed-size buffers of 32, 32 and 128 characters.
        /// </summary>
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SystemTime StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SystemTime DaylightDate;
        public int DaylightBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string TimeZoneKeyName;
        /// <summary>
        /// Marshalled as a single byte.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool DynamicDaylightTimeDisabled;
      }

      // https://msdn.microsoft.com/en-us/library/windows/desktop/ms725485(v=vs.85).aspx
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct TimeZoneInformation
      {
        /// <summary>
        /// The older structure, without a key name or dynamic flag. It is used to read and to
        /// restore the saved zone.
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SystemTime StandardDate;
        [MarshalAs(UnmanagedType.I4)]
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SystemTime DaylightDate;
        [MarshalAs(UnmanagedType.I4)]
        public int DaylightBias;
      }
    }

    /// <summary>
    /// Starts true because nothing has been changed yet.
    /// </summary>
    public static bool IsTimezoneReturned = true;
    private static NativeMethods.TimeZoneInformation _currentTimeZone;
    // https://msdn.microsoft.com/en-us/library/windows/desktop/ms686046(v=vs.85).aspx
    public static void GetTimeZone()
    {
      // The return value, which reports the zone mode in effect, is ignored. Only the filled
      // structure is kept.
      NativeMethods.GetTimeZoneInformation(out var currentTimeZone);
      _currentTimeZone = currentTimeZone;
    }
    // https://msdn.microsoft.com/en-us/library/windows/desktop/ms686046(v=vs.85).aspx
    // two things required to make this work:
    // 1. Strong named assembly
    // 2. Enable set privilege: http://stackoverflow.com/questions/11634364/setdynamictimezoneinformation-gives-insufficient-privileges-error-in-windows-8
    public static void ReturnTimeZone()
    {
      NativeMethods.TokenPrivilegesAccess.EnablePrivilege("SeTimeZonePrivilege");
      // Restores the whole saved structure, names and daylight rules included. The result is not
      // checked, and IsTimezoneReturned becomes true regardless.
      NativeMethods.SetTimeZoneInformation(ref _currentTimeZone);
      NativeMethods.TokenPrivilegesAccess.DisablePrivilege("SeTimeZonePrivilege");
      IsTimezoneReturned = true;
    }

    public static void SetTimeZone(int serverTimeZone)
    {
      NativeMethods.TokenPrivilegesAccess.EnablePrivilege("SeTimeZonePrivilege");
      // Bias flips the sign of the hour offset and converts it to minutes: serverTimeZone 3 gives
      // 3*60*-1 = -180, and -5 gives 300. The names and key name stay null, and the transition
      // dates and biases come from the saved zone.
      var updatedTimeZone = new NativeMethods.DynamicTimeZoneInformation
      {
        Bias = serverTimeZone * 60 * -1,
        DaylightBias = _currentTimeZone.DaylightBias,
        StandardBias = _currentTimeZone.StandardBias,
        DaylightDate = _currentTimeZone.DaylightDate,
        StandardDate = _currentTimeZone.StandardDate,
        DynamicDaylightTimeDisabled = false
      };
      var success = NativeMethods.SetDynamicTimeZoneInformation(ref updatedTimeZone);
      // Read straight after the call, before DisablePrivilege makes further native calls.
      var error = Marshal.GetLastWin32Error();
      NativeMethods.TokenPrivilegesAccess.DisablePrivilege("SeTimeZonePrivilege");

      if (success)
      {
        Program.Log("Timezone successfully set", null);
        IsTimezoneReturned = false;
      }
      else if (error == NativeMethods.ERROR_ACCESS_DENIED)
      {
        Program.Log("Timezone: Access denied", null);
      }
      else if (error == NativeMethods.CORSEC_E_MISSING_STRONGNAME)
      {
        Program.Log("Timezone: Application is not signed", null);
      }
      else
      {
        // Any other code is logged together with its HRESULT form.
        Program.Log("Timezone: Win32Error - " + error + "\nHRESULT: " + Marshal.GetHRForLastWin32Error(), null);
      }
    }
  }
}
