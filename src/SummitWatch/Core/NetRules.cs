using System;

namespace SummitWatch.Core
{
    /// <summary>
    /// Packets other players' games send us. In a shared game this is not just
    /// evidence about them - a forged warp teleports the target, so the packets
    /// themselves are the attack here, not only things to report on afterwards.
    /// </summary>
    public static class NetRules
    {
        // A kick this strong or this long is being forged on purpose, and the
        // distance cap rules out a kick landed from across the run.
        public const float MaxKickForce = 100f;
        /// <summary>
        /// Seconds of fall and metres between sender and target that a kick may carry.
        /// </summary>
        public const float MaxKickFall = 3f;
        public const float MaxKickReach = 3f;

        // The game's own knockbacks stop at about 30 force and half a second,
        // so these ceilings leave a wide margin.
        public const float MaxBodyPartForce = 500f;
        public const float MaxPositionForce = 20000f;
        public const float MaxFallSeconds = 30f;

        /// <summary>
        /// Only another player's character counts, and only from a non-host sender who is not its
        /// owner.
        /// </summary>
        public static Hit Puppeteer(in RpcFacts f)
        {
            if (!f.TargetIsCharacter || f.SenderActor == f.TargetOwnerActor || f.SenderIsHost)
                return null;
            string what;
            switch (f.Method)
            {
                case RpcMethods.Die:
                    if (f.CannibalismPossible) return null;   // 'cannibalism on'
                    what = "die"; break;
                case RpcMethods.PassOut: what = "pass out"; break;
                case RpcMethods.Petrify: what = "turn to stone"; break;
                case RpcMethods.Stick:   what = "get stuck in place"; break;
                case RpcMethods.Warp:
                    // A thrown warp item of the target's, or the sender imprisoning
                    // them, explains a warp on someone else's character.
                    if (f.SenderOwnsThrownWarpItemOfTarget || f.SenderImprisoning) return null;
                    what = "teleport"; break;
                default: return null;
            }
            return new Hit("Puppeteer", 1.0f,
                "made " + f.TargetName + " " + what + " (sent " + f.Method + " on a scout they don't control)",
                string.Format("method={0} target_owner={1}", f.Method, f.TargetOwnerActor), f.Time, true);
        }

        /// <summary>
        /// Whether the packet should be dropped when it reaches us.
        ///
        /// Impossible strength and the puppeteer test land here as well as on
        /// RegisterRpc's own flagging: those packets address other players,
        /// so without this the mod was right about them and still let the
        /// knockdown or the warp happen on the local character.
        /// </summary>
        public static bool Shield(in RpcFacts f, bool targetIsLocal, bool senderBypass = false, bool knockdowns = true)
        {
            // Dropped for everyone, whoever it names.
            if (f.Method == RpcMethods.ForceWin) return true;
            // ForceWin is checked first, so even a bypass sender's ForceWin is dropped. Everything
            // else passes for non-local targets and bypass senders.
            if (!targetIsLocal || senderBypass) return false;
            // These are the same predicates used for flagging, so tightening one changes both what
            // gets reported and what gets dropped.
            return Puppeteer(in f) != null || ForceImpossible(in f) || FakeRevive(in f)
                || KickImpossible(in f) || KickForbidden(in f)
                || (knockdowns && UnexplainedKnockdown(in f));
        }

        public static bool UnexplainedKnockdown(in RpcFacts f)
        {
            // A Fall from someone else that is not a kick and has no nearby item, rescue hook or
            // holding creature to explain it. Shield's knockdowns argument can switch this off.
            return f.Method == RpcMethods.Fall && f.TargetIsCharacter
                && f.SenderActor != f.TargetOwnerActor && !f.IsKick && !f.SenderIsHost
                && !f.SenderItemNearTarget && !f.SenderHoldingRescueHook && !f.TargetHeldByCreature;
        }

