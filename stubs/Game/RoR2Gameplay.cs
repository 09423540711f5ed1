// Stand-in for the game's (RoR2) characters, directors, interactables and content defs (not the game): plain
// components that keep what the mod sets; directors spawn a card's prefab at the rule's position; health takes damage;
// a jump volume launches a motor; a meteor storm drops meteors that hurt the bodies near their impact.
using System;
using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Keeps the game's objects in the static Tracked&lt;T&gt; lists, which OnEnable fills and
    /// OnDisable empties, so each readOnlyInstancesList holds only enabled components. Damage that
    /// takes health to zero reports the death through GlobalEventManager, and RecalculateStats runs
    /// through the On.RoR2.CharacterBody hook. Unlike the game, most stats, costs and events here
    /// are just fields that keep whatever value is set.
    /// </summary>
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum CostTypeIndex { None, Money, LunarCoin }
    public enum DamageColorIndex { Default, WeakPoint }
    [Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, IgniteOnHit = 4, BypassOneShotProtection = 8 }
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo { damageType = t };
    }
    public struct RangeFloat { public float min, max; }

    // Every live component of T, for the game's own lists.
    static class Tracked<T> where T : Component { public static readonly List<T> list = new List<T>(); }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack, isDebuff;
        public Sprite iconSprite;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow50 = Def("bdSlow50"), Slow80 = Def("bdSlow80"), Cloak = Def("bdCloak"), CloakSpeed = Def("bdCloakSpeed"), WhipBoost = Def("bdWhipBoost");
        }
        public static class Artifacts { public static readonly ArtifactDef sacrificeArtifactDef = new ArtifactDef(); }
        internal static BuffDef Def(string name) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = name; return b; }
    }
    public static class JunkContent { public static class Buffs { public static readonly BuffDef IgnoreFallDamage = RoR2Content.Def("bdIgnoreFallDamage"); } }
    public class ArtifactDef { }

    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance;
        public readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();
        public bool IsArtifactEnabled(ArtifactDef a) => enabledArtifacts.Contains(a);
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
        public CharacterBody body => GetComponent<CharacterBody>();
        public static IReadOnlyList<TeamComponent> GetTeamMembers(TeamIndex t) => Tracked<TeamComponent>.list.Where(c => c.teamIndex == t).ToList();
        void OnEnable() => Tracked<TeamComponent>.list.Add(this);
        void OnDisable() => Tracked<TeamComponent>.list.Remove(this);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList => Tracked<CharacterMaster>.list;
        public TeamIndex teamIndex;
        CharacterBody body;
        public CharacterBody GetBody() => body;
        void OnEnable() => Tracked<CharacterMaster>.list.Add(this);
        void OnDisable() => Tracked<CharacterMaster>.list.Remove(this);

        // A plain body: health, motor, input, team and a capsule (on a layer of its own, off the world's) that sets off triggers, in the active scene.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var go = new GameObject("PlayerBody") { layer = 8 };
            go.transform.position = position; go.transform.rotation = rotation;
            var hull = go.AddComponent<CapsuleCollider>();
            hull.center = Vector3.up; hull.radius = 0.5f; hull.height = 2f;
            go.AddComponent<TeamComponent>().teamIndex = teamIndex;
            go.AddComponent<HealthComponent>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            body = go.AddComponent<CharacterBody>();
            body.master = this;
            body.isPlayerControlled = GetComponent<PlayerCharacterMasterController>();
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static IReadOnlyList<PlayerCharacterMasterController> instances => Tracked<PlayerCharacterMasterController>.list;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void OnEnable() => Tracked<PlayerCharacterMasterController>.list.Add(this);
        void OnDisable() => Tracked<PlayerCharacterMasterController>.list.Remove(this);
    }

    public class CharacterBody : MonoBehaviour
    {
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => Tracked<CharacterBody>.list;
        public CharacterMaster master;
        public bool isPlayerControlled, isFlying, hasEffectiveAuthority = true;
        public float baseAcceleration = 80f, acceleration = 80f, moveSpeed = 7f, jumpPower = 15f, maxHealth = 110f;
        public int maxJumpCount = 1;
        public VehicleSeat currentVehicle;
        readonly Dictionary<BuffDef, float> buffs = new Dictionary<BuffDef, float>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;
        public Vector3 aimOrigin => transform.position + Vector3.up * 1.5f;
        public string GetDisplayName() => name;
        void OnEnable() => Tracked<CharacterBody>.list.Add(this);
        void OnDisable() => Tracked<CharacterBody>.list.Remove(this);

        public bool HasBuff(BuffDef b) => b && buffs.TryGetValue(b, out float until) && until > Time.time;
        /// <summary>
        /// Keeps one expiry for each buff, the later of the old one and the new one, and ignores
        /// canStack; the game instead adds a separate timed stack on each call for a stacking buff.
        /// </summary>
        public void AddTimedBuff(BuffDef b, float duration)
        {
            if (!b) return;
            buffs[b] = Mathf.Max(Time.time + duration, buffs.TryGetValue(b, out float until) ? until : 0f);
            RecalculateStats();
        }
        public void MarkAllStatsDirty() => RecalculateStats();
        /// <summary>
        /// Only resets acceleration to baseAcceleration before and after the hook; the game's
        /// RecalculateStats works out every stat from items, buffs and level.
        /// </summary>
        public void RecalculateStats() => On.RoR2.CharacterBody.Call(this, self => self.acceleration = self.baseAcceleration);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 110f;
        public bool godMode;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : health;
        public float fullCombinedHealth => fullHealth;
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo info)
        {
            if (!alive || godMode) return;
            // Takes the raw amount with no armor, shield or barrier, unlike the game, which
            // reduces damage by armor and spends barrier and shield first.
            health -= info.damage;
            if ((info.damageType & DamageType.NonLethal) != 0) health = Mathf.Max(health, 1f);
            if (!alive) GlobalEventManager.RaiseDeath(new DamageReport { victimBody = body, victimTeamIndex = body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None });
        }
        public float Heal(float amount, ProcChainMask mask, bool nonRegen = true) { float was = health; health = Mathf.Min(fullHealth, health + amount); return health - was; }
        public void HealFraction(float fraction, ProcChainMask mask) => Heal(fullHealth * fraction, mask);
        /// <summary>
        /// Ignores killer, inflictor and the damage type, so the death report names no attacker,
        /// unlike the game, which records the killer.
        /// </summary>
        public void Suicide(GameObject killer, GameObject inflictor, DamageTypeCombo type) => TakeDamage(new DamageInfo { damage = health });
    }
    public struct ProcChainMask { }
    public class VehicleSeat : MonoBehaviour { }

    public class DamageInfo
    {
        public float damage, procCoefficient = 1f;
        public Vector3 position;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport { public CharacterBody victimBody; public TeamIndex victimTeamIndex; }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void RaiseDeath(DamageReport r) => onCharacterDeathGlobal?.Invoke(r);
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public int jumpCount;
        public float gravityScale = 1f;
        public bool hasEffectiveAuthority = true, doNotTriggerJumpVolumes, disableAirControlUntilCollision;
        public KinematicCharacterMotor Motor = new KinematicCharacterMotor();
        public bool isGrounded => Motor.GroundingStatus.IsStableOnGround;
    }

    public class InputBankTest : MonoBehaviour { public Vector3 moveVector; }

    public static class TeleportHelper
    {
        /// <summary>
        /// Ignores forceOutOfVehicle and only moves the transform, unlike the game, which also
        /// moves the character motor and can eject the body from a vehicle.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle = false) => body.transform.position = targetFootPosition;
    }

    public static class Util
    {
        // The sound engine is silent: no event starts, so the playing id is 0.
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
    }

    public class CameraRigController : MonoBehaviour
    {
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => Tracked<CameraRigController>.list;
        public Camera sceneCam;
        void OnEnable() => Tracked<CameraRigController>.list.Add(this);
        void OnDisable() => Tracked<CameraRigController>.list.Remove(this);
    }

    public static class InstanceTracker
    {
        /// <summary>
        /// Finds objects through FindObjectsOfType, so it sees only active objects, unlike the
        /// game, which returns the instances registered with the tracker.
        /// </summary>
        public static List<T> GetInstancesList<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>().ToList();
    }

    public class LocalUser { }
    /// <summary>
    /// These lists stay empty in this stub, while the game fills them with the signed-in and
    /// connected users.
    /// </summary>
    public static class LocalUserManager { public static readonly IReadOnlyList<LocalUser> readOnlyLocalUsersList = new List<LocalUser>(); }
    public class NetworkUser : MonoBehaviour { public static readonly IReadOnlyList<NetworkUser> readOnlyInstancesList = new List<NetworkUser>(); }
    public class PreGameController : MonoBehaviour { public static PreGameController instance; }
    public static class IntroCutsceneController { public static bool shouldSkip; }

    public class SaveSystem
    {
        public bool isInitialLoadFinished = true;
        public bool Save(object data, bool blocking) => On.RoR2.SaveSystem.Call(this, data, blocking, (s, d, b) => true);
        public void SaveLoggedInUserProfiles() => On.RoR2.SaveSystem.Call(this, s => { });
    }
    public class SaveSystemSteam : SaveSystem
    {
        public void SaveHistory(byte[] data, string fileName) => On.RoR2.SaveSystemSteam.Call(this, data, fileName, (s, d, f) => { });
    }
    public static class PlatformSystems { public static SaveSystem saveSystem = new SaveSystemSteam(); }

    public static class ExpansionWaiver
    {
        public static List<SceneDef> permittedStages;
        public static void Init() => permittedStages = SceneCatalog.allSceneDefs.Where(s => s.sceneType == SceneType.Stage).ToList();
    }

    // ─── stage setup ───
    public class SurfaceDef : ScriptableObject { }
    public class SurfaceDefProvider : MonoBehaviour { public SurfaceDef surfaceDef; }
    public class SpawnPoint : MonoBehaviour { }
    public class DccsPool : ScriptableObject { }

    public class MapZone : MonoBehaviour
    {
        public enum ZoneType { OutOfBounds }
        public enum TriggerType { TriggerExit, TriggerEnter }
        public ZoneType zoneType;
        public TriggerType triggerType;
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public NodeGraph groundNodesAsset, airNodesAsset;
        public NodeGraph groundNodes => groundNodesAsset;
        void Awake() => instance = this;
        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType type) => type == MapNodeGroup.GraphType.Air ? airNodesAsset : groundNodesAsset;
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public struct BonusInteractibleCreditObject { }
        public struct MonsterFamily { }
        public static ClassicStageInfo instance;
        public DccsPool monsterDccsPool, interactableDccsPool;
        public int sceneDirectorInteractibleCredits, sceneDirectorMonsterCredits;
        public BonusInteractibleCreditObject[] bonusInteractibleCreditObjects;
        public MonsterFamily[] possibleMonsterFamilies;
        void Awake() => instance = this;
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
    }
    public class InteractableSpawnCard : SpawnCard { }
    public class DirectorCard { public SpawnCard spawnCard; public int selectionWeight; }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, NearestNode }
        public PlacementMode placementMode;
        public Vector3 position;
        public float minDistance, maxDistance;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public DirectorSpawnRequest(SpawnCard card, DirectorPlacementRule rule, Xoroshiro128Plus rng) { spawnCard = card; placementRule = rule; this.rng = rng; }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance;
        void Awake() => instance = this;

        public GameObject TrySpawnObject(DirectorSpawnRequest req)
        {
            if (req.spawnCard == null || !req.spawnCard.prefab) return null;
            // Ignores the placement mode, the distances and the rng and spawns exactly at the
            // rule's position; the game uses Approximate and NearestNode to choose a node near
            // that position.
            return Instantiate(req.spawnCard.prefab, req.placementRule.position, Quaternion.identity);
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public InteractableSpawnCard teleporterSpawnCard;
        public bool usePlacedSpawnPoints;
        public float expRewardCoefficient, eliteBias, spawnDistanceMultiplier;
        public DirectorCard lumerianEgg;

        // Plain populate on the server: the teleporter at a random ground node the graph allows it on.
        void Start()
        {
            if (!NetworkServer.active) return;
            // Spends no interactable or monster credits and places only the teleporter, unlike the
            // game's scene director, which also fills the stage with interactables and monsters.
            NodeGraph g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (g && g.nodes.Length > 0 && DirectorCore.instance && Run.instance)
            {
                var ok = g.nodes.Where(n => (n.flags & NodeFlags.TeleporterOK) != 0).ToList();
                if (ok.Count == 0) ok = g.nodes.ToList();
                var at = ok[Run.instance.stageRng.RangeInt(0, ok.Count)].position;
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(teleporterSpawnCard,
                    new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = at }, Run.instance.stageRng));
            }
            onPostPopulateSceneServer?.Invoke(this);
        }
    }

    public class CombatDirector : MonoBehaviour
    {
        public class OnSpawnedServer : UnityEvent<GameObject> { }
        public class OnSpawnedWithDirectorServer : UnityEvent<GameObject> { }
        public float expRewardCoefficient, goldRewardCoefficient, minSeriesSpawnInterval, maxSeriesSpawnInterval, minRerollSpawnInterval, maxRerollSpawnInterval;
        public float creditMultiplier, spawnDistanceMultiplier, maxSpawnDistance, minSpawnRange, eliteBias;
        public RangeFloat[] moneyWaveIntervals;
        public TeamIndex teamIndex;
        public bool targetPlayers, skipSpawnIfTooCheap, resetMonsterCardIfFailed, fallBackToStageMonsterCards;
        public int maxConsecutiveCheapSkips, maximumNumberToSpawnBeforeSkipping, maximumNumberOfSpawnsPerWaveOverride;
        public OnSpawnedServer onSpawnedServer;
        public OnSpawnedWithDirectorServer onSpawnedWithDirectorServer;
    }

    // ─── interactables ───
    public class PurchaseEvent : UnityEvent<Interactor> { }
    public class DetailedPurchaseEvent : UnityEvent<CostTypeDef.PayCostContext> { }
    public class PurchaseAvailabilityEvent : UnityEvent { }
    public class Interactor : MonoBehaviour { }
    public class CostTypeDef { public class PayCostContext { } }

    public class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken, contextToken;
        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost;
        public bool available = true, isShrine, setUnavailableOnTeleporterActivated;
        public string[] purchaseStatNames;
        public PurchaseEvent onPurchase = new PurchaseEvent();
        public DetailedPurchaseEvent onDetailedPurchaseServer = new DetailedPurchaseEvent();
        public PurchaseAvailabilityEvent onSetAvailable = new PurchaseAvailabilityEvent(), onSetUnavailable = new PurchaseAvailabilityEvent();
        public int Networkcost { get => cost; set => cost = value; }
        public void SetAvailable(bool on) { available = on; (on ? onSetAvailable : onSetUnavailable).Invoke(); }
    }

    public class ChestBehavior : MonoBehaviour { }
    public class ShrineChanceBehavior : MonoBehaviour { }
    public class EntityLocator : MonoBehaviour { public GameObject entity; }

    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive }
        public Renderer targetRenderer;
        public float strength;
        public HighlightColor highlightColor;
    }

    public class PortalStatueBehavior : MonoBehaviour
    {
        public enum PortalType { Shop }
        public PortalType portalType;
        public bool granted;
        public void GrantPortalEntry() => granted = true;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        public object currentState;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class JumpVolume : MonoBehaviour
    {
        public Transform targetElevationTransform;
        public Vector3 jumpVelocity;
        public float time;
        public bool disableFallDamage, AllowAirControl;
        public UnityEvent<CharacterBody> onJump;
        public string jumpSoundString;

        // Plain launch: a motor with authority that stands in the volume takes its jump velocity and leaves the ground.
        void OnTriggerStay(Collider other)
        {
            var motor = other.GetComponent<CharacterMotor>();
            if (!motor || !motor.hasEffectiveAuthority || motor.doNotTriggerJumpVolumes) return;
            // Never plays jumpSoundString, unlike the game's jump volume, which plays that sound
            // when it launches a body.
            motor.velocity = jumpVelocity;
            motor.disableAirControlUntilCollision = !AllowAirControl;
            motor.Motor.ForceUnground();
            var body = other.GetComponent<CharacterBody>();
            if (disableFallDamage && body) body.AddTimedBuff(JunkContent.Buffs.IgnoreFallDamage, time + 1f);
            onJump?.Invoke(body);
        }
    }

    public class MeteorStormController : MonoBehaviour
    {
        public new GameObject owner;
        public TeamIndex teamIndex;
        public int waveCount;
        public float waveMinInterval, waveMaxInterval, ownerDamage, blastDamageCoefficient = 1f, blastRadius = 8f, impactDelay = 2f;
        public bool isCrit;
        List<object> meteorList = new List<object>();

        // Plain storm on the server: one meteor a wave on the ground within 20 m of the storm, each striking every body
        // within blastRadius for ownerDamage × blastDamageCoefficient impactDelay later; the storm ends with its last meteor.
        public class Meteor { public Vector3 impactPosition; public float impactTime; }
        float nextWave;

        void Update()
        {
            if (!NetworkServer.active) return;
            if (waveCount > 0 && Time.time >= nextWave)
            {
                waveCount--;
                nextWave = Time.time + UnityEngine.Random.Range(waveMinInterval, waveMaxInterval);
                Vector2 r = UnityEngine.Random.insideUnitCircle * 20f;
                Vector3 p = transform.position + new Vector3(r.x, 0f, r.y);
                if (Physics.Raycast(p + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 300f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) p = hit.point;
                meteorList.Add(new Meteor { impactPosition = p, impactTime = Time.time + impactDelay });
            }
            foreach (Meteor m in meteorList.Cast<Meteor>().Where(m => Time.time >= m.impactTime).ToList())
            {
                meteorList.Remove(m);
                // Hits every body in range whatever its team, the owner's included, and ignores
                // teamIndex and isCrit; the game's meteor blast takes its team into account when
                // it picks targets.
                foreach (CharacterBody b in CharacterBody.readOnlyInstancesList.ToList())
                    if (b && b.healthComponent && Vector3.Distance(b.corePosition, m.impactPosition) <= blastRadius)
                        b.healthComponent.TakeDamage(new DamageInfo { damage = ownerDamage * blastDamageCoefficient, position = m.impactPosition });
            }
            if (waveCount <= 0 && meteorList.Count == 0) Destroy(gameObject);
        }
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target { public GameObject gameObject; }
        public Target currentEnemy = new Target();
    }
}

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, collideWithCharacterHullOnly = new LayerIndex { intVal = 19 },
            pickups = new LayerIndex { intVal = 13 }, water = new LayerIndex { intVal = 4 }, postProcess = new LayerIndex { intVal = 20 };
    }
}
