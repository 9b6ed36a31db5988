using System.Collections.Generic;
using System.Threading;

namespace JallaLor.Logic
{
    public static class ServerHandler
    {
        //Server shown in the server combos and tray menus; Country is the path of its flag
        public class ServerData
        {
            public string Country { get; set; }
            public string Host { get; set; }
            public string Name { get; set; }
            public bool IsEnabled { get; set; }
        }

        //Indexes of the chosen servers in the subscription's Servers (a double VPN's incoming combo shows InputServers)
        public static int IncomingIndex;
        public static int OutgoingIndex;
        //Index in Servers -> server id
        public static Dictionary<int, long> ServersList = new Dictionary<int, long>();
        public static List<ServerData> IncomingServerDataList = new List<ServerData>();
        public static List<ServerData> OutgoingServerDataList = new List<ServerData>();

        private static Timer _switchTimer;
        private static readonly object Locker = new object();

        //Switches to the next active outgoing server every period chosen in the settings while connected
        public static void OutgoingServerManager()
        {
            var period = OutletHandler.SwitchPeriod(ProgramState.AutoSwitchServer);
            lock (Locker)
            {
                _switchTimer?.Dispose();
                _switchTimer = period == null ? null : new Timer(SwitchServer, null, period.Value, Timeout.InfiniteTimeSpan);
            }
            Program.Log("Outgoing server manager " + (period == null ? "stopped" : "started, period " + period));
        }

        private static void SwitchServer(object state)
        {
            var mainArea = ProgramState.CurrentMainArea;
            var period = OutletHandler.SwitchPeriod(ProgramState.AutoSwitchServer == -1
                ? -1
                : ProgramState.CurrentSettingsArea?.GetAutoSwitchServerIndex() ?? -1);
            if (mainArea == null || mainArea.CurrentState != ProgramState.State.Connected || period == null)
            {
                Program.Log("Outgoing server manager stopped");
                return;
            }

            var next = OutletHandler.NextIndex(OutgoingIndex, OutgoingServerDataList.Count,
                index => ((ServerData) mainArea.GetOutgoingServerValueInvoke(index)).IsEnabled);
            if (next != -1)
            {
                Program.Log("Auto switching outgoing server");
                mainArea.SetOutgoingServerInvoke(next);
            }

            lock (Locker) _switchTimer?.Change(period.Value, Timeout.InfiniteTimeSpan);
        }
    }
}
