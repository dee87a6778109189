/*
 * Decides on the host whether a sender may draw on a board at a given position, using the game's
 * ward list read by reflection. CanWrite first checks that the sender's player is alive, owned by
 * the sender and within 5 units. WardAccess then checks whether the enabled wards covering the
 * spot admit that player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimWhiteboard
{
    public static class BoardAccess
    {
        /// <summary>
        /// Reflection handles are looked up once; if any member is not found, WardAccess refuses
        /// every write.
        /// </summary>
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly FieldInfo Wards = typeof(PrivateArea).GetField("m_allAreas", Flags);
        static readonly MethodInfo Enabled = typeof(PrivateArea).GetMethod("IsEnabled", Flags);
        static readonly MethodInfo Inside = typeof(PrivateArea).GetMethod("IsInside", Flags);
        static readonly MethodInfo Permitted = typeof(PrivateArea).GetMethod("IsPermitted", Flags);

        public static bool CanWrite(long sender, Vector3 position)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // For a remote peer whose character is known, the check uses that network record;
            // otherwise it scans the loaded Player objects for one owned by the sender.
            if (peer != null && !peer.m_characterID.Equals(ZDOID.None)) {
                ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
                // Comparing the prefab to the hash of the Player type name confirms that the
                // character ID points at a player record.
                if (player == null || player.GetPrefab() != typeof(Player).Name.GetStableHashCode()
                    || player.GetOwner() != sender || player.GetBool(ZDOVars.s_dead, false)
                    || Vector3.Distance(player.GetPosition(), position) > 5f) return false;
                long playerId = player.GetLong(ZDOVars.s_playerID, 0L);
                return playerId != 0L && WardAccess(playerId, position);
            }
            foreach (Player player in Player.GetAllPlayers()) {
                ZNetView view = player.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender || player.IsDead()
                    || Vector3.Distance(player.transform.position, position) > 5f) continue;
                if (WardAccess(player.GetPlayerID(), position))
                    return true;
            }
            return false;
        }

        public static bool WardAccess(long playerId, Vector3 position)
        {
            if (Wards == null || Enabled == null || Inside == null || Permitted == null) return false;
            try {
                bool covered = false;
                foreach (PrivateArea area in (List<PrivateArea>)Wards.GetValue(null)) {
                    if (area == null || !(bool)Enabled.Invoke(area, null)
                        || !(bool)Inside.Invoke(area, new object[] { position, 0f })) continue;
                    covered = true;
                    Piece piece = area.GetComponent<Piece>();
                    if ((piece != null && piece.GetCreator() == playerId) || (bool)Permitted.Invoke(area, new object[] { playerId }))
                        return true;
                }
                // A position inside no enabled ward is open to everyone; inside at least one, the
                // player must be the creator of some covering ward or be permitted by it.
                return !covered;
            } catch { return false; }
        }
    }
}
