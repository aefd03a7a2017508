/*
 * Carries wand fusion over the network. A client sends an empty request, and the server reads both
 * hands of the sender's pawn, drops the left wand, stores the pair in FusionRegistry and
 * broadcasts it to every client. Each client stores the same pair, attaches a FusedWandHider to
 * the absorbed wand and refreshes the host wand's spell. A client joining later sends a sync
 * request and gets each stored pair back without the effect flag. Wands are passed around only as
 * netIds, which FindWand resolves against the local spawned table.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace WandFusion
{
    /// <summary>
    /// Сеть слияния.
    ///
    /// Клиент просит сервер слить палки в руках игрока, сервер проверяет руки,
    /// роняет поглощаемую палку и рассылает состояние слияния всем клиентам.
    /// </summary>
    internal static class FusionNet
    {
        /// <summary>Запросы без payload - отправитель берётся с сервера, игроку врать не дадут.</summary>
        public static void RegisterSerializers()
        {
            // The request messages carry no fields, so the server learns who asked only from the
            // connection the message arrived on.
            Writer<FuseRequestMsg>.write = (w, m) => { };
            Reader<FuseRequestMsg>.read = r => default;

            Writer<FuseSyncRequestMsg>.write = (w, m) => { };
            Reader<FuseSyncRequestMsg>.read = r => default;

            // Field order here must match the reader below: host netId, absorbed netId, then the
            // effect flag.
            Writer<FuseStateMsg>.write = (w, m) =>
            {
                w.WriteUInt(m.hostWand);
                w.WriteUInt(m.absorbedWand);
                w.WriteBool(m.playEffect);
            };
            Reader<FuseStateMsg>.read = r => new FuseStateMsg
            {
                hostWand = r.ReadUInt(),
                absorbedWand = r.ReadUInt(),
                playEffect = r.ReadBool(),
            };
        }

        public static void RequestFuse()
        {
            // Without an active client the request is dropped with no feedback.
            if (NetworkClient.active) NetworkClient.Send(new FuseRequestMsg());
        }

        /// <summary>Игрок просит слияние: палка из правой руки поглощает палку из левой.</summary>
        public static void OnServerFuseRequest(NetworkConnectionToClient conn, FuseRequestMsg msg)
        {
            if (conn?.identity == null) return;

            Pawn pawn = conn.identity.GetComponent<Pawn>();
            PawnPropInteractions interactions = pawn != null ? pawn.PropInteractions : null;
            if (interactions == null) return;

            NetworkPuppetWandProp right = interactions.NetworkCurrentRightHandNetworkProp as NetworkPuppetWandProp;
            NetworkPuppetWandProp left = interactions.NetworkCurrentLeftHandNetworkProp as NetworkPuppetWandProp;
            // Both hands must hold wand props, and they must be different props.
            if (right == null || left == null || right == left) return;

            // Только палки (не свечки/лампы).
            if (!(right.Spell is VoiceSpell) || !(left.Spell is VoiceSpell)) return;
            // The fusion is refused when IsSameTypeWand reports true for the left wand.
            if (right.IsSameTypeWand(left.netIdentity)) return;

            uint hostNet = right.netIdentity.netId;
            uint absorbedNet = left.netIdentity.netId;

            // These go out through each spell's RPC from the server, separate from the procedural
            // visuals each client builds from the broadcast flag.
            PlayFusionEffects(right, left);

            // Поглощаемую палку роняем из левой руки - дальше её прячет FusedWandHider.
            left.ServerHandleDrop(true, default);
            // On a host the pair is stored here and again in OnClientFuseState, and Add ignores
            // the second copy.
            FusionRegistry.Add(hostNet, absorbedNet);

            NetworkServer.SendToAll(new FuseStateMsg
            {
                hostWand = hostNet,
                absorbedWand = absorbedNet,
                playEffect = true,
            });

            EnsureHiders();
            RefreshWand(hostNet);

            WandFusionPlugin.Log.LogInfo($"Слияние: палка {absorbedNet} поглощена палкой {hostNet}");
        }

        /// <summary>Кто-то только что подключился - расскажем ему о всех слияниях.</summary>
        public static void OnServerSyncRequest(NetworkConnectionToClient conn, FuseSyncRequestMsg msg)
        {
            // Replies go only to the asking connection with playEffect left false, so a late
            // joiner hides and refreshes wands without replaying visuals.
            foreach (System.Collections.Generic.KeyValuePair<uint, uint> pair in FusionRegistry.AllPairs())
                conn.Send(new FuseStateMsg { hostWand = pair.Key, absorbedWand = pair.Value });
        }

        public static void OnClientFuseState(FuseStateMsg msg)
        {
            if (msg.playEffect)
            {
                NetworkPuppetWandProp host = FindWand(msg.hostWand);
                NetworkPuppetWandProp absorbed = FindWand(msg.absorbedWand);
                if (host != null && absorbed != null)
                {
                    try
                    {
                        // The absorbed wand's current position becomes the start of the spark
                        // stream; an exception is logged so the registry update below still runs.
                        FusionVfx.Play(host, absorbed, absorbed.transform.position);
                    }
                    catch (System.Exception e)
                    {
                        WandFusionPlugin.Log.LogError("Ошибка эффекта слияния: " + e);
                    }
                }
            }

            // Runs even when either wand is not spawned locally yet, so the periodic EnsureHiders
            // pass can attach the hider once it appears.
            FusionRegistry.Add(msg.hostWand, msg.absorbedWand);
            EnsureHiders();
            RefreshWand(msg.hostWand);
        }

        private static void RefreshWand(uint wandNetId)
        {
            NetworkPuppetWandProp wand = FindWand(wandNetId);
            if (wand != null && wand.Spell != null) wand.Spell.OnPickedUpWandsChanged();
        }

        /// <summary>
        /// Поглощённая палка не должна быть видна и участвовать в физике - прячем её на каждой стороне сети.
        /// </summary>
        public static void EnsureHiders()
        {
            if (!NetworkServer.active && !NetworkClient.active) return;

            // ToList takes a snapshot first, because AllPairs lazily walks the registry dictionary
            // itself.
            foreach (System.Collections.Generic.KeyValuePair<uint, uint> pair in FusionRegistry.AllPairs().ToList())
            {
                NetworkPuppetWandProp absorbedWand = FindWand(pair.Value);

                // Поглощённой палки у нас нет - пропускаем.
                if (absorbedWand == null)
                {
                    continue;
                }

                // An existing hider is reused, so the half-second passes do not stack components;
                // rewriting HostNetId moves the hider to a new host after a chained fusion.
                FusedWandHider hider = absorbedWand.GetComponent<FusedWandHider>()
                                       ?? absorbedWand.gameObject.AddComponent<FusedWandHider>();
                hider.HostNetId = pair.Key;
            }
        }

        /// <summary>Игровые эффекты заклинаний обеих палок у кончика палки-хозяина.</summary>
        private static void PlayFusionEffects(NetworkPuppetWandProp host, NetworkPuppetWandProp absorbed)
        {
            // VFXTip is preferred, with WandTip as the fallback when it is unset.
            Transform tip = host.VFXTip != null ? host.VFXTip : host.WandTip;

            foreach (NetworkPuppetWandProp wand in new[] { absorbed, host })
            {
                if (!(wand.Spell is VoiceSpell vs)) continue;
                // A null spells array counts as empty.
                foreach (Spell s in VoiceSpellAccess.Spells(vs) ?? System.Array.Empty<Spell>())
                    if (s != null) s.RpcPlayEffect(SpellEffectType.Spawn, tip.position, tip.rotation);
            }
        }

        internal static NetworkPuppetWandProp FindWand(uint netId)
        {
            // On a host both tables exist, and the server's is read.
            var spawned = NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned;
            // An unknown netId or a destroyed identity gives null, which callers treat as the wand
            // being absent here.
            if (!spawned.TryGetValue(netId, out NetworkIdentity ni) || ni == null) return null;
            return ni.GetComponent<NetworkPuppetWandProp>();
        }
    }
}
