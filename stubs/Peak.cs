// Stand-in for PEAK's own assemblies (the global namespace, Peak, Peak.Afflictions, Peak.Network): the game is
// not served and does not run here. Scouts, items and the world's objects are plain state that the host sets;
// the few pieces of the game's own code that Summit Watch patches or calls (receiving a movement update, a warp,
// a dynamite blast, the nametag pool, the cursor and input checks, a kick) do their plain part of the job.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Peak.Network;
using Photon.Pun;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using Zorro.Core;

// ---------------------------------------------------------------- scouts

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public string characterName;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public Player player;
    public bool IsPlayerControlled = true;
    public bool warping;
    public bool statusesLocked;
    public PlayerGhost Ghost;

    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => photonView != null && photonView.IsMine;

    public Vector3 Center
    {
        get
        {
            Rigidbody hip = GetBodypartRig(BodypartType.Hip);
            return hip != null ? hip.position : transform.position;
        }
    }

    private void Awake() => AllCharacters.Add(this);

    // The game keeps these timers from its own physics; a warp is over by the next physics step.
    private void FixedUpdate()
    {
        warping = false;
        if (data.isGrounded) { data.groundedFor += Time.fixedDeltaTime; data.sinceGrounded = 0f; }
        else { data.groundedFor = 0f; data.sinceGrounded += Time.fixedDeltaTime; }
    }

    public float GetMaxStamina() => Mathf.Max(0f, 1f - refs.afflictions.statuses.Sum());

    public Rigidbody GetBodypartRig(BodypartType part)
        => refs.ragdoll?.partList.FirstOrDefault(p => p != null && p.partType == part)?.Rig;

    /// <summary>Moves the whole scout, as the game's warp does.</summary>
    public void MoveTo(Vector3 hip)
    {
        transform.position = hip;
        foreach (Bodypart part in refs.ragdoll?.partList ?? new List<Bodypart>())
            if (part?.Rig != null) part.Rig.position = hip;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDoInput() => true;

    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        warping = true;
        MoveTo(position);
        if (GetComponent<CharacterSyncer>() is CharacterSyncer syncer) syncer.target = position;
        foreach (Bodypart part in refs.ragdoll?.partList ?? new List<Bodypart>())
            if (part?.Rig != null) part.Rig.linearVelocity = Vector3.zero;
    }
}

public class CharacterData
{
    public bool dead, passedOut, fullyPassedOut, isCarried, isSkeleton, isMuted;
    public bool isGrounded, isClimbingAnything, isVineClimbing, isKinecmatic, cannibalismPermitted, wearingSunscreen;
    public float groundedFor, sinceGrounded, fallSeconds, timeInAntigrav;
    public float lastBouncedTime = -1000f, sincePalJump = 1000f;
    public Vector3 lookDirection, lookDirection_Flat;
    public Item currentItem;
    public Character grabbingPlayer;
    public Component currentClimbHandle;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions = new CharacterAfflictions();
    public CharacterBalloons balloons = new CharacterBalloons();
    public CharacterItems items;
    public CharacterRagdoll ragdoll = new CharacterRagdoll();
}

public class CharacterAfflictions
{
    public enum STATUSTYPE { Injury = 0, Hunger = 1, Cold = 2, Hot = 8, Pulled = 14 }

    public readonly float[] statuses = new float[16];
    public readonly List<Affliction> afflictionList = new List<Affliction>();

    public float GetCurrentStatus(STATUSTYPE type) => statuses[(int)type];

    public bool HasAfflictionType(Affliction.AfflictionType type, out Affliction found)
    {
        found = afflictionList.FirstOrDefault(a => a.type == type);
        return found != null;
    }
}

public class CharacterBalloons
{
    public int currentBalloonCount;
    public bool _isParachuteOpen;
}

public class CharacterItems : MonoBehaviour
{
    public Optionable<byte> currentSelectedSlot;
    public PhotonView photonView => GetComponent<PhotonView>();