        private static bool KickImpossible(in RpcFacts f)
        {
            if (!f.IsKick || !f.TargetIsCharacter || f.SenderActor == f.TargetOwnerActor) return false;
            // Written as !(x <= max) so a NaN value counts as over the limit rather than slipping
            // past.
            if (f.Method == RpcMethods.ForcePos && !(f.ForceMagnitude <= MaxKickForce)) return true;
            if (f.Method == RpcMethods.Fall && !(f.FallSeconds <= MaxKickFall)) return true;
            if (RpcMethods.Shoves(f.Method) && !(f.SenderDistance <= MaxKickReach)) return true;
            return false;
        }

        private static bool KickForbidden(in RpcFacts f)
        {
            // Applies only while kicks are blocked. The host and the target's owner are exempt.
            return f.IsKick && f.KicksBlocked && RpcMethods.Shoves(f.Method)
                && !f.SenderIsHost && f.SenderActor != f.TargetOwnerActor;
        }

        private static bool FakeRevive(in RpcFacts f)
        {
            // A revive on a character that is not dead, from another non-host player not
            // imprisoning.
            return f.Method == RpcMethods.Revive && f.TargetIsCharacter
                && !f.TargetDead && f.SenderActor != f.TargetOwnerActor
                && !f.SenderIsHost && !f.SenderImprisoning;
        }

        private static bool ForceImpossible(in RpcFacts f)
        {
            if (!f.TargetIsCharacter || f.SenderActor == f.TargetOwnerActor || f.SenderIsHost
                || f.SenderHoldingRescueHook || f.TargetHeldByCreature) return false;
            switch (f.Method)
            {
                case RpcMethods.Force:    return !(f.ForceMagnitude <= MaxBodyPartForce);
                case RpcMethods.ForcePos: return !(f.ForceMagnitude <= MaxPositionForce);
                case RpcMethods.Fall:     return !(f.FallSeconds <= MaxFallSeconds);
                default:                  return false;
            }
        }

        public static Hit ImpossibleForce(in RpcFacts f, float weight)
        {
            // Kick limits are tested first, so a kick over MaxKickForce but under MaxPositionForce
            // is still reported. The text branches in KickImpossible's order, so the last one is
            // the reach case.
            if (KickImpossible(in f))
            {
                string reason = f.Method == RpcMethods.ForcePos && !(f.ForceMagnitude <= MaxKickForce)
                    ? string.Format("kicked {0} with an impossible kick (force {1:0}, the game's strongest is about 30)", f.TargetName, f.ForceMagnitude)
                    : f.Method == RpcMethods.Fall && !(f.FallSeconds <= MaxKickFall)
                    ? string.Format("kicked {0} down for {1:0} s (a kick lasts 1 s)", f.TargetName, f.FallSeconds)
                    : string.Format("kicked {0} from {1:0} m away (a kick reaches 1 m)", f.TargetName, f.SenderDistance);
                return new Hit("HugeForce", weight, reason,
                    string.Format("method={0} kick=true force={1:0.0} fall={2:0.0} distance={3:0.0}m",
                                  f.Method, f.ForceMagnitude, f.FallSeconds, f.SenderDistance), f.Time);
            }
            if (!ForceImpossible(in f)) return null;
            string what = f.Method == RpcMethods.Fall
                ? string.Format("knocked {0} down for {1:0} s (the game never does more than {2:0})",
                                f.TargetName, f.FallSeconds, MaxFallSeconds)
                : string.Format("shoved {0} with an impossible force ({1:0}, the game never pushes harder than "
                                + "{2:0})", f.TargetName, f.ForceMagnitude,
                                f.Method == RpcMethods.Force ? MaxBodyPartForce : MaxPositionForce);
            return new Hit("HugeForce", weight, what,
                string.Format("method={0} force={1:0.0} fall={2:0.0} target_owner={3}",
                              f.Method, f.ForceMagnitude, f.FallSeconds, f.TargetOwnerActor), f.Time);
        }

