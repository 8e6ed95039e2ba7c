using System;
using UnityEngine;

namespace CyvaVia
{
    /// <summary>
    /// Sends the Great Bear away when its time is up. The time starts when the bear is commanded and
    /// grows with the quality of the Bear staff that summoned it.
    /// </summary>
    public class GreatBearSummonLifetime : MonoBehaviour
    {
        private const string LifetimeUntilKey = "JC_GreatBearLifetimeUntil";
        private const float BaseLifetimeSeconds = 60f;
        private const float LifetimeSecondsPerQualityLevel = 30f;
        private ZNetView view;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Starts the bear's time from now: 60 s at quality 1, 30 s more for each level above it.
        /// </summary>
        public void Begin(int quality)
        {
            if (view == null || !view.IsValid() || ZNet.instance == null)
                return;

            float seconds = BaseLifetimeSeconds + LifetimeSecondsPerQualityLevel * (quality - 1);
            // The deadline is kept in the ZDO in network time, like the portal travel marker, so
            // it holds when the bear's zone unloads and loads again or another peer takes it over.
            long until = ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(seconds).Ticks;
            view.GetZDO().Set(LifetimeUntilKey, until);
            Plugin.Log.LogInfo($"Spirit of the Great Bear summoned for {seconds:0} s (staff quality {quality}).");
        }

        private void Update()
        {
            // Only the owner unsummons, the way the game does for a dismissal.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null)
                return;

            long until = view.GetZDO().GetLong(LifetimeUntilKey, 0L);
            if (until == 0L || ZNet.instance.GetTime().Ticks < until)
                return;

            // Cleared first, so the unsummon is sent once even if the bear lingers a frame.
            view.GetZDO().Set(LifetimeUntilKey, 0L);
            Plugin.Log.LogInfo("Spirit of the Great Bear's time is up; unsummoning it.");
            view.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
        }
    }
}
