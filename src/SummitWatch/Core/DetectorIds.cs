/*
 * Holds detector ids as string constants, each equal to its own name, plus three lookups that map
 * an id to a display label, an evidence level and a family. All lists all 36 ids once each, in
 * declaration order. Every lookup has a default: DisplayName returns the id itself, Reliability
 * returns "Weak" and Family returns "network". A new id must be appended to All and checked
 * against all three switches, or it silently takes those defaults.
 */
namespace SummitWatch.Core
{
    // Detector identities, with their display names, reliability and family.
    public static class DetectorIds
    {
        /// <summary>
        /// Being const strings, these can serve as case labels in the switches below.
        /// </summary>
        public const string Puppeteer = "Puppeteer";
        public const string ForceSpam = "ForceSpam";
        public const string ForeignRevive = "ForeignRevive";
        public const string SelfWarp = "SelfWarp";
        public const string ItemSpawn = "ItemSpawn";
        public const string Flight = "Flight";
        public const string Noclip = "Noclip";
        public const string Stamina = "Stamina";
        public const string Teleport = "Teleport";
        public const string Hunger = "Hunger";
        public const string Speed = "Speed";
        public const string Landing = "Landing";
        public const string Replay = "Replay";
        public const string Earrape = "Earrape";
        public const string NotSpeech = "NotSpeech";
        public const string Nonstop = "Nonstop";
        public const string HostKick = "HostKick";
        public const string HostTimer = "HostTimer";
        public const string ColdHeat = "ColdHeat";
        public const string SuperJump = "SuperJump";
        public const string SpawnRequest = "SpawnRequest";
        public const string ImpossibleItem = "ImpossibleItem";
        public const string OutOfBiome = "OutOfBiome";
        public const string UnnaturalItem = "UnnaturalItem";
        public const string ItemFlood = "ItemFlood";
        public const string ForceWin = "ForceWin";
        public const string Fling = "Fling";
        public const string IgnoredKick = "IgnoredKick";
        public const string HugeForce = "HugeForce";
        public const string GroundedInAir = "GroundedInAir";
        public const string DefyGravity = "DefyGravity";
        public const string FakeId = "FakeId";
        public const string HostTheft = "HostTheft";
        public const string Explosion = "Explosion";
        public const string ForeignExplosion = "ForeignExplosion";
        public const string CheatMenu = "CheatMenu";

        /// <summary>
        /// Same order as the constants above, with 36 entries and no duplicates.
        /// </summary>
        public static readonly string[] All =
        {
            Puppeteer, ForceSpam, ForeignRevive, SelfWarp, ItemSpawn, Flight, Noclip,
            Stamina, Teleport, Hunger, Speed, Landing, Replay, Earrape, NotSpeech,
            Nonstop, HostKick, HostTimer, ColdHeat, SuperJump, SpawnRequest,
            ImpossibleItem, OutOfBiome, UnnaturalItem, ItemFlood, ForceWin, Fling,
            IgnoredKick, HugeForce, GroundedInAir, DefyGravity, FakeId, HostTheft,
            Explosion, ForeignExplosion, CheatMenu,
        };

        public static string DisplayName(string id)
        {
            // A null id reaches the default case and comes back as null.
            switch (id)
            {
                // Ids that already read well return their own constant unchanged.
                case Puppeteer: return Puppeteer;
                case ForceSpam: return "Force spam";
                case ForeignRevive: return "Foreign revive";
                case SelfWarp: return "Self-warp";
                case ItemSpawn: return "Item from nothing";
                case Flight: return Flight;
                case Noclip: return Noclip;
                case Stamina: return "Endless stamina";
                case Teleport: return Teleport;
                case Hunger: return "No hunger";
                case Speed: return Speed;
                case Landing: return "Impossible landing";
                case Replay: return "Replayed clip";
                case Earrape: return Earrape;
                case NotSpeech: return "Not speech";
                case Nonstop: return "Nonstop audio";
                case HostKick: return "Kick without being host";
                case HostTimer: return "Timer change without being host";
                case ColdHeat: return "Immune to cold/heat";
                case SuperJump: return "Super jump";
                case SpawnRequest: return "Spawn request to host";
                case ImpossibleItem: return "Impossible item";
                case OutOfBiome: return "Out-of-biome item";
                case UnnaturalItem: return "Unnatural item";
                case ItemFlood: return "Item flood";
                case ForceWin: return "Forced run end";
                case Fling: return Fling;
                case IgnoredKick: return "Ignored a kick";
                case HugeForce: return "Impossible push";
                case GroundedInAir: return "Walking on air";
                case DefyGravity: return "Defying gravity";
                case FakeId: return "Fake ID";
                case HostTheft: return "Stole the host";
                case Explosion: return "Explosion spam";
                case ForeignExplosion: return "Someone else's explosive";
                case CheatMenu: return "Cheat menu";
                // Unknown ids are shown raw, so a missing label never breaks the display.
                default: return id;
            }
        }

        // How much a single hit of this detector proves.
        public static string Reliability(string id)
        {
            // Nine ids are Proof, fifteen are Strong and six are Medium.
            switch (id)
            {
                case Puppeteer:
                case HostTheft:
                case Explosion:
                case CheatMenu:
                case HostKick:
                case ForceWin:
                case ImpossibleItem:
                case IgnoredKick:
                case FakeId:
                    return "Proof";
                case HostTimer:
                case ItemFlood:
                case HugeForce:
                case ForceSpam:
                case SelfWarp:
                case Teleport:
                case DefyGravity:
                case Replay:
                case Noclip:
                case SpawnRequest:
                case OutOfBiome:
                case UnnaturalItem:
                case GroundedInAir:
                case Fling:
                case ForeignExplosion:
                    return "Strong";
                case ItemSpawn:
                case ColdHeat:
                case Flight:
                case ForeignRevive:
                case Stamina:
                case Earrape:
                    return "Medium";
                // Hunger, Speed, Landing, NotSpeech, Nonstop and SuperJump land here, as do
                // unknown or null ids.
                default:
                    return "Weak";
            }
        }

        // Group of related detectors.
        public static string Family(string id)
        {
            // Earrape, for example, is both Medium reliability and in the voice family; the two
            // lookups are independent.
            switch (id)
            {
                case Flight:
                case DefyGravity:
                case SuperJump:
                case Landing:
                    return "airborne";
                case Noclip:
                case Teleport:
                case Speed:
                    return "position";
                case Hunger:
                case Stamina:
                case ColdHeat:
                    return "survival";
                case Replay:
                case NotSpeech:
                case Earrape:
                case Nonstop:
                    return "voice";
                case ItemSpawn:
                case ItemFlood:
                case SpawnRequest:
                case ImpossibleItem:
                case OutOfBiome:
                case UnnaturalItem:
                    return "items";
                case GroundedInAir:
                    return "animation";
                case Fling:
                    return "fling";
                // The fourteen ids not listed above, such as HostKick, CheatMenu and Explosion,
                // and any unknown id, are grouped as network.
                default:
                    return "network";
            }
        }
    }
}
