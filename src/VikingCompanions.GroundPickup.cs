/*
 * Keeps each player's ground-pickup preference as a world global key named from the player ID in
 * hex. Register resets the cached state and installs a server-side request handler. Publish, on
 * the local player, compares the configured default with the key and sets it directly on the
 * server or asks the server to set or remove it. For reads whether a given player ID has the key.
 */
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;
using Splatform;

namespace Ellavex.SagaCompanions
{
    internal static class GroundPickupSettings
    {
        private const string Request = "ZVC_GroundPickup34";
        /// <summary>
        /// Caches key strings per player ID; for example, ID 255 gives "zvc_groundpickup_ff".
        /// </summary>
        private static readonly Dictionary<long, string> keys = new();
        private static float retryAt;
        /// <summary>
        /// Register sets this to whether this instance is the server; Publish does nothing while it
        /// is false.
        /// </summary>
        internal static bool Supported;

        private static string Key(long id)
        {
            if (!keys.TryGetValue(id, out string key)) keys[id] = key = "zvc_groundpickup_" + id.ToString("x");
            return key;
        }

        /// <summary>
        /// ID 0 and a missing ZoneSystem both read as off.
        /// </summary>
        internal static bool For(long id)
            => id != 0 && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKeyExact(Key(id));

        internal static void Register()
        {
            keys.Clear();
            retryAt = 0f;
            Supported = ZNet.instance.IsServer();
            ZRoutedRpc.instance.Register<ZDOID, bool>(Request,
                delegate (long sender, ZDOID character, bool enabled)
                {
                    // The handler acts only on the server, with a zone system present and pickup
                    // allowed by the world rules.
                    if (!ZNet.instance.IsServer() || !ZoneSystem.instance || !WorldRules.AllowPickup) return;
                    var peer = ZNet.instance.GetPeer(sender);
                    // The sender must be the peer whose character this is, and must own that ZDO.
                    // The player ID is read from the ZDO, so a request changes only the sender's
                    // own key.
                    if (peer is null || peer.m_characterID != character) return;
                    var z = ZDOMan.instance.GetZDO(character);
                    if (z is not null && z.GetOwner() == sender)
                        Apply(z.GetLong(ZDOVars.s_playerID, 0L), enabled);
                });
        }

        private static void Apply(long owner, bool enabled)
        {
            // Skips ID 0 and keys that already match, avoiding redundant global-key changes.
            if (owner == 0 || For(owner) == enabled) return;
            if (enabled) ZoneSystem.instance.SetGlobalKey(Key(owner));
            else ZoneSystem.instance.RemoveGlobalKey(Key(owner));
        }

        internal static void Publish()
        {
            var player = Player.m_localPlayer;
            if (!Supported || !WorldRules.AllowPickup || !player || !ZoneSystem.instance || Time.unscaledTime < retryAt
                || player.GetPlayerID() == 0) return;
            long id = player.GetPlayerID();
            bool value = Plugin.PickupDefault.Value;
            if (For(id) == value) return;
            if (ZNet.instance.IsServer()) { Apply(id, value); return; }
            // Throttles requests to one every two seconds until the server's key matches the local
            // setting.
            retryAt = Time.unscaledTime + 2f;
            ZRoutedRpc.instance.InvokeRoutedRPC(Request, player.GetZDOID(), value);
        }
    }
}