    // The game's own: the item in the scout's hands is used up or put away.
    public void DestroyHeldItemRpc()
    {
        Character c = GetComponent<Character>();
        if (c == null || c.data.currentItem == null) return;
        Destroy(c.data.currentItem.gameObject);
        c.data.currentItem = null;
    }
}

public class CharacterRagdoll
{
    public List<Bodypart> partList = new List<Bodypart>();
}

public enum BodypartType { Hip, Torso, Head }

public class Bodypart
{
    public BodypartType partType;
    public Rigidbody Rig;
}

public class CharacterMovement : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanMoveCamera() => true;
}

public struct CharacterSyncData
{
    public float3 hipLocation;
    public Vector3 averageVelocity;
    public bool isGrounded, isClimbing, ropeClimbing, isSprinting;
    public float stammina, extraStammina;
}

/// <summary>Receives a remote scout's movement updates: the first places the scout, each later one carries the body
/// there over the next physics steps, at the pace the updates came in (over at most a second).</summary>
public class CharacterSyncer : MonoBehaviour
{
    internal Vector3 target;
    private float _speed, _lastAt = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDataReceived(CharacterSyncData data)
    {
        Character c = GetComponent<Character>();
        target = new Vector3(data.hipLocation.x, data.hipLocation.y, data.hipLocation.z);
        float since = Mathf.Min(Time.time - _lastAt, 1f);
        if (_lastAt < 0f || since <= 0f) c.MoveTo(target);
        else _speed = Vector3.Distance(c.Center, target) / since;
        _lastAt = Time.time;
        Rigidbody hip = c.GetBodypartRig(BodypartType.Hip);
        if (hip != null) hip.linearVelocity = data.averageVelocity;
        c.data.isGrounded = data.isGrounded;
        c.data.isClimbingAnything = data.isClimbing || data.ropeClimbing;
    }

    private void FixedUpdate()
    {
        Character c = GetComponent<Character>();
        Vector3 to = target - c.Center;
        float step = _speed * Time.fixedDeltaTime;
        if (_lastAt >= 0f && to != Vector3.zero) c.MoveTo(to.magnitude <= step ? target : c.Center + to.normalized * step);
    }
}

public class PlayerGhost : MonoBehaviour { }

public class CursorHandler : MonoBehaviour
{
    // The game locks the cursor every frame while playing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public static class HelperFunctions
{
    public static LayerMask terrainMapMask = 1 << 0;
}

// ---------------------------------------------------------------- players, inventory, items

public class Player : MonoBehaviour
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public ItemSlot tempFullSlot = new ItemSlot(250);
    public BackpackSlot backpackSlot = new BackpackSlot();

    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        foreach (ItemSlot s in itemSlots.Append(tempFullSlot))
            if (slot.IsSome && s.itemSlotID == slot.Value) s.prefab = null;
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data = new ItemInstanceData();

    public ItemSlot(byte id) => itemSlotID = id;
    public bool IsEmpty() => prefab == null;
    public string GetPrefabName() => prefab != null ? prefab.gameObject.name : "";
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, Jetpack, MassiveJetpack }
    public BackpackType backpackType;
    public BackpackSlot() : base(3) { }
}

public enum DataEntryKey { BackpackData }

public class ItemInstanceData
{
    public readonly Dictionary<DataEntryKey, object> data = new Dictionary<DataEntryKey, object>();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value)
    {
        value = data.TryGetValue(key, out object v) && v is T t ? t : default;
        return value != null;
    }
}

public class BackpackData
{
    public ItemSlot[] itemSlots = new ItemSlot[0];
}

public enum ItemState { Ground, Held, InBackpack }

public class Item : MonoBehaviour
{
    public static readonly List<Item> ALL_ITEMS = new List<Item>();

    public ItemState itemState;
    public Character holderCharacter;
    public Character lastThrownCharacter;
    public bool gliderHold;

    public PhotonView photonView => GetComponent<PhotonView>();

    private void Awake() => ALL_ITEMS.Add(this);
}

public class ItemDatabase
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

[Flags]
public enum SpawnPool : uint { None = 0 }

public class LootData : MonoBehaviour
{
    public SpawnPool spawnLocations;
}

public class Dynamite : MonoBehaviour
{
    public bool _hasExploded;