        /// <summary>RPCEndGame_ForceWin ends the run and deletes everyone's
        /// save for it.</summary>
        public static Hit NeverSent(in RpcFacts f)
        {
            if (f.Method == RpcMethods.ForceWin)
                return new Hit("ForceWin", 1.0f,
                    "forced the run to end, which deletes everyone's save (sent " + f.Method + ", a developer command)",
                    "method=" + f.Method, f.Time, true);
            return null;
        }

        /// <summary>Their own character and nobody else's.</summary>
        public static Hit SelfWarp(in RpcFacts f, float weight)
        {
            // Applies only when the sender warps their own character.
            if (f.Method != RpcMethods.Warp || !f.TargetIsCharacter || f.SenderActor != f.TargetOwnerActor) return null;
            if (f.SenderIsHost || f.SenderUsedWarpItemRecently || f.RecentSegmentChange
                || f.TargetNearSpawnPoint || f.SenderRescued) return null;
            return new Hit("SelfWarp", weight,
                string.Format("teleported themselves {0:0} m with no warp item", f.WarpDistance),
                string.Format("distance={0:0.0}m", f.WarpDistance), f.Time);
        }

        public static Hit ForeignRevive(in RpcFacts f, float weight)
        {
            if (f.Method != RpcMethods.Revive || !f.TargetIsCharacter
                || f.SenderActor == f.TargetOwnerActor || f.SenderIsHost) return null;
            if (f.SenderUsedEffigyRecently || f.SenderNearRespawnChest || f.SenderNearSkeleton
                || f.SenderImprisoning) return null;
            return new Hit("ForeignRevive", weight,
                "revived " + f.TargetName + " without an effigy or respawn chest",
                string.Format("target_owner={0}", f.TargetOwnerActor), f.Time);
        }

        public static Hit SpawnInHand(in RpcFacts f, float weight)
        {
            // Allowed while spawning items is permitted to the players.
            if (f.SpawnItemAllowed) return null;
            // What each method is called for the player, since "SpawnInHand"
            // alone bakes a generic word into the feed; one prefix is shared.
            string where;
            if (f.Method == RpcMethods.SpawnInHand) where = "in their hand";
            else if (f.Method == RpcMethods.GrabSpawn) where = "into their hands";
            else return null;
            return new Hit("SpawnRequest", weight,
                "asked the host to spawn a " + f.Detail + " " + where,
                "item=" + f.Detail + " method=" + f.Method, f.Time);
        }

        /// <summary>The ItemSpawn watch applied to the host: an item the host
        /// created turning up right beside another player.</summary>
        public static Hit HostItemNearPlayer(in ItemSpawnFacts f, float weight)
        {
            // Counts only when the host's item lands within 3 m of a non-host player and nobody
            // else is holding it.
            if (!f.CreatorIsHost || f.NearestIsHost || f.NearestDistance > 3f || f.HeldByOther) return null;
            if (f.Y < -400f || f.WasInInventory || f.WasEquipped || f.SourceNearby || f.IsMob || f.SettlingIn) return null;
            string how = f.InHands ? "went straight into their hands"
                       : f.InFront ? "appeared right in front of them" : "appeared next to them";
            return new Hit("ItemSpawn", SpawnWeight(in f, weight),
                "a " + f.ItemName + " " + how + " from nowhere",
                string.Format("item={0} distance={1:0.0}m y={2:0.0} front={3} hands={4}",
                              f.ItemName, f.NearestDistance, f.Y, f.InFront, f.InHands), f.Time);
        }

