using System;
using System.Collections.Generic;
using System.Threading;
using JallaLor.Core.Domain;
using static JallaLor.Core.WebApi.JallaLorApiConnector;

namespace JallaLor.Logic
{
    public static class SubscriptionHandler
    {
        //Read before reconnecting: an expired subscription is not reconnected
        public static bool IsExpired;
        //Last loaded subscriptions, put back when refreshing fails
        public static List<Subscription> SubscriptionsOld = new List<Subscription>();
        public static Dictionary<long, SubscriptionGetData> SubscriptionsListOld = new Dictionary<long, SubscriptionGetData>();
        private static Timer _expiryTimer;

        public static void SubscriptionManager()
        {
            var subscription = ApiComm.CurrentSubscription;
            IsExpired = subscription.IsExpired || subscription.Expires <= DateTime.UtcNow;
            Program.Log("Subscription expires " + subscription.Expires + ", expired: " + IsExpired);
            _expiryTimer?.Dispose();
            _expiryTimer = new Timer(_ =>
            {
                if (IsExpired || subscription.Expires > DateTime.UtcNow) return;
                IsExpired = true;
                Program.Log("Subscription has expired");
            }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
    }
}
