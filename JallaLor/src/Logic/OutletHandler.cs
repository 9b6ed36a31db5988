using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JallaLor.Core.Domain;

namespace JallaLor.Logic
{
    public static class OutletHandler
    {
        public static IOrderedEnumerable<Outlet> OrderedOutletsList;
        //Combo index -> outlet id of the outlets of the current server
        public static Dictionary<int, long> OutletsList = new Dictionary<int, long>();
        //Index of the chosen outlet in the combo
        public static int OutletIndex;

        private static Timer _switchTimer;
        private static readonly object Locker = new object();
        //Periods of the auto switch combos in minutes
        private static readonly int[] PeriodMinutes = {10, 20, 30, 60, 120, 180};

        //Period of the auto switch combo item; null when none is chosen
        internal static TimeSpan? SwitchPeriod(int index)
        {
            return index >= 0 && index < PeriodMinutes.Length ? TimeSpan.FromMinutes(PeriodMinutes[index]) : (TimeSpan?) null;
        }

        //The next index after current, round the list, that isUsable accepts; -1 when there is none
        internal static int NextIndex(int current, int count, Func<int, bool> isUsable)
        {
            for (var i = 1; i < count; i++)
            {
                var index = (current + i) % count;
                if (isUsable(index)) return index;
            }

            return -1;
        }

        //Switches to the next outlet of the server every period chosen in the settings while connected
        public static void OutletManager()
        {
            var period = SwitchPeriod(ProgramState.AutoSwitchAddress);
            lock (Locker)
            {
                _switchTimer?.Dispose();
                _switchTimer = period == null ? null : new Timer(SwitchOutlet, null, period.Value, Timeout.InfiniteTimeSpan);
            }
            Program.Log("Outlet manager " + (period == null ? "stopped" : "started, period " + period));
        }

        private static void SwitchOutlet(object state)
        {
            var mainArea = ProgramState.CurrentMainArea;
            var period = SwitchPeriod(ProgramState.AutoSwitchAddress == -1
                ? -1
                : ProgramState.CurrentSettingsArea?.GetAutoSwitchAddressIndex() ?? -1);
            if (mainArea == null || mainArea.CurrentState != ProgramState.State.Connected || period == null)
            {
                Program.Log("Outlet manager stopped");
                return;
            }

            var next = NextIndex(OutletIndex, OutletsList.Count, index => true);
            if (next != -1)
            {
                Program.Log("Auto switching outlet");
                mainArea.SetOutletInvoke(next);
            }

            lock (Locker) _switchTimer?.Change(period.Value, Timeout.InfiniteTimeSpan);
        }
    }
}