        /// <summary>An item that never appears naturally on a run, or only in a
        /// later biome, turning up is evidence of it being spawned.</summary>
        public static Hit ImpossibleItem(in ItemSpawnFacts f, float weight)
        {
            if (!f.CatalogKnown) return null;                 // unindexed build: no evidence either way
            if (f.Y < -400f || f.WasInInventory || f.WasEquipped || f.SourceNearby
                || f.IsMob || f.SettlingIn) return null;
            // The host's own items count only when they land right beside someone else.
            if (f.CreatorIsHost && (f.NearestIsHost || f.NearestDistance > 3f || f.HeldByOther)) return null;
            string body = f.InHands ? (f.CreatorIsHost ? "went straight into their hands" : "straight into their hands")
                        : f.InFront ? "right in front of them"
                        : (f.CreatorIsHost ? "next to them" : "out of nothing");
            string what = f.CreatorIsHost ? (f.InHands ? "a " + f.ItemName + " " + body : "a " + f.ItemName + " appeared " + body)
                          : "spawned a " + f.ItemName + " " + body;
            string d = string.Format("item={0} natural={1} produced={2} ", f.ItemName,
                                     f.HasNaturalSpawn, f.ProducedInGame)
                     + string.Format("item_biome={0} run_biome={1} front={2} hands={3} host_made={4}",
                                     f.ItemBiomeRank, f.CurrentBiomeRank, f.InFront, f.InHands, f.CreatorIsHost);
            // An item that never spawns naturally and is never produced in the
            // game turning up by a player's hands is unambiguous. One that just
            // normally spawns in a later biome is only evidence of being ahead.
            if (!f.HasNaturalSpawn && !f.ProducedInGame)
            {
                // Only a non-host creator putting the item in front or in hand gets full weight
                // and the true final argument.
                bool direct = !f.CreatorIsHost && (f.InFront || f.InHands);
                return new Hit(direct ? "ImpossibleItem" : "UnnaturalItem", direct ? 1f : weight, what
                    + ", an item that never appears naturally", d, f.Time, direct);
            }
            // A negative current rank skips the later-biome test.
            if (f.HasNaturalSpawn && !f.ProducedInGame && f.CurrentBiomeRank >= 0
                && f.ItemBiomeRank > f.CurrentBiomeRank)
                return new Hit("OutOfBiome", weight, what + ", which only appears in a later biome", d, f.Time);
            return null;
        }

        /// <summary>
        /// Raises a floor, not a fixed value: weight 0.3 becomes 0.5 in hand and 0.45 in front,
        /// while 0.7 stays 0.7.
        /// </summary>
        private static float SpawnWeight(in ItemSpawnFacts f, float weight)
            => f.InHands ? System.Math.Max(weight, 0.5f)
               : f.InFront ? System.Math.Max(weight, 0.45f) : weight;

        public static Hit ItemFromNothing(in ItemSpawnFacts f, float weight)
        {
            // The host spawns created items everywhere, so the host's own items
            // are left to the host-specific checks.
            if (f.CreatorIsHost || f.Y < -400f || f.WasInInventory || f.SourceNearby
                || f.WasEquipped || f.IsMob || f.SettlingIn) return null;
            string body = f.InHands ? "straight into their hands"
                        : f.InFront ? "right in front of them" : "out of nothing";
            return new Hit("ItemSpawn", SpawnWeight(in f, weight), "spawned a " + f.ItemName + " " + body,
                string.Format("item={0} y={1:0.0} front={2} hands={3}", f.ItemName, f.Y, f.InFront, f.InHands),
                f.Time, false);
        }

        public static Hit HostOnly(in RpcFacts f, float weight)
        {
            // A sender who was host recently is exempt as well as the current host.
            if (f.SenderIsHost || f.SenderWasHostRecently) return null;
            if (f.Method == RpcMethods.Kick)
                return new Hit("HostKick", 1.0f, "tried to kick " + f.TargetName + " without being host",
                    "method=" + f.Method, f.Time, true);
            if (f.Method == RpcMethods.SyncTime)
                return new Hit("HostTimer", weight, "changed the run timer without being host",
                    "method=" + f.Method, f.Time);
            return null;
        }

        /// <summary>
        /// A server time of 0 always counts as stale. Now 1000, sent 400 and max 500 give an age of
        /// 600, so it is stale.
        /// </summary>
        public static bool IsStale(int serverNowMs, int sentAtMs, int maxAgeMs)
            => serverNowMs == 0 || serverNowMs - sentAtMs > maxAgeMs;
    }
}
