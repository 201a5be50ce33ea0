/*
 * Keeps the game's RPC method names as constants and groups them with predicates. IsWatched picks
 * which methods get inspected at all. MovesTarget and Shielded sort methods by their effect on a
 * character. Shoves names the three force-carrying methods that NetRules' kick checks and
 * ForceShield share.
 */
namespace SummitWatch.Core
{
    /// <summary>
    /// The game's own method names, kept in one place.
    /// These strings are what the protocol actually carries.
    /// </summary>
    public static class RpcMethods
    {
        public const string Warp = "WarpPlayerRPC";
        public const string Die = "RPCA_Die";
        public const string PassOut = "RPCA_PassOut";
        public const string Force = "RPCA_AddForceToBodyPart";
        public const string Fall = "RPCA_Fall";
        public const string Revive = "RPCA_ReviveAtPosition";
        public const string SpawnInHand = "RPC_SpawnItemInHandMaster";
        public const string Kick = "RPC_GetKicked";
        public const string SyncTime = "RPC_SyncTime";
        public const string EquipSlot = "EquipSlotRpc";
        public const string Jump = "JumpRpc";
        public const string GrabSpawn = "InstantiateAndGrabRPC";
        public const string FakePickup = "RPC_FakeItemPickupSuccess";
        public const string ForcePos = "RPCA_AddForceAtPosition";
        public const string Petrify = "RPC_PetrifyInstantly";
        public const string Stick = "RPCA_Stick";
        public const string KickImpact = "RPCA_KickImpact";
        /// <summary>
        /// Exact, case-sensitive string matches. Three names are written inline rather than as
        /// constants. Any other name, null included, gives false.
        /// </summary>
        public static bool IsWatched(string m)
            => m == Warp || m == Die || m == PassOut || m == Force || m == Fall
            || m == Revive || m == SpawnInHand || m == Kick || m == SyncTime
            || m == EquipSlot || m == Jump || m == GrabSpawn || m == FakePickup || m == ForcePos
            || m == Petrify || m == Stick || m == ForceWin || m == KickImpact || m == "RPC_Explode" || m == "RocketExplodeRPC" || m == "SyncCookingStateRPC";
        public static bool MovesTarget(string m)
            => m == Warp || m == Force || m == ForcePos || m == Fall || m == Revive || m == Stick;
        /// <summary>
        /// Includes Shoves, so a body-part force, a positional force or a fall counts as shielded
        /// along with the listed methods.
        /// </summary>
        public static bool Shielded(string m)
            => m == Die || m == PassOut || m == Warp || m == Petrify || m == Stick || m == ForceWin || m == Revive || Shoves(m);
        public static bool Shoves(string m) => m == Force || m == ForcePos || m == Fall;
        /// <summary>
        /// It is declared after the predicates that use it. As a const, its place in the class does
        /// not change their results.
        /// </summary>
        public const string ForceWin = "RPCEndGame_ForceWin";

    }
}
