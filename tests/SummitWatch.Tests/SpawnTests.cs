/*
 * Exercises item-spawn judgement and cleanup. Whole lobbies are replayed as host and as client to
 * check which spawns are logged, deleted for everyone, hidden locally or refused. The pure rules
 * are then tested directly: SpawnCleanup's level table, NetRules' item checks and excuses,
 * LootRules' biome ranks, and FloodTracker's start and end of a flood. The host run destroys
 * objects and refuses requests over the network, while the client run only hides them on its own
 * screen.
 */
using System;
using SummitWatch.Core;
using Xunit;

namespace SummitWatch.Tests
{
    // J8 and J9: item spawns judged, excused and cleaned up; floods of items and of spawn requests.
    public class SpawnTests
    {
        [Fact]
        public void SpawnsAreJudgedExcusedAndDeletedByTheHostOrHiddenByAClient()
        {
            // Run as host with OutOfBiome weighted 0.2 and UnnaturalItem 0.9; the 0.2 reappears in
            // the log as w=0.20.
            Lobby host = Lobby.Run("spawns.txt", cfg: "[Detector.OutOfBiome]\nWeight = 0.2\n[Detector.UnnaturalItem]\nWeight = 0.9\n");
            Assert.True(host.Has("[ImpossibleItem, PROOF] spawned a Dynamite right in front of them"), host.ToString());
            Assert.True(host.Has("[OutOfBiome] spawned a Lantern out of nothing, which only appears in a later biome | w=0.20"), host.ToString());
            Assert.True(host.Has("net| destroy Dynamite (5000)"), host.ToString());
            // Both of Bob's Dynamites are deleted for everyone while the out-of-biome Lantern is
            // only hidden locally, so the two detectors lead to different cleanups here.
            Assert.Equal(2, host.Count("Spawn cleanup: Dynamite from Bob deleted for everyone (ImpossibleItem)"));
            Assert.True(host.Has("Spawn cleanup: Lantern from Bob hidden on your screen (OutOfBiome)"), host.ToString());
            Assert.True(host.Has("net| RPC DestroyHeldItemRpc to All on Bob"), host.ToString());
            Assert.True(host.Has("Refused spawn request from Bob: Lantern"), host.ToString());
            // Exactly one in-hand spawn and one instantiate-and-grab RPC run in the replay,
            // alongside the refused Lantern request.
            Assert.Equal(1, host.Count("ran| RPC_SpawnItemInHandMaster"));
            Assert.Equal(1, host.Count("ran| InstantiateAndGrabRPC"));
            Assert.True(host.Has("Spawn cleanup: Apple from Bob hidden on your screen (ItemSpawn)"), host.ToString());
            // The BerrynanaPeel is reported only by ItemSpawn; the substring "Item] spawned" would
            // catch an ImpossibleItem or UnnaturalItem hit on it.
            Assert.True(host.Has("[ItemSpawn] spawned a BerrynanaPeel out of nothing"), host.ToString());
            Assert.False(host.Has("Item] spawned a BerrynanaPeel"), host.ToString());
            // Bob is expected to get six ItemSpawn hits and Carol no hit of any kind.
            Assert.Equal(6, host.Count("Bob (actor 2, id 200) [ItemSpawn]"));
            Assert.False(host.Has("Carol (actor 3, id 300) ["), host.ToString());

            // The same replay as client actor 3: the Dynamite is hidden rather than deleted,
            // another copy is already gone, and nothing is destroyed over the network or refused.
            Lobby client = Lobby.Run("spawns.txt", client: 3);
            Assert.True(client.Has("Spawn cleanup: Dynamite from Bob hidden on your screen (ImpossibleItem)"), client.ToString());
            Assert.True(client.Has("Spawn cleanup: Dynamite from Bob already gone (ImpossibleItem)"), client.ToString());
            Assert.False(client.Has("net| destroy") || client.Has("Refused spawn request"), client.ToString());
        }

