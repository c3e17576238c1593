// Stand-in for the game's own classes that the plug-in uses: the enemy director and the parts of
// an enemy, players, level points, lights, music, camera effects and items. Plain versions of what
// the game does, global namespace as in the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyState { None, Spawn, Roaming, Despawn }
public enum InputKey { Jump, Grab }

public class EnemySetup : ScriptableObject
{
    public GameObject spawnObject;
    public float rarity = 100f;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public int enemyListIndex;
    public int totalAmount;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<string> debugNoVision = new List<string>();
    // What the level asks for, per tier.
    public int amountTier1, amountTier2, amountTier3;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    // Each slot goes to the setup of its tier that rolls highest, each rolling up to its rarity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        foreach (var (tier, amount) in new[] { (enemiesDifficulty1, amountTier1), (enemiesDifficulty2, amountTier2), (enemiesDifficulty3, amountTier3) })
            for (int i = 0; i < amount && tier.Count > 0; i++)
                enemyList.Add(tier.OrderByDescending(s => Random.Range(0f, s.rarity)).First());
        enemyListIndex = 0;
        totalAmount = enemyList.Count;
    }

    // What the level generator does with the queue: each entry spawns at a level point.
    public void SpawnQueue()
    {
        var points = FindObjectsByType<LevelPoint>(FindObjectsSortMode.None);
        for (; enemyListIndex < enemyList.Count && points.Length > 0; enemyListIndex++)
            Spawn(enemyList[enemyListIndex].spawnObject, points[Random.Range(0, points.Length)].transform.position);
    }

    public static GameObject Spawn(GameObject prefab, Vector3 at)
    {
        var go = SemiFunc.IsMultiplayer() ? NetworkPrefabs.SpawnNetworkPrefab(prefab.name, at, Quaternion.identity) : Instantiate(prefab, at, Quaternion.identity);
        go?.SetActive(true);
        return go;
    }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public Enemy Enemy;
    public bool Spawned;
    public float SpawnedTimer;

    private void Start()
    {
        Spawned = true;
        Enemy.gameObject.SetActive(true);
        if (EnemyDirector.instance && !EnemyDirector.instance.enemiesSpawned.Contains(this)) EnemyDirector.instance.enemiesSpawned.Add(this);
        Debug.Log("[game] " + enemyName + " spawned at " + transform.position.ToString("0.0"));
        Enemy.GetComponent<EnemyStateSpawn>()?.OnSpawn.Invoke();
    }

    private void Update()
    {
        if (Spawned) SpawnedTimer += Time.deltaTime;
    }

    public void Despawn()
    {
        Spawned = false;
        Enemy.gameObject.SetActive(false);
        Debug.Log("[game] " + enemyName + " despawned");
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public Transform CenterTransform;
    public Transform KillLookAtTransform;
    public LayerMask VisionMask;
    public EnemyState CurrentState = EnemyState.Roaming;
    public bool forceLeave;
    public float stunnedTimer, frozenTimer;

    public bool IsStunned() => stunnedTimer > 0f;

    public void Freeze(float time)
    {
        frozenTimer = Mathf.Max(frozenTimer, time);
        Debug.Log("[game] " + EnemyParent.enemyName + " frozen for " + time.ToString("0.0") + " s");
    }

    public void EnemyTeleported(Vector3 position)
    {
        NavMeshAgent.Warp(position);
        Rigidbody.Teleport();
    }

    private void Update()
    {
        stunnedTimer -= Time.deltaTime;
        frozenTimer -= Time.deltaTime;
    }
}

// Walks a straight line to its destination at its speed, on the host.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f;
    public float DefaultAcceleration = 5f;
    public Vector3 AgentVelocity;
    private Vector3? destination;
    private float stopTimer, overrideTimer, overrideSpeed;

    // Onto the nav floor, as a warped agent lands.
    public void Warp(Vector3 position)
    {
        transform.position = NavMesh.SamplePosition(position, out var hit, 5f, NavMesh.AllAreas) ? hit.position : position;
        destination = null;
    }

    public void Stop(float time)
    {
        stopTimer = time;
        destination = null;
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }

    public void SetDestination(Vector3 position)
    {
        if (stopTimer <= 0f && NavMesh.SamplePosition(position, out var hit, 5f, NavMesh.AllAreas)) destination = hit.position;
    }

    public bool CanReach(Vector3 position, float range) => NavMesh.SamplePosition(position, out _, range, NavMesh.AllAreas);

    private void Update()
    {
        stopTimer -= Time.deltaTime;
        overrideTimer -= Time.deltaTime;
        var enemy = GetComponent<Enemy>();
        AgentVelocity = Vector3.zero;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || destination == null || stopTimer > 0f || (enemy && enemy.frozenTimer > 0f)) return;
        var from = transform.position;
        transform.position = Vector3.MoveTowards(from, destination.Value, (overrideTimer > 0f ? overrideSpeed : DefaultSpeed) * Time.deltaTime);
        AgentVelocity = (transform.position - from) / Time.deltaTime;
    }
}

