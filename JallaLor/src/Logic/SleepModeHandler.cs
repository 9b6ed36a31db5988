/*
 * Keeps Windows from sleeping while a VPN is active, and lets it sleep again, through
 * SetThreadExecutionState.
 */
using System.Runtime.InteropServices;

namespace JallaLor.Logic
{
    public static class SleepModeHandler
    {
        private static class NativeMethods
        {
            public const uint ES_CONTINUOUS = 0x80000000;
            public const uint ES_SYSTEM_REQUIRED = 0x00000001;

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern uint SetThreadExecutionState(uint esFlags);
        }

        //Holds the system awake from this (UI) thread until EnableSleepMode
        public static bool DisableSleepMode()
        {
            Program.Log("Disabling sleep mode");
            // With ES_CONTINUOUS the request stays in force until the next call; the API returns
            // the previous state and 0 on failure, hence the test.
            return NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS |
                                                         NativeMethods.ES_SYSTEM_REQUIRED) != 0;
        }

        public static bool EnableSleepMode()
        {
            Program.Log("Enabling sleep mode");
            // Passing only ES_CONTINUOUS clears the system-required request set above.
            return NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS) != 0;
        }
    }
}
