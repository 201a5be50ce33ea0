// The host's part: plays BepInEx (creates the plug-in so Awake runs), the game and the other players' games from a
// script, one command a line (see README). It only reads the script and sets the stand-ins' state; what Summit Watch
// does is printed: log| evidence log, net| what your game sends, ran| remote RPCs that ran, gui| the GUI on show,
// clip| the clipboard, feed| the game's feed, tag| nametag slots, body| whether each scout's body collides with yours,
// bepinex| the plug-in's BepInEx log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using SummitWatch;
using SummitWatch.Core;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace Example
{
    using Player = Photon.Realtime.Player;

    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument the script is example/lobby.txt, a path relative to the working
            // directory.
            string script = args.Length > 0 ? args[0] : Path.Combine("example", "lobby.txt");
            var host = new Host(Console.Out);
            host.Start();
            // Lines run strictly in order, and each one sees the state the lines before it left. A
            // failing line prints an error| line and does not stop the script.
            foreach (string line in File.ReadAllLines(script)) host.Run(line);
            host.Stop();
            // This is 0 even when lines failed, because Run reports errors as output instead of
            // throwing.
            return 0;
        }
    }

    internal sealed class Host
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// These are appended to the RPC list in Start, so their positions become the shortcut
        /// indexes that Rpc sends in place of method names.
        /// </summary>
        private static readonly string[] GameRpcs =
        {
            "WarpPlayerRPC", "RPCA_Die", "RPCA_PassOut", "RPCA_AddForceToBodyPart", "RPCA_Fall", "RPCA_ReviveAtPosition",
            "RPC_SpawnItemInHandMaster", "RPC_GetKicked", "RPC_SyncTime", "EquipSlotRpc", "JumpRpc", "InstantiateAndGrabRPC",
            "RPC_FakeItemPickupSuccess", "RPCA_AddForceAtPosition", "RPC_PetrifyInstantly", "RPCA_Stick", "RPCEndGame_ForceWin",
            "RPCA_KickImpact", "RPC_Explode", "RocketExplodeRPC", "SyncCookingStateRPC", "RPCA_UnPassOut", "RPCA_Unstick",
            "RPCA_UnFall", "DestroyHeldItemRpc",
        };

        private readonly TextWriter _out;
        private readonly Dictionary<int, Character> _scouts = new Dictionary<int, Character>();
        private readonly Dictionary<int, Dictionary<string, float>> _samples = new Dictionary<int, Dictionary<string, float>>();
        private readonly Dictionary<int, Voice> _voices = new Dictionary<int, Voice>();
        private StreamReader _log;
        private string _clip = "";
        /// <summary>
        /// Item views count up from 5000, apart from scout views, which Scout derives from the
        /// actor number.
        /// </summary>
        private int _nextView = 5000, _speechSeed = 1000;
        private UIPlayerNames _names;

        public Host(TextWriter output) => _out = output;

        public void Start()
        {
            // Everything after this line depends on the root set here.
            Paths.SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            // The output hooks are subscribed before any game object or the plug-in exists, so
            // lines printed from Awake are caught too.
            ManualLogSource.Logged += (level, text) => _out.WriteLine($"bepinex| [{level}] {text}");
            UnityEngine.Debug.Logged += text => _out.WriteLine("unity| " + text);
            PhotonNetwork.Sent += text => _out.WriteLine("net| " + text);
            PhotonNetwork.Ran += (method, on) => _out.WriteLine($"ran| {method} on {on}");
            PlayerConnectionLog.Added += text => _out.WriteLine("feed| " + text);
            Engine.BeforeFrame += PlayVoices;
            Engine.AfterFrame += Flush;
            // This must be filled before any rpc line, or Rpc falls back to sending method names.
            PhotonNetwork.PhotonServerSettings.RpcList.AddRange(GameRpcs);

            // The game's scene objects that outlive any lobby.
            new GameObject("CursorHandler").AddComponent<CursorHandler>();
            new GameObject("PlayerHandler").AddComponent<PlayerHandler>();
            new GameObject("PlayerConnectionLog").AddComponent<PlayerConnectionLog>();
            new GameObject("GameHandler").AddComponent<GameHandler>();
            new GameObject("MapHandler").AddComponent<MapHandler>();
            new GameObject("FakeItemManager").AddComponent<FakeItemManager>();
            var camera = new GameObject("MainCamera");
            camera.AddComponent<Camera>();
            MainCamera.instance = camera.AddComponent<MainCamera>();
            camera.transform.position = new Vector3(0, 1.6f, -4);
            var gui = new GameObject("GUIManager");
            GUIManager.instance = gui.AddComponent<GUIManager>();
            _names = GUIManager.instance.playerNames = gui.AddComponent<UIPlayerNames>();
            // Three nametag slots; Show prints each of them, active or not.
            _names.playerNameText = Enumerable.Range(0, 3).Select(i => NameSlot(gui.transform, i)).ToArray();
            var ground = new GameObject("Ground");
            var plane = ground.AddComponent<BoxCollider>();
            // A box 100 tall centred at y = -50 puts its top face at y = 0, under every default
            // spawn point.
            plane.center = new Vector3(0, -50, 0);
            plane.size = new Vector3(100000, 100, 100000);

            // BepInEx: the plug-in's own object, so Awake runs.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // This prints whatever Awake logged before the first script line.
            Flush();
        }

        private static PlayerName NameSlot(Transform parent, int i)
        {
            var go = new GameObject("PlayerName");
            go.transform.SetParent(parent);
            var slot = go.AddComponent<PlayerName>();
            slot.text = go.AddComponent<TextMeshProUGUI>();
            slot.group = go.AddComponent<CanvasGroup>();
            slot.hostStar = new GameObject("HostStar");
            slot.hostStar.transform.SetParent(go.transform);
            // Slots start inactive until the nametag code shows them.
            go.SetActive(false);
            return slot;
        }

        public void Stop()
        {
            Application.Quit();
            // Flush comes after Quit so lines written while quitting still print.
            Flush();
        }

        public void Run(string line)
        {
            int hash = line.IndexOf('#');
            // The comment is cut before tokenizing, so a '#' inside quotes also ends the line.
            if (hash >= 0) line = line.Substring(0, hash);
            List<string> a = Tokens(line);
            if (a.Count == 0) return;
            // Any failure in a line, such as a missing argument, a bad number or an unknown actor,
            // becomes one error| line. Out-of-memory is not caught.
            try { Command(a[0], a.Skip(1).ToList()); }
            catch (Exception e) when (!(e is OutOfMemoryException)) { _out.WriteLine($"error| {line.Trim()}: {e.Message}"); }
            // Flushing after every line keeps log, net and clip output next to the command that
            // caused it.
            Flush();
        }

        private void Command(string cmd, List<string> a)
        {
            switch (cmd)
            {
                case "me":
                    PhotonNetwork.LocalPlayer = new Player(I(a[0]), a[1], a[2]);
                    break;
                case "join":
                    PhotonNetwork.CurrentRoom = new Room(a[0]);
                    // You become master when you join; a later "host" line can hand that role to
                    // another player.
                    PhotonNetwork.CurrentRoom.Players[PhotonNetwork.LocalPlayer.ActorNumber] = PhotonNetwork.LocalPlayer;
                    PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
                    SceneManager.SetActiveScene(a.Count > 1 ? a[1] : "Level_1");
                    Character.localCharacter = Scout(PhotonNetwork.LocalPlayer, Vector3.zero);
                    break;
                case "player":
                {
                    var p = new Player(I(a[0]), a[1], a[2]);
                    PhotonNetwork.CurrentRoom.Players[p.ActorNumber] = p;
                    // A player line with exactly four arguments ending in "none" is in the room
                    // but has no body. With six or more arguments the scout stands at the given
                    // position, otherwise at 2 0 0.
                    if (a.Count == 4 && a[3] == "none") break; // still loading: no scout yet
                    Scout(p, a.Count >= 6 ? V(a[3], a[4], a[5]) : new Vector3(2, 0, 0));
                    break;
                }
                case "leave":
                {
                    int actor = I(a[0]);
                    PhotonNetwork.CurrentRoom.Players.Remove(actor);
                    // The scout, its samples and its room entry go. A running voice for this actor
                    // keeps playing until its frames run out, but it reaches nobody.
                    if (_scouts.TryGetValue(actor, out Character c)) UnityEngine.Object.Destroy(c.gameObject);
                    _scouts.Remove(actor);
                    _samples.Remove(actor);
                    break;
                }
                case "host":
                    PhotonNetwork.MasterClient = PlayerOf(a[0]);
                    break;
                case "scene":
                    SceneManager.SetActiveScene(a[0]);
                    break;
                case "segment":
                    Singleton<MapHandler>.Instance.currentSegment = (Segment)Enum.Parse(typeof(Segment), a[0]);
                    break;
                case "sample":
                    Sample(I(a[0]), Pairs(a.Skip(1)));
                    break;
                case "me-move":
                    MeMove(Pairs(a));
                    break;
                case "rpc":
                    Rpc(PlayerOf(a[0]), a[1], a[2], a.Skip(3).Select(Arg).ToArray());
                    break;
                case "spawn":
                    Spawn(PlayerOf(a[0]), a[1], V(a[2], a[3], a[4]), a.Count > 5 && a[5] == "hold");
                    break;
                case "item":
                    // For "pools=5" the text after '=' is parsed as 5. Without '=', IndexOf
                    // returns -1, so the whole argument is parsed.
                    ItemTemplate(a[0], a.Count > 1 ? uint.Parse(a[1].Substring(a[1].IndexOf('=') + 1), Inv) : 0u);
                    break;
                case "spawner":
                {
                    var go = new GameObject("Spawner");
                    go.transform.position = V(a[1], a[2], a[3]);
                    go.AddComponent<Spawner>().spawnedObjectPrefab = Template(a[0]).gameObject;
                    break;
                }
                case "fakeitem":
                {
                    var go = new GameObject("FakeItem");
                    go.transform.position = V(a[1], a[2], a[3]);
                    Singleton<FakeItemManager>.Instance.fakeItems[I(a[0])] = go.AddComponent<FakeItem>();
                    break;
                }
                case "inventory":
                {
                    Character c = _scouts[I(a[0])];
                    ItemSlot[] slots = c.player.itemSlots;
                    // Slots beyond the names given are cleared to null, so "inventory 2 Rope"
                    // empties every slot but the first.
                    for (int i = 0; i < slots.Length; i++) slots[i].prefab = i + 1 < a.Count ? Template(a[i + 1]) : null;
                    break;
                }
                case "hold":
                {
                    Character c = _scouts[I(a[0])];
                    GameObject go = UnityEngine.Object.Instantiate(Template(a[1]).gameObject, null);
                    go.name = a[1];
                    go.SetActive(true);
                    // Each held copy takes a fresh item view id.
                    go.GetComponent<PhotonView>().ViewID = _nextView++;
                    go.GetComponent<PhotonView>().Owner = c.photonView.Owner;
                    Hold(c, go.GetComponent<Item>());
                    // Drawn from the first slot that carries it, as the game selects that slot.
                    ItemSlot from = c.player.itemSlots.FirstOrDefault(s => s.GetPrefabName() == a[1]);
                    // If no slot carries this item, the selection is set to none.
                    c.refs.items.currentSelectedSlot = from != null ? Optionable<byte>.Some(from.itemSlotID) : default;
                    break;
                }
                case "prop":
                {
                    Player p = PlayerOf(a[0]);
                    p.CustomProperties[a[1]] = a[2];
                    // The optional fourth argument is the actor the change claims to come from; it
                    // defaults to the property's owner.
                    Properties(p.ActorNumber, a[1], a[2], a.Count > 3 ? I(a[3]) : p.ActorNumber);
                    break;
                }
                case "roomprop":
                    PhotonNetwork.CurrentRoom.CustomProperties[a[0]] = a[1];
                    // Target 0 marks this as a room property change.
                    Properties(0, a[0], a[1], I(a[2]));
                    break;
                case "event":
                    PhotonNetwork.NetworkingClient.Receive(new EventData { Code = (byte)I(a[1]), Sender = I(a[0]), CustomData = string.Join(" ", a.Skip(2)) });
                    break;
                case "lobby":
                {
                    var kind = (SwKind)Enum.Parse(typeof(SwKind), a[1]);
                    var m = new SwMessage(kind, I(a[2]), string.Join(" ", a.Skip(4)), (byte)I(a[3]));
                    PhotonNetwork.NetworkingClient.Receive(new EventData { Code = Watch.LobbyEventCode, Sender = I(a[0]), CustomData = SwMessages.Encode(m) });
                    break;
                }
                case "voice":
                {
                    int actor = I(a[0]);
                    // "clip:N" replays the speech pattern with seed N, so the same N gives the
                    // same sound. Any other pattern takes the next seed, counting up from 1000.
                    int seed = a[1].StartsWith("clip:") ? I(a[1].Substring(5)) : _speechSeed++;
                    // The length is given in seconds at 50 frames a second, so 1.5 becomes 75
                    // frames.
                    _voices[actor] = new Voice(a[1].StartsWith("clip:") ? "speech" : a[1], seed, (int)Math.Round(F(a[2]) * 50));
                    break;
                }
                case "box":
                {
                    var go = new GameObject("Box");
                    go.transform.position = V(a[0], a[1], a[2]);
                    go.AddComponent<BoxCollider>().size = V(a[3], a[4], a[5]);
                    break;
                }
                case "wait":
                    // "wait 2" runs 100 frames; waits shorter than 0.01 s round to none.
                    for (int i = (int)Math.Round(F(a[0]) * 50); i > 0; i--) Engine.Frame();
                    break;
                case "key":
                    // "Ctrl+Shift+3" presses LeftControl, LeftShift and Alpha3 together.
                    Input.Press(a[0].Split('+').Select(Key).ToArray());
                    break;
                case "click":
                    GUI.Click(string.Join(" ", a));
                    break;
                case "type":
                    GUI.Type(a[0], string.Join(" ", a.Skip(1)));
                    break;
                case "show":
                    Show();
                    break;
                default:
                    throw new ArgumentException("unknown command " + cmd);
            }
        }

        // ------------------------------------------------------------ the world

        private Character Scout(Player owner, Vector3 at)
        {
            var go = new GameObject(owner.NickName);
            go.transform.position = at;
            var view = go.AddComponent<PhotonView>();
            // Actor 3's scout gets view 3001.
            view.ViewID = owner.ActorNumber * 1000 + 1;
            view.Owner = owner;
            var hip = new GameObject("Hip");
            hip.transform.SetParent(go.transform);
            var rig = hip.AddComponent<Rigidbody>();
            rig.position = at;
            var body = go.AddComponent<BoxCollider>();
            body.center = new Vector3(0, 0.9f, 0);
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            go.layer = 9;
            Character c = go.AddComponent<Character>();
            c.characterName = owner.NickName;
            c.player = go.AddComponent<global::Player>();
            c.refs.items = go.AddComponent<CharacterItems>();
            c.refs.ragdoll.partList.Add(new Bodypart { partType = BodypartType.Hip, Rig = rig });
            c.data.isGrounded = true;
            c.data.lookDirection = c.data.lookDirection_Flat = Vector3.forward;
            go.AddComponent<CharacterSyncer>();
            go.AddComponent<CharacterMovement>();
            var ghost = new GameObject("Ghost");
            ghost.transform.SetParent(go.transform);
            c.Ghost = ghost.AddComponent<PlayerGhost>();
            ghost.SetActive(false);
            var voice = new GameObject("Voice");
            voice.transform.SetParent(go.transform);
            // Only remote scouts get a voice link; your own speaker has none, so a voice line for
            // yourself is generated but reaches nothing.
            voice.AddComponent<Speaker>().RemoteVoice = owner.IsLocal ? null : new RemoteVoiceLink(new VoiceInfo { SamplingRate = 48000, Channels = 1 });
            _scouts[owner.ActorNumber] = c;
            // Your own scout gets no nametag or look-at parts; only remote scouts take a slot.
            if (owner.IsLocal) return c;
            var tag = go.AddComponent<CharacterInteractible>();
            tag.character = c;
            var looked = go.AddComponent<IsLookedAt>();
            looked.characterInteractible = tag;
            looked.mouth = go.AddComponent<AnimatedMouth>();
            _names.Init(tag, i => looked.index = i);
            return c;
        }

        private Player PlayerOf(string actor)
            => PhotonNetwork.CurrentRoom.GetPlayer(I(actor)) ?? throw new ArgumentException("no actor " + actor);

        private void Sample(int actor, Dictionary<string, string> set)
        {
            Character c = _scouts[actor];
            // The first sample seeds the position from where the scout stands, grounded and with
            // full stamina. Later samples keep earlier values for any key they leave out.
            if (!_samples.TryGetValue(actor, out Dictionary<string, float> s))
            {
                Vector3 at = c.Center;
                _samples[actor] = s = new Dictionary<string, float>
                {
                    ["x"] = at.x, ["y"] = at.y, ["z"] = at.z, ["grounded"] = 1, ["stamina"] = 1,
                };
            }
            foreach (var kv in set) s[kv.Key] = F(kv.Value);
            // A key never set reads as 0, for example hunger, dead or velocity.
            float G(string k) => s.TryGetValue(k, out float v) ? v : 0f;
            CharacterAfflictions afl = c.refs.afflictions;
            afl.statuses[(int)CharacterAfflictions.STATUSTYPE.Hunger] = G("hunger");
            afl.statuses[(int)CharacterAfflictions.STATUSTYPE.Injury] = G("injury");
            afl.statuses[(int)CharacterAfflictions.STATUSTYPE.Cold] = G("cold");
            afl.statuses[(int)CharacterAfflictions.STATUSTYPE.Hot] = G("hot");
            c.data.dead = G("dead") != 0;
            c.data.passedOut = c.data.fullyPassedOut = G("passedout") != 0;
            // The ghost is shown only while dead and floats 2 above the sampled position.
            c.Ghost.gameObject.SetActive(c.data.dead);
            c.Ghost.transform.position = new Vector3(G("x"), G("y") + 2f, G("z"));
            c.GetComponent<CharacterSyncer>().OnDataReceived(new CharacterSyncData
            {
                hipLocation = new float3(G("x"), G("y"), G("z")),
                averageVelocity = new Vector3(G("vx"), G("vy"), G("vz")),
                isGrounded = G("grounded") != 0, isClimbing = G("climbing") != 0, ropeClimbing = G("rope") != 0,
                isSprinting = G("sprinting") != 0, stammina = G("stamina"), extraStammina = G("extra"),
            });
        }

        private void MeMove(Dictionary<string, string> set)
        {
            Character me = Character.localCharacter;
            Rigidbody hip = me.GetBodypartRig(BodypartType.Hip);
            Vector3 p = hip.position, v = hip.linearVelocity;
            foreach (var kv in set)
            {
                float f = F(kv.Value);
                // Keys other than these are ignored.
                switch (kv.Key)
                {
                    case "x": p.x = f; break;
                    case "y": p.y = f; break;
                    case "z": p.z = f; break;
                    case "vx": v.x = f; break;
                    case "vy": v.y = f; break;
                    case "vz": v.z = f; break;
                    case "grounded": me.data.isGrounded = f != 0; break;
                }
            }
            me.MoveTo(p);
            hip.linearVelocity = v;
        }

        private void Rpc(Player sender, string method, string target, object[] args)
        {
            // "item:5003" aims at view 5003; a bare number aims at that actor's scout.
            int viewId = target.StartsWith("item:") ? I(target.Substring(5)) : _scouts[I(target)].photonView.ViewID;
            var rpc = new Hashtable { [(byte)0] = viewId, [(byte)2] = PhotonNetwork.ServerTimestamp, [(byte)4] = args };
            int shortcut = PhotonNetwork.PhotonServerSettings.RpcList.IndexOf(method);
            // A listed method goes by its index in the RPC list, any other by name.
            if (shortcut >= 0) rpc[(byte)5] = (byte)shortcut;
            else rpc[(byte)3] = method;
            PhotonNetwork.ExecuteRpc(rpc, sender);
        }

        private void Spawn(Player creator, string item, Vector3 at, bool hold)
        {
            int viewId = _nextView++;
            var ev = new Hashtable { [(byte)0] = "0_Items/" + item, [(byte)1] = at, [(byte)6] = PhotonNetwork.ServerTimestamp, [(byte)7] = viewId };
            // The prefab has to be registered by an earlier "item" line, or nothing is created and
            // the line fails.
            GameObject go = PhotonNetwork.NetworkInstantiate(ev, creator) ?? throw new ArgumentException("no item " + item);
            go.name = item;
            _out.WriteLine($"host| {creator.NickName} spawned {item} (view {viewId})");
            // Holding needs the creator's scout; without one the item is only spawned.
            if (hold && _scouts.TryGetValue(creator.ActorNumber, out Character c)) Hold(c, go.GetComponent<Item>());
        }

        private static void Hold(Character c, Item item)
        {
            item.holderCharacter = c;
            item.itemState = ItemState.Held;
            c.data.currentItem = item;
        }

        private static Item Template(string name)
            => PhotonNetwork.Prefabs.TryGetValue(name, out GameObject go) ? go.GetComponent<Item>() : throw new ArgumentException("no item " + name);

        private static void ItemTemplate(string name, uint pools)
        {
            var go = new GameObject(name);
            // Templates stay inactive; copies are activated when they are held.
            go.SetActive(false);
            go.AddComponent<PhotonView>();
            Item item = go.AddComponent<Item>();
            go.AddComponent<LootData>().spawnLocations = (SpawnPool)pools;
            if (name == "Dynamite") go.AddComponent<Dynamite>();
            if (name == "Backpack") go.AddComponent<Backpack>();
            if (name == "Berrynana" && PhotonNetwork.Prefabs.TryGetValue("BerrynanaPeel", out GameObject peel))
                go.AddComponent<Action_ConsumeAndSpawn>().itemToSpawn = peel.GetComponent<Item>(); // eating one leaves its peel
            PhotonNetwork.Prefabs[name] = go;
            var db = SingletonAsset<ItemDatabase>.Instance.itemLookup;
            // Item ids are given out in registration order: 0, 1, 2 and so on.
            db[(ushort)db.Count] = item;
        }

        private static void Properties(int target, string key, string value, int by)
            => PhotonNetwork.NetworkingClient.Receive(new EventData
            {
                Code = EventCode.PropertiesChanged,
                Sender = by,
                Parameters = { [ParameterCode.TargetActorNr] = target, [ParameterCode.Properties] = new Hashtable { [key] = value } },
            });

        // ------------------------------------------------------------ voice

        private sealed class Voice
        {
            public readonly string Pattern;
            public readonly Random Rng;
            public int FramesLeft, Sample;
            public double SyllableStart = double.NegativeInfinity, SyllableLength;
            public float SyllablePeak;
            public Voice(string pattern, int seed, int frames) { Pattern = pattern; Rng = new Random(seed); FramesLeft = frames; }
        }

        // One 20 ms frame of 48 kHz mono a frame for every voice that is playing.
        private void PlayVoices()
        {
            // The loop runs over a copy, because finished voices are removed inside it.
            foreach (var kv in _voices.ToList())
            {
                Voice v = kv.Value;
                // A voice made with N frames plays N frames and is dropped on the following call.
                if (v.FramesLeft-- <= 0) { _voices.Remove(kv.Key); continue; }
                RemoteVoiceLink link = _scouts.TryGetValue(kv.Key, out Character c) ? c.GetComponentInChildren<Speaker>()?.RemoteVoice : null;
                // 960 samples at 48 kHz is one 20 ms frame.
                var frame = new float[960];
                // The sample counter goes on across frames, so the waves run on without a phase
                // jump.
                for (int i = 0; i < frame.Length; i++, v.Sample++)
                {
                    double t = v.Sample / 48000.0;
                    frame[i] = v.Pattern switch
                    {
                        "loud" => Math.Sin(2 * Math.PI * 220 * t) >= 0 ? 1f : -1f,
                        "tone" => (float)(0.3 * Math.Sin(2 * Math.PI * 440 * t)),
                        "silence" => 0f,
                        _ => Syllable(v, t) * (float)(v.Rng.NextDouble() * 2 - 1),
                    };
                }
                link?.Decoded(frame);
            }
        }

        // Speech: syllables of 0.1 to 0.3 s with random peaks over a quiet floor, so the level rises and falls.
        private static float Syllable(Voice v, double t)
        {
            if (t >= v.SyllableStart + v.SyllableLength)
            {
                v.SyllableStart = t;
                // Syllables last 0.1 to 0.3 s, and their peaks range from 0.15 to 0.6.
                v.SyllableLength = 0.1 + v.Rng.NextDouble() * 0.2;
                v.SyllablePeak = 0.15f + (float)v.Rng.NextDouble() * 0.45f;
            }
            // A half sine over each syllable, on a 0.03 floor, so the level never falls fully to
            // zero.
            return 0.03f + v.SyllablePeak * (float)Math.Sin(Math.PI * (t - v.SyllableStart) / v.SyllableLength);
        }

        // ------------------------------------------------------------ output

        private void Flush()
        {
            string line;
            if (_log == null && EvidenceLog.LogPath.Length > 0)
            {
                // A session started in the same second shares the file: print from this session's first line.
                _log = new StreamReader(new FileStream(EvidenceLog.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                var earlier = new List<string>();
                while ((line = _log.ReadLine()) != null) earlier.Add(line);
                // If no line says "session started", first is -1 and the whole file is printed.
                int first = earlier.FindLastIndex(l => l.EndsWith("session started"));
                // The first ten characters of each line are dropped; shorter lines print empty.
                foreach (string l in earlier.Skip(Math.Max(0, first))) _out.WriteLine("log| " + l.Substring(Math.Min(10, l.Length)));
            }
            while (_log != null && (line = _log.ReadLine()) != null) _out.WriteLine("log| " + line.Substring(Math.Min(10, line.Length)));
            // The clipboard is printed only when it changes, one clip| line per line of text.
            if (GUIUtility.systemCopyBuffer != _clip)
            {
                _clip = GUIUtility.systemCopyBuffer;
                foreach (string l in _clip.Split('\n')) _out.WriteLine("clip| " + l.TrimEnd('\r'));
            }
        }

        private void Show()
        {
            foreach (string line in GUI.Drawn) _out.WriteLine("gui| " + line);
            Character me = Character.localCharacter;
            _out.WriteLine($"gui| cursor {Cursor.lockState}, visible {Cursor.visible}" + (me != null
                ? $"; camera moves {me.GetComponent<CharacterMovement>().CanMoveCamera()}, input {me.CanDoInput()}" : ""));
            for (int i = 0; i < _names.playerNameText.Length; i++)
            {
                PlayerName slot = _names.playerNameText[i];
                Vector3 p = slot.transform.position;
                bool shown = slot.gameObject.activeSelf && slot.group.alpha > 0f;
                _out.WriteLine($"tag| slot {i}: {slot.text.text} at {p.x.ToString("0.0", Inv)} {p.y.ToString("0.0", Inv)} {p.z.ToString("0.0", Inv)}, {(shown ? "shown" : "hidden")}");
            }
            // Collision lines need your own scout, and they skip it.
            foreach (Character c in _scouts.Values.Where(c => me != null && c != me))
                _out.WriteLine($"body| {c.characterName} " + (Physics.GetIgnoreCollision(me.GetComponent<Collider>(), c.GetComponent<Collider>())
                    ? "passes through yours" : "collides with yours"));
        }

        // ------------------------------------------------------------ parsing

        private static List<string> Tokens(string line)
        {
            var list = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                if (line[i] == '"')
                {
                    // An unclosed quote takes the rest of the line. Empty quotes give an empty
                    // token.
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length;
                    list.Add(line.Substring(i + 1, end - i - 1));
                    i = end + 1;
                    continue;
                }
                int start = i;
                while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                list.Add(line.Substring(start, i - start));
            }
            return list;
        }

        private static Dictionary<string, string> Pairs(IEnumerable<string> a)
            => a.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);

        private static object Arg(string a)
        {
            // Every argument needs a two-character type prefix, as in "f:1.5" or "v:1,2,3".
            string v = a.Substring(2);
            switch (a.Substring(0, 2))
            {
                case "f:": return F(v);
                case "i:": return I(v);
                case "b:": return v == "true" || v == "1";
                case "s:": return v;
                case "v:": { string[] p = v.Split(','); return V(p[0], p[1], p[2]); }
                default: throw new ArgumentException("untyped argument " + a);
            }
        }

        private static KeyCode Key(string k) => k switch
        {
            "Ctrl" => KeyCode.LeftControl,
            "Shift" => KeyCode.LeftShift,
            "Alt" => KeyCode.LeftAlt,
            _ when k.Length == 1 && char.IsDigit(k[0]) => KeyCode.Alpha0 + (k[0] - '0'),
            _ => (KeyCode)Enum.Parse(typeof(KeyCode), k, true),
        };

        private static int I(string s) => int.Parse(s, Inv);
        private static float F(string s) => float.Parse(s, Inv);
        private static Vector3 V(string x, string y, string z) => new Vector3(F(x), F(y), F(z));
    }
}
