namespace SummitWatch.Core
{
    // Who explodes what, and whether the blast is the sender's to cause.
    // A stick explodes once, so setting the same one off twice is flagged.
    public static class ExplosionRules
    {
        /// <summary>
        /// RPC method names; these must match the game's names exactly.
        /// </summary>
        public const string Dynamite = "RPC_Explode";
        public const string Rocket = "RocketExplodeRPC";
        public const string Cooking = "SyncCookingStateRPC";
        public const int CookingExplodeState = 3;

        public static Hit OnDynamite(double time, int timesThisStick, bool senderOwnsIt, float weight)
        {
            // Checked before ownership, so an owner setting off their own stick twice is still
            // flagged, at full weight. timesThisStick is 1 on the first ignition.
            if (timesThisStick >= 2)
                return new Hit(DetectorIds.Explosion, 1f, "set off the same dynamite " + timesThisStick
                    + " times (a stick explodes once)", "method=" + Dynamite + " times=" + timesThisStick, time, true);
            if (!senderOwnsIt)
                return new Hit(DetectorIds.ForeignExplosion, weight, "set off someone else's dynamite",
                    "method=" + Dynamite + " owner=false", time, false);
            // Null means nothing to report.
            return null;
        }

        public static Hit OnRocket(double time, bool targetIsTheirs, string targetName)
        {
            // A rocket on a scout the sender controls is never flagged.
            if (targetIsTheirs) return null;
            return new Hit(DetectorIds.Explosion, 1f, "made " + targetName
                + " explode (sent RocketExplodeRPC on a scout they don't control)",
                "method=" + Rocket, time, true);
        }

        // Called for a cooking item that exploded, with whether the sender owns it.
        public static Hit OnCooking(double time, bool senderOwnsIt, string itemName, float weight)
        {
            if (senderOwnsIt) return null;
            return new Hit(DetectorIds.ForeignExplosion, weight,
                "made someone else's " + itemName + " explode", "method=" + Cooking + " item=" + itemName, time, false);
        }
    }
}