    // The blast: the stick is used up and an explosion appears where it was.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Explode()
    {
        _hasExploded = true;
        var blast = new GameObject("Explosion");
        blast.transform.position = transform.position;
        blast.AddComponent<ExplosionEffect>();
        gameObject.SetActive(false);
    }
}

public class ExplosionEffect : MonoBehaviour
{
    // Plays the blast's effect; nothing is rendered here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class Action_ConsumeAndSpawn : MonoBehaviour { public Item itemToSpawn; }
public class Action_WarpToRandomPlayer : MonoBehaviour { }
public class Action_SpawnGuidebookPage : MonoBehaviour { }
public class JetpackItem : MonoBehaviour { }
public class Parasol : MonoBehaviour { public bool isOpen; }
public class ScoutEffigy : MonoBehaviour { }
public class Backpack : MonoBehaviour { }
public class Mob : MonoBehaviour { }
public class FakeItem : MonoBehaviour { }
public class Bugfix : MonoBehaviour { public Item bugItem; }

public class FakeItemManager : Singleton<FakeItemManager>
{
    public readonly Dictionary<int, FakeItem> fakeItems = new Dictionary<int, FakeItem>();
    public bool TryGetFakeItem(int id, out FakeItem item) => fakeItems.TryGetValue(id, out item);
}

// ---------------------------------------------------------------- world

public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak, Void }

public class MapHandler : Singleton<MapHandler>
{
    public Segment currentSegment;
    public Segment GetCurrentSegment() => currentSegment;
}

public class Spawner : MonoBehaviour
{
    public enum SpawnMode { SingleItem, LootTable }
    public SpawnMode spawnMode;
    public GameObject spawnedObjectPrefab;
    public SpawnList spawns;
    public GameObject fallbackSpawn;
    public SpawnPool spawnPool;
    public List<HeightBasedSpawnPool> heightBasedSpawnPools;
}

public class HeightBasedSpawnPool { public SpawnPool spawnPool; }

public class SpawnList : MonoBehaviour
{
    public List<SpawnEntry> items = new List<SpawnEntry>();
}

public class SpawnEntry { public GameObject prefab; }

public class SingleItemSpawner : MonoBehaviour { public GameObject prefab; }
public class SpawnItemInHand : MonoBehaviour { public Item item; }
public class Breakable : MonoBehaviour { }
public class CloudFungus : MonoBehaviour { }
public class GuidebookPageCollection : MonoBehaviour { }
public class RespawnChest : MonoBehaviour { }
public class CheckpointFlag : MonoBehaviour { }
public class ScoutCannon : MonoBehaviour { }
public class Tornado : MonoBehaviour { }
public class Skelleton : MonoBehaviour { public Transform hip; }
public class VenusFlyTrap : MonoBehaviour { public Character _targetPlayer; }
public class FrogTongue : MonoBehaviour { public Character _targetCharacter; }
public class Spider : MonoBehaviour { public Character targetPlayer; }
public class RescueHook : MonoBehaviour { public bool isPulling; public Character targetPlayer; }
public class CollisionModifier : MonoBehaviour { public float knockback; public bool preventFallDamageIfKnockback; }

public class SpawnPoint : MonoBehaviour
{
    public static readonly List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();
}

public static class RunSettings
{
    public enum SETTINGTYPE { Chaos_Items }
    public const string GRAPPLE_MODE_ITEM = "ClimbingSpike";
    public static readonly Dictionary<SETTINGTYPE, int> values = new Dictionary<SETTINGTYPE, int>();
    public static int GetValue(SETTINGTYPE type, bool fallback) => values.TryGetValue(type, out int v) ? v : 0;
}

public static class Ascents
{
    public static float fallDamageMultiplier = 1f, hungerRateMultiplier = 1f, climbStaminaMultiplier = 1f;
}

// ---------------------------------------------------------------- lobby

public class PlayerHandler : MonoBehaviour
{
    public static PlayerHandler Instance => FindAnyObjectByType<PlayerHandler>();
    public readonly Dictionary<string, PlayerSessionData> m_playerSessionData = new Dictionary<string, PlayerSessionData>();

