using System.Collections.Generic;
using JallaLor.Core.Domain;
using static JallaLor.Core.WebApi.JallaLorApiConnector;

namespace JallaLor.Logic
{
    public static class SubscriptionHandler
    {
        //Read before connecting and reconnecting: an expired subscription is not connected
        public static bool IsExpired;
        //Last loaded subscriptions, put back when refreshing fails
        public static List<Subscription> SubscriptionsOld = new List<Subscription>();
        public static Dictionary<long, SubscriptionGetData> SubscriptionsListOld = new Dictionary<long, SubscriptionGetData>();

        //The server's flag decides: the personal area still offers a subscription some hours past its Expires
        public static void SubscriptionManager()
        {
            IsExpired = ApiComm.CurrentSubscription.IsExpired;
            Program.Log("Subscription expires " + ApiComm.CurrentSubscription.Expires + ", expired: " + IsExpired);
        }
    }
}
