using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyvaVia
{
    /// <summary>
    /// Lets a companion pass through players while the Collision setting for its kind is on: the
    /// plugin's JC_ spirits, vanilla skeletons, or the original Spirit Caller summons. Only pairs of
    /// the companion's colliders with player colliders are ignored, so terrain, structures and
    /// enemies still collide.
    /// </summary>
    public class CompanionCollisionHandler : MonoBehaviour
    {
        private Func<bool> isPassable;
        private Collider[] colliders;

        /// <summary>
        /// Players whose colliders this companion currently ignores. Kept so a setting change or a
        /// newly arrived player is handled once, not every frame.
        /// </summary>
        private readonly HashSet<Player> ignoredPlayers = new HashSet<Player>();

        private void Awake()
        {
            // The kind is read from the prefab name once. A creature of no known kind keeps
            // normal collision and is never touched.
            string prefabName = Plugin.NormalizePrefabName(gameObject.name);
            if (prefabName.StartsWith("JC_", StringComparison.Ordinal))
                isPassable = () => Plugin.IsJordsCompanionPlayerPassable;
            else if (Plugin.IsVanillaSkelletPrefabForCollision(prefabName))
                isPassable = () => Plugin.IsVanillaSkelletPlayerPassable;
            else if (Plugin.IsSpiritCallerPrefabForCollision(prefabName))
                isPassable = () => Plugin.IsSpiritCallerPlayerPassable;
            colliders = GetComponentsInChildren<Collider>(true);
        }

        private void Update()
        {
            if (isPassable == null)
                return;

            // Checked every frame, so a setting edited in game and players who arrive later are
            // both picked up.
            bool passable = isPassable();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || ignoredPlayers.Contains(player) == passable)
                    continue;

                foreach (Collider playerCollider in player.GetComponentsInChildren<Collider>(true))
                {
                    foreach (Collider companionCollider in colliders)
                    {
                        if (companionCollider != null && playerCollider != null)
                            Physics.IgnoreCollision(companionCollider, playerCollider, passable);
                    }
                }

                if (passable)
                    ignoredPlayers.Add(player);
                else
                    ignoredPlayers.Remove(player);
            }
        }
    }
}