    public static Character GetPlayerCharacter(Photon.Realtime.Player p)
        => p == null ? null : Character.AllCharacters.FirstOrDefault(c => c != null && c.photonView != null && c.photonView.Owner == p);

    // The game's kick: the id may not come back this session, and the player is told to leave.
    public static void Kick(int actor)
    {
        Photon.Realtime.Player p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        PlayerHandler handler = Instance;
        if (p != null && handler != null && !string.IsNullOrEmpty(p.UserId))
        {
            if (!handler.m_playerSessionData.TryGetValue(p.UserId, out PlayerSessionData session))
                handler.m_playerSessionData[p.UserId] = session = new PlayerSessionData();
            session.IsBanned = true;
        }
        PhotonNetwork.Report($"kick actor {actor} ({p?.NickName})");
    }
}

public class PlayerConnectionLog : MonoBehaviour
{
    public static event Action<string> Added;
    public void AddMessage(string message) => Added?.Invoke(message);
}

public class GameHandler : Singleton<GameHandler>
{
    public SettingsHandler SettingsHandler = new SettingsHandler();
}

public class SettingsHandler
{
    public T GetSetting<T>() where T : new() => new T();
}

public class CannibalismSetting { }

// ---------------------------------------------------------------- nametags

public class CharacterInteractible : MonoBehaviour
{
    public Character character;
    public string GetName() => character != null ? character.characterName : null;
}

public class PlayerName : MonoBehaviour
{
    public CharacterInteractible characterInteractable;
    public TextMeshProUGUI text;
    public CanvasGroup group;
    public GameObject hostStar;
}

public class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText;
    public CannibalismSetting localCannibalismSetting;
    private int _inits;

    // The game's own: slots handed out in turn, wrapping round once the pool is used up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(CharacterInteractible characterInteractable, Action<int> callback)
    {
        int index = _inits++ % playerNameText.Length;
        playerNameText[index].characterInteractable = characterInteractable;
        playerNameText[index].text.text = characterInteractable.GetName();
        callback?.Invoke(index);
    }

    public void UpdateName(int index, Vector3 position, bool visible, int amplitudeIndex)
    {
        if (index < 0 || index >= playerNameText.Length) return;
        PlayerName name = playerNameText[index];
        name.transform.position = position;
        name.gameObject.SetActive(true);
        name.group.alpha = visible ? 1f : 0f;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public UIPlayerNames playerNames;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
}

public class AnimatedMouth : MonoBehaviour
{
    public int amplitudeIndex;
}

public class IsLookedAt : MonoBehaviour
{
    public CharacterInteractible characterInteractible;
    public int index;
    public float visibleDistance = 60f, visibleAngle = 40f, angleDistRatio = 20f;
    public AnimatedMouth mouth;

    // The game's own: the tag stands over the scout's body.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character c = characterInteractible != null ? characterInteractible.character : null;
        if (c == null || MainCamera.instance == null) return;
        Transform cam = MainCamera.instance.transform;
        Vector3 anchor = c.Center + Vector3.up * 1.2f;
        float dist = (anchor - cam.position).magnitude;
        bool lit = dist < visibleDistance && Vector3.Angle(cam.forward, anchor - cam.position) < visibleAngle;
        GUIManager.instance.playerNames.UpdateName(index, anchor, lit, mouth != null ? mouth.amplitudeIndex : 0);
    }
}

namespace Peak
{
    public class ScoutStatue : MonoBehaviour { }
    public class WarpOnThrow : MonoBehaviour { }
    public class Action_CloneSelectedItem : MonoBehaviour { }
}

namespace Peak.Afflictions
{
    public class Affliction
    {
        public enum AfflictionType { CoffeeDrink, Cold, Hot, AirconBuff, Climbing_Buff, Teleportation, Speed_Buff, GasImmunity, AlkaKickousBuff, Sprung, Bugfix }
        public AfflictionType type;
    }
}

namespace Peak.Network
{
    public class PlayerSessionData
    {
        public bool IsBanned;
    }
}