        [Theory]
        [InlineData("Proof", false)]
        [InlineData("Strong", true)]
        public void TheCleanupLevelDecidesWhatGoesAndWhetherRequestsAreRefused(string level, bool strong)
        {
            // At either level both Dynamites are deleted. The Lantern's cleanup and the refused
            // requests appear only at Strong, and ItemSpawn hits are cleaned at neither level.
            Lobby lobby = Lobby.Run("spawns.txt", cfg: "[SpawnCleanup]\nLevel = " + level + "\n");
            Assert.Equal(2, lobby.Count("Spawn cleanup: Dynamite from Bob deleted for everyone"));
            Assert.Equal(strong, lobby.Has("Spawn cleanup: Lantern from Bob"));
            Assert.Equal(strong, lobby.Has("Refused spawn request from Bob"));
            Assert.False(lobby.Has("(ItemSpawn)"), lobby.ToString());
        }

        [Fact]
        public void FromInventoryOffLeavesAStowedItemAlone()
        {
            // With FromInventory off, the stowed Dynamite is reported as already gone and no
            // held-item destroy is broadcast.
            Lobby lobby = Lobby.Run("spawns.txt", cfg: "[SpawnCleanup]\nFromInventory = false\n");
            Assert.True(lobby.Has("Spawn cleanup: Dynamite from Bob already gone (ImpossibleItem)"), lobby.ToString());
            Assert.False(lobby.Has("DestroyHeldItemRpc to All"), lobby.ToString());
        }

        [Fact]
        public void AContainedPlayersSpawnsAreRemovedAtOnce()
        {
            // Auto-kicking a confirmed player makes Bob be treated as gone. His Apple is destroyed
            // at once, and one fewer ItemSpawn hit is logged than in the default run (5 against
            // 6).
            Lobby lobby = Lobby.Run("spawns.txt", cfg: "[Kick]\nAutoKickConfirmed = true\n");
            Assert.True(lobby.Has("log| Bob ignored the kick: Summit Watch is treating them as gone"), lobby.ToString());
            Assert.True(lobby.Has("net| destroy Apple"), lobby.ToString());
            Assert.Equal(5, lobby.Count("Bob (actor 2, id 200) [ItemSpawn]"));
        }

        [Fact]
        public void FloodsOfItemsAndRequestsAreStoppedByTheHostAndHiddenByAClient()
        {
            // Floods of 12 Apples in 15 s from Bob and from Dave are removed for everyone, with 25
            // Apples destroyed in total. Bob's 12 Rope requests trip the request flood and each
            // logs a SpawnRequest hit.
            Lobby host = Lobby.Run("floods.txt");
            Assert.True(host.Has("log| Item flood from Bob: 12 items (Apple) in 15 s, removed for everyone"), host.ToString());
            Assert.True(host.Has("log| Item flood from Dave: 12 items (Apple) in 15 s, removed for everyone"), host.ToString());
            Assert.Equal(25, host.Count("net| destroy Apple"));
            Assert.True(host.Has("log| Spawn request flood from Bob (actor 2): 12 requests (Rope), blocking"), host.ToString());
            Assert.Equal(12, host.Count("[SpawnRequest]"));
            Assert.False(host.Has("Carol (actor 3, id 300) ["), host.ToString());

            // As client actor 4, floods are only hidden, the second is attributed to a spot near
            // you rather than to a named player, and no request flood is reported.
            Lobby client = Lobby.Run("floods.txt", client: 4);
            Assert.True(client.Has("log| Item flood from Bob: 12 items (Apple) in 15 s, hidden on your screen"), client.ToString());
            Assert.True(client.Has("log| Item flood from a spot near you: 12 items (Apple) in 15 s, hidden on your screen"), client.ToString());
            Assert.False(client.Has("net| destroy") || client.Has("Spawn request flood"), client.ToString());
        }

        // ------------------------------------------------------------ the rules