// The body follows the enemy object; a player within a metre touches it.
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public Transform followTarget;
    public float yOffset;
    public bool grabbed;
    public float notMovingTimer;
    public UnityEvent onTouchPlayer = new UnityEvent();
    public PlayerAvatar onTouchPlayerAvatar;
    public UnityEvent onTouchPlayerGrabbedObject = new UnityEvent();
    public PlayerAvatar onTouchPlayerGrabbedObjectAvatar;
    public UnityEvent onGrabbed = new UnityEvent();
    public PlayerAvatar onGrabbedPlayerAvatar;
    private float grabTimer;

    private Vector3 Target => followTarget.position + Vector3.up * yOffset;

    public void Teleport() => transform.position = Target;

    public void GrabbedBy(PlayerAvatar player)
    {
        grabbed = true;
        grabTimer = 1f;
        onGrabbedPlayerAvatar = player;
        if (player.physGrabber) player.physGrabber.grabbed = true;
        if (SemiFunc.IsMasterClientOrSingleplayer()) onGrabbed.Invoke();
    }

    private void FixedUpdate()
    {
        if ((grabTimer -= Time.deltaTime) <= 0f) grabbed = false;
        var from = transform.position;
        var to = Vector3.MoveTowards(from, Target, 10f * Time.deltaTime);
        rb.linearVelocity = (to - from) / Time.deltaTime;
        transform.position = to;
        // Stuck: away from where it should be, and not getting there.
        bool stuck = (to - from).magnitude < 0.001f && (to - Target).magnitude > 0.05f;
        notMovingTimer = stuck ? notMovingTimer + Time.deltaTime : 0f;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            var d = p.transform.position - followTarget.position;
            if (p.deadSet || new Vector3(d.x, 0f, d.z).magnitude > 1f) continue;
            onTouchPlayerAvatar = p;
            onTouchPlayer.Invoke();
        }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (health <= 0) return;
        health -= damage;
        Debug.Log("[game] enemy hurt for " + damage + ", health " + health);
        onHurt.Invoke();
        if (health <= 0) onDeath.Invoke();
    }
}

// A living player in range with a clear line of sight is seen, on the host.
public class EnemyVision : MonoBehaviour
{
    public float VisionDistance = 12f;
    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var eye = transform.position + Vector3.up * 1.6f;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            var aim = p.PlayerVisionTarget.VisionTransform.position - eye;
            if (p.deadSet || aim.magnitude > VisionDistance
                || Physics.Raycast(eye, aim, out _, aim.magnitude, LayerMask.GetMask("Default"))) continue;
            onVisionTriggeredPlayer = p;
            onVisionTriggered.Invoke();
        }
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public Vector3 onInvestigateTriggeredPosition;

    public void Set(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered.Invoke();
    }
}

public static class SemiFunc
{
    // What the local player presses; the host sets it.
    public static Vector2 inputMovement;
    public static InputKey? inputPressed;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);
    public static bool EnemySpawn(Enemy enemy) => enemy.EnemyParent.Spawned;
    public static bool EnemySpawnIdlePause() => false;
    public static bool EnemyForceLeave(Enemy enemy) => enemy.forceLeave;
    public static void EnemyLeaveStart(Enemy enemy) => enemy.forceLeave = false;
    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position) =>
        PlayerGetList().Where(p => !p.deadSet && Vector3.Distance(p.transform.position, position) <= range)
            .OrderBy(p => Vector3.Distance(p.transform.position, position)).FirstOrDefault();

    private static LevelPoint[] Points() => Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None);
    private static float ToPlayers(Vector3 at) => PlayerGetList().Where(p => !p.deadSet).Select(p => Vector3.Distance(p.transform.position, at)).DefaultIfEmpty(float.MaxValue).Min();
    private static LevelPoint Any(IEnumerable<LevelPoint> points) { var list = points.ToList(); return list.Count > 0 ? list[Random.Range(0, list.Count)] : null; }

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance) =>
        Any(Points().Where(p => Vector3.Distance(p.transform.position, position) is var d && d >= minDistance && d <= maxDistance));

    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance) =>
        Any(Points().Where(p => ToPlayers(p.transform.position) is var d && d >= minDistance && d <= maxDistance));

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        Points().Where(p => Vector3.Distance(p.transform.position, position) >= minDistance).OrderByDescending(p => ToPlayers(p.transform.position)).FirstOrDefault();

    public static void PlayerEyesOverride(PlayerAvatar player, Vector3 position, float time, GameObject obj)
    {
        player.eyesLookAt = position;
        player.eyesOverrideUntil = Time.time + time;
    }

    public static float InputMovementX() => inputMovement.x;
    public static float InputMovementY() => inputMovement.y;
    public static bool InputDown(InputKey key) => inputPressed == key;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerVisionTarget PlayerVisionTarget;
    public string steamID;
    public bool isLocal, deadSet, isDisabled, isCrouching, isCrawling, isTumbling;
    public Vector3 eyesLookAt;
    public float eyesOverrideUntil, pupilSize, pupilOverrideUntil;

    public void OverridePupilSize(float multiplier, int prio, float springSpeedIn, float dampIn, float springSpeedOut, float dampOut, float time)
    {
        pupilSize = multiplier;
        pupilOverrideUntil = Time.time + time;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;

    // The player's owner applies the damage; in multiplayer the hurt goes to them.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        if (SemiFunc.IsMultiplayer() && !playerAvatar.photonView.IsMine) playerAvatar.photonView.RPC("HurtOtherRPC", RpcTarget.Others, damage);
        else HurtOtherRPC(damage);
    }

    [PunRPC]
    public void HurtOtherRPC(int damage)
    {
        UpdateHealthRPC(Mathf.Max(0, health - damage));
        if (SemiFunc.IsMultiplayer()) playerAvatar.photonView.RPC("UpdateHealthRPC", RpcTarget.Others, health);
    }

    [PunRPC]
    public void UpdateHealthRPC(int value)
    {
        if (playerAvatar.deadSet) return;
        Debug.Log("[game] " + playerAvatar.name + " hurt: health " + health + " -> " + value);
        health = value;
        if (health > 0) return;
        playerAvatar.deadSet = true;
        Debug.Log("[game] " + playerAvatar.name + " died");
    }
}