        [Theory]
        [InlineData(CleanupLevel.Proof, "ImpossibleItem", true, true)]
        [InlineData(CleanupLevel.Proof, "ImpossibleItem", false, false)]
        [InlineData(CleanupLevel.Strong, "ImpossibleItem", false, true)]
        [InlineData(CleanupLevel.Proof, "UnnaturalItem", false, false)]
        [InlineData(CleanupLevel.Strong, "UnnaturalItem", false, true)]
        [InlineData(CleanupLevel.Strong, "OutOfBiome", false, true)]
        [InlineData(CleanupLevel.Strong, "ItemSpawn", false, false)]
        [InlineData(CleanupLevel.Everything, "ItemSpawn", false, true)]
        [InlineData(CleanupLevel.Everything, "ItemFlood", false, false)]
        public void CleanupRemovesByLevelAndDetector(CleanupLevel level, string detector, bool proof, bool removed)
        {
            // Proof removes only a proof ImpossibleItem. Strong also removes a non-proof
            // ImpossibleItem, UnnaturalItem and OutOfBiome, but not ItemSpawn. Everything adds
            // ItemSpawn yet still leaves ItemFlood, and a null hit is never removed.
            Assert.Equal(removed, SpawnCleanup.ShouldRemove(level, new Hit(detector, 1f, "", "", 0, proof)));
            Assert.False(SpawnCleanup.ShouldRemove(CleanupLevel.Everything, null));
            // Requests are refused from Strong upward, relying on the enum's order.
            Assert.Equal(level >= CleanupLevel.Strong, SpawnCleanup.RefuseRequests(level));
        }

        /// <summary>
        /// The defaults describe a known Dynamite with no natural spawn, not produced in game, made
        /// by a non-host 1 m away, with item biome rank -1 and run rank 0; each case turns on only
        /// what it tests.
        /// </summary>
        private static ItemSpawnFacts Facts(bool natural = false, bool produced = false, bool host = false, bool front = false,
            bool hands = false, int itemBiome = -1, int runBiome = 0, float distance = 1f)
            => new ItemSpawnFacts
            {
                ItemName = "Dynamite", CatalogKnown = true, HasNaturalSpawn = natural, ProducedInGame = produced,
                CreatorIsHost = host, InFront = front, InHands = hands, ItemBiomeRank = itemBiome, CurrentBiomeRank = runBiome,
                NearestDistance = distance,
            };

        /// <summary>
        /// Each case gives a description, the facts, the expected detector (null for no hit) and
        /// whether it is proof. An item in hands is proof of ImpossibleItem, and one out of nothing
        /// is only UnnaturalItem. A host's item counts only when it is in front. A naturally
        /// spawning item is OutOfBiome only when its rank (2) exceeds a known run rank (1).
        /// </summary>
        public static TheoryData<string, ItemSpawnFacts, string, bool> ItemCases => new TheoryData<string, ItemSpawnFacts, string, bool>
        {
            { "in hands", Facts(hands: true), "ImpossibleItem", true },
            { "out of nothing", Facts(), "UnnaturalItem", false },
            { "host made, in front", Facts(host: true, front: true), "UnnaturalItem", false },
            { "host made, far away", Facts(host: true, distance: 5f), null, false },
            { "produced by another item", Facts(produced: true, front: true), null, false },
            { "a later biome's", Facts(natural: true, itemBiome: 2, runBiome: 1), "OutOfBiome", false },
            { "this biome's", Facts(natural: true, itemBiome: 1, runBiome: 1), null, false },
            { "unknown segment", Facts(natural: true, itemBiome: 2, runBiome: -1), null, false },
        };

        [Theory]
        [MemberData(nameof(ItemCases))]
        public void ImpossibleItemNamesNeverNaturalAndLaterBiomeItems(string what, ItemSpawnFacts f, string detector, bool proof)
        {
            Hit h = NetRules.ImpossibleItem(in f, 0.6f);
            Assert.True(detector == h?.Detector, what);
            if (h != null) Assert.Equal(proof, h.Proof);
            // An item missing from the catalog must then give no hit, whatever the other facts
            // are.
            f.CatalogKnown = false;
            Assert.Null(NetRules.ImpossibleItem(in f, 0.6f));
        }