public class PhysGrabber : MonoBehaviour
{
    public bool grabbed;

    public void ReleaseObject(int viewID, float disableTimer)
    {
        if (grabbed) Debug.Log("[game] " + name + " lets go");
        grabbed = false;
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerTumble : MonoBehaviour { }
public class LevelPoint : MonoBehaviour { }

public class LightManager : MonoBehaviour
{
    public static LightManager instance;
    public List<PropLight> propLights = new List<PropLight>();
    public List<PropLightEmission> propEmissions = new List<PropLightEmission>();

    private void Awake() => instance = this;
}

public class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public float originalIntensity = 1f;
    public bool turnedOff;
    public bool hasHalo;
    public Behaviour halo;
}

public class PropLightEmission : MonoBehaviour
{
    public Material material;
    public Color originalEmission;
    public bool turnedOff;
}

public class FlashlightController : MonoBehaviour
{
    public static FlashlightController Instance;
    public bool hideFlashlight;

    private void Awake() => Instance = this;
}

public class LevelMusic : MonoBehaviour
{
    public static LevelMusic instance;
    public float interruptTimer;

    private void Awake() => instance = this;
    public void Interrupt(float time) => interruptTimer = Mathf.Max(interruptTimer, time);
    private void Update() => interruptTimer -= Time.deltaTime;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    private void Awake() => instance = this;
}

// The camera effects keep who asked and until when.
public class CameraEffect : MonoBehaviour
{
    public GameObject heldBy;
    public float heldUntil;
    public string told;

    protected void Hold(string what, GameObject obj, float time)
    {
        if (told != what || !(Time.time < heldUntil)) Debug.Log("[camera] " + GetType().Name + ": " + what);
        told = what;
        heldBy = obj;
        heldUntil = Time.time + time;
    }
}

public class CameraShake : CameraEffect
{
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) => Hold("shake " + strength, null, time);
}

public class CameraAim : CameraEffect
{
    public static CameraAim Instance;
    private void Awake() => Instance = this;
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority) => Hold("aim at " + obj.name, obj, time);
    public void AimTargetSoftSet(Vector3 position, float time, float strength, float strengthNoAim, GameObject obj, int priority) => Hold("aim at " + obj.name, obj, time);
}

public class CameraGlitch : CameraEffect
{
    public static CameraGlitch Instance;
    private void Awake() => Instance = this;
    public void PlayLongHurt(bool impact) => Hold("long hurt glitch", null, 1f);
}

public class CameraZoom : CameraEffect
{
    public static CameraZoom Instance;
    private void Awake() => Instance = this;
    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority) => Hold("zoom " + zoom, obj, time);
}

public class PostProcessing : CameraEffect
{
    public static PostProcessing Instance;
    public Color vignetteColor;
    public float saturation;
    private void Awake() => Instance = this;

    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject obj, int priority)
    {
        vignetteColor = color;
        Hold("vignette " + color, obj, time);
    }

    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority) => saturation = amount;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleItemLogic(bool toggle, int player) => toggleState = toggle;
}

public class ItemGun : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC() => Debug.Log("[game] bang");
}

public class ItemMelee : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwingHit() => Debug.Log("[game] swoosh");
}

public class ItemGrenade : MonoBehaviour
{
    public bool isActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickStartRPC() => isActive = true;
}