        [Fact]
        public void ExcusesAndTheHostsOwnItemsStopTheSpawnRules()
        {
            // Each excuse must silence both the impossible-item and the from-nothing rules, even
            // for an item that appeared in hands. The excuses are: it was in an inventory, a
            // source is nearby, it was equipped, it is a mob, or it sits at y = -500.
            foreach (Func<ItemSpawnFacts, ItemSpawnFacts> excuse in new Func<ItemSpawnFacts, ItemSpawnFacts>[]
                     {
                         f => { f.WasInInventory = true; return f; }, f => { f.SourceNearby = true; return f; },
                         f => { f.WasEquipped = true; return f; }, f => { f.IsMob = true; return f; }, f => { f.Y = -500f; return f; },
                     })
            {
                ItemSpawnFacts f = excuse(Facts(hands: true));
                Assert.Null(NetRules.ImpossibleItem(in f, 0.6f));
                Assert.Null(NetRules.ItemFromNothing(in f, 0.35f));
            }
            // An item still settling in is excused the same way.
            ItemSpawnFacts settling = Facts(hands: true);
            settling.SettlingIn = true;
            Assert.Null(NetRules.ImpossibleItem(in settling, 0.6f));
            Assert.Null(NetRules.ItemFromNothing(in settling, 0.35f));

            // A host's item in front of a player is not treated as from nothing.
            // HostItemNearPlayer reports it instead, returning 0.45 from a 0.35 argument, and
            // stops once someone else holds the item.
            ItemSpawnFacts byHost = Facts(host: true, front: true);
            Assert.Null(NetRules.ItemFromNothing(in byHost, 0.35f));
            Assert.Equal(0.45f, NetRules.HostItemNearPlayer(in byHost, 0.35f).Weight);
            byHost.HeldByOther = true;
            Assert.Null(NetRules.HostItemNearPlayer(in byHost, 0.35f));
        }

        /// <summary>
        /// Pool masks and segment names rank alike, with no pool and Void giving -1. A mask with
        /// several pools takes the easiest, so 0x210 ranks 1 like 0x10 alone, not 2 like 0x200.
        /// </summary>
        [Theory]
        [InlineData(0u, -1, "Void")]
        [InlineData(8u, 0, "Beach")]
        [InlineData(0x10u, 1, "Tropics")]
        [InlineData(0x210u, 1, "Tropics")]
        [InlineData(0x200u, 2, "Alpine")]
        [InlineData(0x2000u, 3, "Caldera")]
        public void LootPoolsAndSegmentsRankFromTheEasiestBiome(uint pools, int rank, string segment)
        {
            Assert.Equal(rank, LootRules.MinBiomeRank(pools));
            Assert.Equal(rank, LootRules.SegmentRank(segment));
        }

        [Fact]
        public void AFloodStartsAtTheThresholdOfLiveItemsAndEndsAfterAQuietWindow()
        {
            // Trace with a threshold of 3 and a 10 s window. Id 1 is gone and id 3 is under
            // another key, so the fifth add leaves ids 2, 4 and 5 live for "a". That starts the
            // flood, with Rope the commonest item (2 of 3).
            var flood = new FloodTracker(3, 10);
            var gone = new System.Collections.Generic.HashSet<int> { 1 };
            Assert.False(flood.Add("a", 1, "Apple", 0, id => !gone.Contains(id)).Flooding);
            Assert.False(flood.Add("a", 2, "Apple", 1, id => !gone.Contains(id)).Flooding);
            Assert.False(flood.Add("b", 3, "Apple", 1, _ => true).Flooding);
            FloodResult start = flood.Add("a", 4, "Rope", 2, _ => true);
            Assert.False(start.Flooding);
            start = flood.Add("a", 5, "Rope", 3, _ => true);
            Assert.True(start.Flooding && start.JustStarted);
            Assert.Equal(new[] { 2, 4, 5 }, start.Neutralize);
            Assert.Equal(3, start.Total);
            Assert.Equal("Rope", start.TopItem);

            // At t=12, nine seconds after the last add, the flood continues, only the new id is
            // neutralized, and the total reaches 4. At t=23, eleven seconds on, the quiet window
            // has passed and the flood is over.
            FloodResult more = flood.Add("a", 6, "Apple", 12, _ => true);
            Assert.True(more.Flooding && !more.JustStarted);
            Assert.Equal(new[] { 6 }, more.Neutralize);
            Assert.Equal(4, more.Total);
            Assert.False(flood.Add("a", 7, "Apple", 23, _ => true).Flooding);

            // With a threshold of 0 the first item still does not flood; the second starts one.
            var low = new FloodTracker(0, 10);
            Assert.False(low.Add("a", 1, "Apple", 0, _ => true).Flooding);
            Assert.True(low.Add("a", 2, "Apple", 0, _ => true).JustStarted);
        }
    }
}
