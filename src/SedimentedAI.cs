/*
 * Drives one networked enemy as a state machine. On the master client or in singleplayer,
 * HostLogic picks a state every frame and Set broadcasts each change through Sedimented_StateRPC.
 * Every machine runs the music, the walk animation, the caught-player lock and the model's facing
 * from whatever state it currently holds. The game events wired up in Awake (spawn, hurt, death,
 * vision, noise and touch) feed the host's choice of target and state. If players in range watch
 * her long enough, a countdown leads to Shh, which records the watchers, freezes nearby enemies
 * and starts a blackout everywhere. During that blackout, a listed player reported through
 * ReportMoved or ReportUse is marked once and hurt after a delay.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Sedimented;

public class SedimentedAI : MonoBehaviour
{
    /// <summary>
    /// Dead is terminal for HostLogic, which returns at once in that state. Only the host moves
    /// between states; clients take theirs from Sedimented_StateRPC.
    /// </summary>
    public enum State { Spawn, Roam, Chase, Attack, Shh, Blackout, Resume, Stun, Despawn, Dead, Investigate, Leave }

    /// <summary>
    /// LateUpdate places and turns this every frame under the rigid body, so nothing else positions
    /// it.
    /// </summary>
    public Transform model;
    /// <summary>
    /// voice is moved around before some one-shots: to a local offset for the hush and the clap,
    /// and to the caught player's world position for the detection sound.
    /// </summary>
    public AudioSource music, voice;
    public SedimentedIdle idle;
    private Enemy enemy;
    private PhotonView photonView;
    private EnemyHealth health;
    private State state;
    /// <summary>
    /// Starts raised so the first frame of a state runs its entry step through Impulse().
    /// </summary>
    private bool impulse = true;
    /// <summary>
    /// Per-state timer that Set zeroes. Most states count it down; Despawn counts it up.
    /// </summary>
    private float stateTimer;
    /// <summary>
    /// Seconds of being watched left before the hush. It is rerolled between ShhMin and ShhMax on
    /// enable and on Resume.
    /// </summary>
    private float shhTimer;
    /// <summary>
    /// Seconds in a row that some living player has been within Range; the hush countdown waits
    /// until this reaches ShhGrace.
    /// </summary>
    private float inRangeFor;
    /// <summary>
    /// Vector3.zero stands for no destination: Roam and Despawn skip SetDestination on it, and
    /// PickRoamPoint writes it on failure.
    /// </summary>
    private Vector3 destination;
    private PlayerAvatar target;
    /// <summary>
    /// Seconds the chase target has been out of sight. Past 12 the chase gives up, and Resume will
    /// not pick the target up again.
    /// </summary>
    private float lostTimer;
    /// <summary>
    /// Where the target was last seen. A lost chase walks here, and an attack that lands moves it
    /// to the victim.
    /// </summary>
    private Vector3 lastSeen;
    private bool searching;
    /// <summary>
    /// Ticks down only while the target is in sight during Chase. Attack sets it to 2.2, so a
    /// second swing needs the target seen for about 2.2 s.
    /// </summary>
    private float hitCooldown;
    /// <summary>
    /// Current music volume, eased toward its goal in MusicLogic and dropped straight to zero in
    /// Shh and Blackout.
    /// </summary>
    private float musicFade;
    /// <summary>
    /// Previous position, used by WalkLogic to measure speed for the walk blend.
    /// </summary>
    private Vector3 lastPos;
    private Transform headBone;
    /// <summary>
    /// Chase stops within this range. A swing reaches 0.6 further (2.9 m), and a probing swing
    /// starts at up to 0.4 further (2.7 m).
    /// </summary>
    private const float AttackRange = 2.3f;
    private const float EyeHeight = 2.3f;
    /// <summary>
    /// Seconds spent in Attack, handed to the idle animation; it is reset to zero in any other
    /// state.
    /// </summary>
    private float attackClock;
    /// <summary>
    /// Seconds the visible target has stayed off the navmesh reach. Past 6 the target is dropped.
    /// </summary>
    private float unreachableFor;
    /// <summary>
    /// Marks a swing started on a lost, crouching or crawling target. If that swing hits nobody,
    /// the target is dropped.
    /// </summary>
    private bool probing;
    /// <summary>
    /// Seconds since the blackout began. ReportUse ignores reports until this passes SettleSeconds.
    /// </summary>
    private float blackoutClock;
    /// <summary>
    /// Where the last noise was heard. Investigate snaps it onto the navmesh when the state is
    /// entered.
    /// </summary>
    private Vector3 noiseAt;
    /// <summary>
    /// Hurt glow strength: set to 1 on a hit, then falls by 4 per second, so the glow lasts about
    /// 0.25 s.
    /// </summary>
    private float hurtFlash;
    /// <summary>
    /// Counts down to the periodic state re-send every 2 seconds in multiplayer.
    /// </summary>
    private float syncTimer;
    /// <summary>
    /// Seconds with no living player within Range; it feeds the teleport condition.
    /// </summary>
    private float quietFor;
    private float teleportCooldown;
    /// <summary>
    /// Smoothed flat velocity of the body; LateUpdate faces along it when nothing else claims the
    /// facing.
    /// </summary>
    private Vector3 moveDir;
    private Vector3 lastBodyPos;
    /// <summary>
    /// Seconds left in the look-around sweep. While this is positive, Roam stands still.
    /// </summary>
    private float lookAround;
    private Quaternion lookBase;
    private const float LookRoundTime = 2.6f;
    /// <summary>
    /// Seconds spent in Leave; past 45 the leave ends regardless.
    /// </summary>
    private float leaveFor;
    /// <summary>
    /// Taken once from the renderer's materials so the hurt glow can set emission on this body's
    /// materials.
    /// </summary>
    private Material[] skinMats;
    /// <summary>
    /// Keeps the glow loop running for one more pass after hurtFlash reaches zero, so the emission
    /// is written back to black.
    /// </summary>
    private bool hurtFlashWas;
    /// <summary>
    /// View IDs of the players the hush caught watching. Only they can be caught during this
    /// blackout.
    /// </summary>
    private readonly HashSet<int> roundPlayers = new HashSet<int>();
    /// <summary>
    /// View IDs already caught this round, so a player is marked and hurt at most once per
    /// blackout.
    /// </summary>
    private readonly HashSet<int> killed = new HashSet<int>();
    /// <summary>
    /// Set on every machine by DetectedRPC; while it holds, CaughtLockLogic keeps that player's
    /// eyes and camera on her.
    /// </summary>
    private PlayerAvatar caughtPlayer;
    private float caughtLockLeft;
    /// <summary>
    /// Last facing applied to the model. facingSet stays false until a direction has been chosen
    /// once.
    /// </summary>
    private Quaternion facing = Quaternion.identity;
    private bool facingSet;
    /// <summary>
    /// -1 means no target, so starting at -2 forces the first comparison in HostLogic to send.
    /// Resetting it to -2 forces a resend.
    /// </summary>
    private int sentTargetId = -2;

    /// <summary>
    /// Hooks the game's enemy events to the handlers below. The vision, investigate and touch
    /// lambdas read the event's player or position when the event fires, not here.
    /// </summary>
    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        health = GetComponent<EnemyHealth>();
        var spawn = GetComponent<EnemyStateSpawn>();
        if (spawn) spawn.OnSpawn.AddListener(OnSpawn);
        if (health)
        {
            health.onDeath.AddListener(OnDeath);
            health.onHurt.AddListener(OnHurt);
        }
        var vision = GetComponent<EnemyVision>();
        if (vision) vision.onVisionTriggered.AddListener(() => OnSeen(vision.onVisionTriggeredPlayer));
        var inv = GetComponent<EnemyStateInvestigate>();
        if (inv) inv.onInvestigateTriggered.AddListener(() => OnNoise(inv.onInvestigateTriggeredPosition));
        if (enemy.Rigidbody)
        {
            var rb = enemy.Rigidbody;
            rb.onTouchPlayer.AddListener(() => OnTouched(rb.onTouchPlayerAvatar));
            rb.onTouchPlayerGrabbedObject.AddListener(() => OnTouched(rb.onTouchPlayerGrabbedObjectAvatar));
            rb.onGrabbed.AddListener(() => OnTouched(rb.onGrabbedPlayerAvatar));
        }
        // Every transform named Head is checked, and the last one found wins. It becomes the eye
        // point and the kill look-at target.
        if (model)
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == "Head") headBone = t;
        if (headBone) enemy.KillLookAtTransform = headBone;
    }

    /// <summary>
    /// Registry of enabled instances, walked by ReportUse to find whoever is in a settled blackout.
    /// </summary>
    private static readonly List<SedimentedAI> All = new List<SedimentedAI>();

    /// <summary>
    /// Re-enabling resets her to Spawn with a new hush countdown. Blackout.End clears any blackout
    /// still showing locally.
    /// </summary>
    private void OnEnable()
    {
        if (!All.Contains(this)) All.Add(this);
        // Rebuilds Photon's cached list of RPC components, so the Sedimented_* methods on this
        // component are found when calls arrive.
        if (photonView) photonView.RefreshRpcMonoBehaviourCache();
        state = State.Spawn;
        impulse = true;
        stateTimer = 0f;
        target = null;
        shhTimer = Random.Range(Plugin.ShhMin.Value, Plugin.ShhMax.Value);
        Blackout.End();
    }

    private void OnDisable()
    {
        All.Remove(this);
        if (music) music.Stop();
        // A blackout this instance started must not outlive it.
        if (state == State.Blackout) Blackout.End();
    }

    /// <summary>
    /// Only the host resets state, and only if SemiFunc.EnemySpawn succeeds; otherwise it returns
    /// before the diagnostics start. On clients the diagnostics run unconditionally.
    /// </summary>
    private void OnSpawn()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (!SemiFunc.EnemySpawn(enemy)) return;
            // Moves the navmesh agent onto the body so the first path starts where she actually
            // appeared.
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
            target = null;
            state = State.Spawn;
            impulse = true;
            stateTimer = 0f;
        }
        StartCoroutine(SpawnDiagnostics());
    }

    /// <summary>
    /// Logs the renderer, bone offsets and texture streaming three times, at about 0.5, 3.5 and 6.5
    /// seconds after spawn. Each line's label, 0.5 + 3·i, matches these waits.
    /// </summary>
    private System.Collections.IEnumerator SpawnDiagnostics()
    {
        for (int i = 0; i < 3; i++)
        {
            yield return new WaitForSeconds(i == 0 ? 0.5f : 3f);
            if (!model) yield break;
            var smr = model.GetComponentInChildren<SkinnedMeshRenderer>();
            string bones = "";
            foreach (var n in new[] { "Hand_R", "Fan", "Hand_L", "Head" })
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                    if (t.name == n) { bones += n + "=" + (t.position - model.position).ToString("0.00") + " "; break; }
            var a = Plugin.Atlas;
            string tex = !a ? "atlas DEAD" : "atlas " + a.width + " mips=" + a.mipmapCount
                + " loadedMip=" + a.loadedMipmapLevel + " desiredMip=" + a.desiredMipmapLevel
                + " streaming=" + a.streamingMipmaps;
            tex += " | streamingActive=" + QualitySettings.streamingMipmapsActive
                + " streamingCount=" + Texture.streamingTextureCount
                + " texMem=" + (Texture.currentTextureMemory / 1048576ul) + "/" + (Texture.totalTextureMemory / 1048576ul) + "MB";
            Plugin.Log.LogInfo("spawn+" + (0.5f + 3f * i) + "s: renderer "
                + (smr ? (smr.enabled ? "on" : "OFF") + " visible=" + smr.isVisible + " bounds=" + smr.bounds.size.ToString("0.0")
                     + " mat=" + (smr.sharedMaterial ? smr.sharedMaterial.shader.name : "none")
                     + " tex=" + (smr.sharedMaterial && smr.sharedMaterial.HasProperty("_BaseTexture") && smr.sharedMaterial.GetTexture("_BaseTexture") ? "ok" : "NONE") : "none")
                + " scale=" + model.lossyScale.ToString("0.00") + " " + bones + "| " + tex);
        }
    }

    /// <summary>
    /// The glow and cry play on every machine. Only the host wakes her, and only from a calm state,
    /// toward the nearest player within twice Range.
    /// </summary>
    private void OnHurt()
    {
        hurtFlash = 1f;
        if (voice && Sounds.Hurt) voice.PlayOneShot(Sounds.Hurt, Plugin.VoiceVolume.Value);
        if (!CanBeWoken()) return;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Nearest can return null; then no chase starts.
            target = Nearest(Plugin.Range.Value * 2f);
            if (target) Set(State.Chase);
        }
    }

    private bool CanBeWoken()
    {
        return state == State.Roam || state == State.Investigate || state == State.Leave;
    }

    /// <summary>
    /// Touching or grabbing her wakes her from a calm state. In Chase it also switches the target
    /// to whoever touched her.
    /// </summary>
    private void OnTouched(PlayerAvatar p)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !Alive(p)) return;
        if (!CanBeWoken() && !(state == State.Chase && target != p)) return;
        target = p;
        lastSeen = p.transform.position;
        searching = false;
        lostTimer = 0f;
        // Already chasing: the target changes without Set, so the chase's entry step is not rerun.
        if (state != State.Chase) Set(State.Chase);
    }

    /// <summary>
    /// Called with the position and the view ID of whoever used something during the blackout. Each
    /// instance in a blackout that has run past SettleSeconds catches that player, if they were
    /// among its watchers.
    /// </summary>
    internal static void ReportUse(Vector3 at, int playerViewId)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        PlayerAvatar who = null;
        // A negative ID skips the lookup and goes straight to the nearest-player fallback.
        if (playerViewId >= 0)
            foreach (var p in SemiFunc.PlayerGetList())
                if (p.photonView.ViewID == playerViewId) who = p;
        // the sender says who pressed it; if that is unknown, the nearest player within reach
        // stands in
        if (!who) who = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(2.5f, at);
        foreach (var a in All)
            if (a && a.isActiveAndEnabled && a.state == State.Blackout && a.blackoutClock > Plugin.SettleSeconds.Value
                && Alive(who) && a.roundPlayers.Contains(who.photonView.ViewID))
                a.Caught(who.photonView.ViewID);
    }

    /// <summary>
    /// Noise is only heard from Roam or Investigate.
    /// </summary>
    private void OnNoise(Vector3 at)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || (state != State.Roam && state != State.Investigate)) return;
        noiseAt = at;
        // A new noise while investigating re-raises the entry step, which samples the new point
        // and restarts the 12 s timer.
        if (state == State.Investigate) impulse = true;
        else Set(State.Investigate);
    }

    /// <summary>
    /// Runs on every machine from the death event. Set only acts on the host, so clients get Dead
    /// through the state RPC.
    /// </summary>
    private void OnDeath()
    {
        if (state == State.Blackout) BlackoutEnd();
        Set(State.Dead);
        if (music) music.Stop();
        if (voice && Sounds.Death) voice.PlayOneShot(Sounds.Death, Plugin.VoiceVolume.Value);
        if (GameDirector.instance && enemy.CenterTransform)
        {
            GameDirector.instance.CameraShake.ShakeDistance(5f, 3f, 10f, enemy.CenterTransform.position, 0.5f);
            GameDirector.instance.CameraImpact.ShakeDistance(5f, 3f, 10f, enemy.CenterTransform.position, 0.05f);
        }
        // Only the host despawns the enemy.
        if (SemiFunc.IsMasterClientOrSingleplayer()) enemy.EnemyParent.Despawn();
    }

    /// <summary>
    /// Unlike a touch, sight cannot switch an existing chase target; it only fills a Chase that has
    /// none.
    /// </summary>
    private void OnSeen(PlayerAvatar p)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !Alive(p)) return;
        if (!CanBeWoken() && !(state == State.Chase && target == null)) return;
        target = p;
        lastSeen = p.transform.position;
        searching = false;
        lostTimer = 0f;
        Set(State.Chase);
    }

    /// <summary>
    /// The host decides first; the other three work from the state on every machine, in this order
    /// each frame.
    /// </summary>
    private void Update()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) HostLogic();
        MusicLogic();
        WalkLogic();
        CaughtLockLogic();
    }

    /// <summary>
    /// The stair lift pushes the host's physics body, so it runs in the physics step.
    /// </summary>
    private void FixedUpdate()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) StairLift();
    }

    // a step or a stair: the navmesh does not always reach the lower level, and between the
    // surface edge and a link only gravity decides, which on a hard press puts her through
    // the floor. Where the mesh does not say the floor rises faster than ordinary stairs do,
    // the body climbs to the level the mesh was sampled at instead - one continuous move.
    private void StairLift()
    {
        // Skipped while stunned or grabbed, and in states that are not walking somewhere.
        if (!enemy || !enemy.Rigidbody || !enemy.Rigidbody.rb || !enemy.Rigidbody.followTarget
            || enemy.IsStunned()) return;
        if (state != State.Roam && state != State.Chase && state != State.Investigate
            && state != State.Leave && state != State.Despawn) return;
        if (enemy.Rigidbody.grabbed) return;
        var rb = enemy.Rigidbody.rb;
        // The height the body is meant to be at minus where it is. For example, a gap of 0.4 asks
        // for min(4, 4) = 4 m/s upward, and a gap of 0.2 asks for 2 m/s.
        float gap = enemy.Rigidbody.followTarget.position.y + enemy.Rigidbody.yOffset - rb.position.y;
        // Below 3 cm is noise; above 1.5 m is not a step.
        if (gap < 0.03f || gap > 1.5f) return;
        var v = rb.linearVelocity;
        // Only ever raises vertical speed; a body already rising faster keeps its speed.
        v.y = Mathf.Max(v.y, Mathf.Min(gap * 10f, 4f));
        rb.linearVelocity = v;
    }

    /// <summary>
    /// Host-only per-frame brain. Overrides come first (stun, despawn, give-up, sync, teleport,
    /// unstick, hush), then the current state's case. The hush check returns early so the switch
    /// does not run on that frame.
    /// </summary>
    private void HostLogic()
    {
        if (state == State.Dead) return;
        // Stun wins over everything but a blackout; a stunned blackout runs to its end.
        if (enemy.IsStunned() && state != State.Blackout) Set(State.Stun);
        // the director sends her on her way at the end of every round; during a blackout or
        // while she has a target she stays
        else if (enemy.CurrentState == EnemyState.Despawn && state != State.Blackout && !target) Set(State.Despawn);

        // holding on to a target past the despawn order is not forever either: past a while
        // she gives up
        if (target && enemy.CurrentState == EnemyState.Despawn)
        {
            // Counts seconds a target has been held past the despawn order. For example, 20 s of
            // chasing after the order leads to GiveUp, then Despawn on a later frame.
            if ((overtime += Time.deltaTime) > 20f) GiveUp();
        }
        else overtime = 0f;

        float range = Plugin.Range.Value;
        var nt = Nearest(range);
        if (SemiFunc.IsMultiplayer())
        {
            syncTimer -= Time.deltaTime;
            // The periodic re-send also resets sentTargetId, so the target is re-sent on the same
            // frame. A client that missed a message catches up within 2 s.
            if (syncTimer <= 0f) { syncTimer = 2f; photonView.RPC("Sedimented_StateRPC", RpcTarget.Others, (int)state); sentTargetId = -2; }
        }
        int ti = target ? target.photonView.ViewID : -1;
        // Sent only when the target changes, and -1 when there is none.
        if (SemiFunc.IsMultiplayer() && ti != sentTargetId) { sentTargetId = ti; photonView.RPC("Sedimented_TargetRPC", RpcTarget.Others, ti); }

        quietFor = nt ? 0f : quietFor + Time.deltaTime;
        teleportCooldown -= Time.deltaTime;
        // She teleports only from Roam, not under a despawn order, more than 10 s after spawning,
        // after TeleportAfter seconds with nobody near, and at most once every 30 s. A success
        // also restarts the roam with a fresh point.
        if (Plugin.TeleportToPlayers.Value
            && state == State.Roam && enemy.CurrentState != EnemyState.Despawn
            && enemy.EnemyParent.SpawnedTimer > 10f && quietFor > Plugin.TeleportAfter.Value && teleportCooldown <= 0f
            && TryTeleportNearSomeone()) { teleportCooldown = 30f; quietFor = 0f; inRangeFor = 0f; impulse = true; }

        // she has to be able to reach where she wants to go
        if (state == State.Roam || state == State.Chase || state == State.Investigate)
        {
            // A body held still for over 2 s while the agent still wants to move is snapped back
            // to the agent.
            if (enemy.Rigidbody.notMovingTimer > 2f && enemy.NavMeshAgent.AgentVelocity.magnitude > 0.2f)
            {
                enemy.Rigidbody.Teleport();
                enemy.Rigidbody.notMovingTimer = 0f;
                Plugin.Log.LogInfo("unstuck: body snapped back onto the path");
            }
        }

        inRangeFor = nt ? inRangeFor + Time.deltaTime : 0f;
        bool seesHer = nt && AnyoneSeesHer(range);
        // The countdown runs from Roam, Chase or Attack, but firing waits for Roam or Chase, so a
        // swing finishes first.
        if ((state == State.Roam || state == State.Chase || state == State.Attack)
            && inRangeFor >= Plugin.ShhGrace.Value && seesHer)
            shhTimer -= Time.deltaTime; // the countdown only runs while she is being watched
        if ((state == State.Roam || state == State.Chase) && shhTimer <= 0f && seesHer)
        {
            Set(State.Shh);
            return;
        }

        switch (state)
        {
            case State.Spawn:
            {
                // On entry, a 1.5 s pause that only counts down once the spawn idle pause is over.
                if (Impulse()) stateTimer = 1.5f;
                if (!SemiFunc.EnemySpawnIdlePause())
                {
                    if ((stateTimer -= Time.deltaTime) <= 0f) Set(SemiFunc.EnemyForceLeave(enemy) ? State.Leave : State.Roam);
                }
                break;
            }
            case State.Roam:
            {
                // During the look-around after GiveUp she stands still. Raising impulse makes her
                // pick a new point once the sweep ends.
                if (lookAround > 0f)
                {
                    enemy.NavMeshAgent.Stop(0.3f);
                    impulse = true;
                    break;
                }
                if (SemiFunc.EnemyForceLeave(enemy)) { Set(State.Leave); break; }
                if (Impulse())
                {
                    // 14 s to reach a point, or a 2 s retry when none could be picked.
                    stateTimer = 14f;
                    if (!PickRoamPoint()) stateTimer = 2f;
                }
                enemy.NavMeshAgent.OverrideAgent(Plugin.WalkSpeed.Value, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
                if (destination != Vector3.zero) enemy.NavMeshAgent.SetDestination(destination);
                // Stuck for over a second drains the timer four times as fast in total, for
                // example 14 s becomes 3.5 s.
                if (enemy.Rigidbody.notMovingTimer > 1f) stateTimer -= Time.deltaTime * 3f;
                if ((stateTimer -= Time.deltaTime) <= 0f || Vector3.Distance(transform.position, destination) < 1.5f) impulse = true;
                break;
            }
            case State.Chase:
            {
                // Entry: lastSeen is refreshed only if it was never set or the target is visible.
                // A target that is lost on entry keeps the old trail.
                if (Impulse()) { lostTimer = 0f; searching = false;
                    if (target && (lastSeen == Vector3.zero || CanSee(target))) lastSeen = target.transform.position; }
                if (!Alive(target)) { target = null; Set(State.Roam); break; }
                float distance = Vector3.Distance(transform.position, target.transform.position);
                if (CanSee(target))
                {
                    lastSeen = target.transform.position;
                    lostTimer = 0f;
                    searching = false;
                    // Reach is checked only while the target is visible, within 2.5 m of them.
                    unreachableFor = enemy.NavMeshAgent.CanReach(target.transform.position, 2.5f) ? 0f : unreachableFor + Time.deltaTime;
                    if (unreachableFor > 6f) { unreachableFor = 0f; target = null; Set(State.Roam); break; }
                }
                else
                {
                    lostTimer += Time.deltaTime;
                    bool reached = Vector3.Distance(transform.position, lastSeen) < 1.5f;
                    // At the last-seen spot, a crouching or crawling target within 2.7 m gets a
                    // probing swing, in case they hid right there.
                    if (reached && (target.isCrouching || target.isCrawling) && distance < AttackRange + 0.4f && hitCooldown <= 0f)
                    { probing = true; Set(State.Attack); break; }
                    // Arriving at lastSeen starts a 4 s search standing still; it ends in GiveUp
                    // unless the target shows again.
                    if (reached && !searching) { searching = true; stateTimer = 4f; }
                    if (searching && (stateTimer -= Time.deltaTime) <= 0f) { GiveUp(); break; }
                    if (lostTimer > 12f) { GiveUp(); break; }
                    if (searching) { enemy.NavMeshAgent.Stop(0.3f); break; }
                    enemy.NavMeshAgent.OverrideAgent(Plugin.ChaseSpeed.Value, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
                    enemy.NavMeshAgent.SetDestination(lastSeen);
                    break;
                }
                // Reached only while the target is visible.
                hitCooldown -= Time.deltaTime;
                if (distance < AttackRange)
                {
                    enemy.NavMeshAgent.Stop(0.3f);
                    // With TouchDamage at zero she stops in front of the player and never swings.
                    if (hitCooldown <= 0f && Plugin.TouchDamage.Value > 0) Set(State.Attack);
                }
                else
                {
                    enemy.NavMeshAgent.OverrideAgent(Plugin.ChaseSpeed.Value, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
                    enemy.NavMeshAgent.SetDestination(target.transform.position);
                }
                break;
            }
            case State.Attack:
            {
                if (Impulse())
                {
                    // Entry: the swing's length becomes the timer, and the 2.2 s cooldown starts
                    // counting once the chase resumes.
                    stateTimer = SedimentedIdle.SwipeLength;
                    hitCooldown = 2.2f;
                    enemy.NavMeshAgent.Stop(SedimentedIdle.SwipeLength);
                }
                enemy.NavMeshAgent.Stop(0.3f);
                // the one committed blow: whoever stands closest the moment the fan goes around.
                // Someone stepping back during the wind-up does not dodge it, and the target is
                // not automatically also the victim
                if (stateTimer > 0.6f && (stateTimer -= Time.deltaTime) <= 0.6f)
                {
                    PlayerAvatar victim = null;
                    // The first listed living player within 2.9 m is taken, but the target
                    // replaces them if the target is also within 2.9 m.
                    foreach (var p in SemiFunc.PlayerGetList())
                        if (Alive(p) && Vector3.Distance(transform.position, p.transform.position) < AttackRange + 0.6f
                            && (!victim || p == target)) victim = p;
                    if (victim)
                    {
                        victim.playerHealth.HurtOther(Plugin.TouchDamage.Value, transform.position, false, SemiFunc.EnemyGetIndex(enemy));
                        target = victim;
                        lastSeen = victim.transform.position;
                        searching = false;
                        lostTimer = 0f;
                    }
                    else if (probing) target = null; // swung at, and nobody there
                    probing = false;
                }
                else if (stateTimer <= 0.6f) stateTimer -= Time.deltaTime;
                // The swing always plays out before the next decision: chase the target if still
                // alive, otherwise roam.
                if (stateTimer <= 0f) Set(Alive(target) ? State.Chase : State.Roam);
                break;
            }
            case State.Shh:
            {
                if (Impulse())
                {
                    // Entry. The watchers are the living players within Range whom she can see,
                    // recorded now and sent with the hush. Other enemies freeze for the blackout
                    // plus the 0.6 s wind-up plus 1 s, for example 8 + 0.6 + 1 = 9.6 s.
                    stateTimer = 0.6f;
                    enemy.NavMeshAgent.Stop(2f);
                    roundPlayers.Clear();
                    killed.Clear();
                    foreach (var p in SemiFunc.PlayerGetList())
                        if (Alive(p) && Vector3.Distance(p.transform.position, transform.position) <= range && CanSee(p))
                            roundPlayers.Add(p.photonView.ViewID);
                    float duration = Random.Range(Plugin.BlackoutMin.Value, Plugin.BlackoutMax.Value);
                    var ids = new List<int>(roundPlayers).ToArray();
                    FreezeOthers(duration + stateTimer + 1f);
                    // Runs locally and on the others, so the host begins its blackout as well.
                    ShhRPC(transform.position, duration, ids);
                    if (SemiFunc.IsMultiplayer()) photonView.RPC("Sedimented_ShhRPC", RpcTarget.Others, transform.position, duration, ids);
                }
                enemy.NavMeshAgent.Stop(0.5f);
                // The blackout follows after the 0.6 s hush.
                if ((stateTimer -= Time.deltaTime) <= 0f) Set(State.Blackout);
                break;
            }
            case State.Blackout:
            {
                // The length is read from Blackout after ShhRPC has begun it.
                if (Impulse()) { stateTimer = Blackout.Duration; blackoutClock = 0f; }
                blackoutClock += Time.deltaTime;
                enemy.NavMeshAgent.Stop(0.5f);
                // The lights come back on every machine before she resumes.
                if ((stateTimer -= Time.deltaTime) <= 0f) { BlackoutEnd(); Set(State.Resume); }
                break;
            }
            case State.Resume:
            {
                // A new hush countdown starts here, so the next hush needs a fresh stretch of
                // being watched.
                if (Impulse()) { stateTimer = 1f; shhTimer = Random.Range(Plugin.ShhMin.Value, Plugin.ShhMax.Value); }
                enemy.NavMeshAgent.Stop(0.3f);
                // a target lost for too long is not picked up again after the dark
                if ((stateTimer -= Time.deltaTime) <= 0f) Set(target && lostTimer < 12f ? State.Chase : State.Roam);
                break;
            }
            case State.Stun:
            {
                // The stun cry plays once on entry.
                if (Impulse() && voice && Sounds.Stun) voice.PlayOneShot(Sounds.Stun, Plugin.VoiceVolume.Value);
                enemy.NavMeshAgent.Stop(0.3f);
                // Leaves only when the game no longer reports her stunned.
                if (!enemy.IsStunned()) Set(target ? State.Chase : State.Roam);
                break;
            }
            case State.Investigate:
            {
                if (Impulse())
                {
                    stateTimer = 12f;
                    // The noise must lie within 3 m of the navmesh; otherwise the investigation is
                    // dropped.
                    if (NavMesh.SamplePosition(noiseAt, out var hit, 3f, NavMesh.AllAreas)) destination = hit.position;
                    else { Set(State.Roam); break; }
                }
                if (SemiFunc.EnemyForceLeave(enemy)) { Set(State.Leave); break; }
                enemy.NavMeshAgent.OverrideAgent(Plugin.ChaseSpeed.Value, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
                enemy.NavMeshAgent.SetDestination(destination);
                if (Vector3.Distance(transform.position, destination) < 1.6f)
                {
                    // she stopped where she heard it and looks around before giving up
                    enemy.NavMeshAgent.Stop(0.3f);
                    // Capping, not resetting, so repeated frames at the spot do not extend the
                    // wait beyond 3 s.
                    stateTimer = Mathf.Min(stateTimer, 3f);
                }
                if ((stateTimer -= Time.deltaTime) <= 0f) Set(State.Roam);
                break;
            }
            case State.Leave:
            {
                if (Impulse())
                {
                    stateTimer = 5f;
                    leaveFor = 0f;
                    // Aims 30 to 50 m from players, falling back to the point furthest from them.
                    // The target is jittered by up to 3 m and snapped to the navmesh within 5 m.
                    var point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 30f, 50f);
                    if (!point) point = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
                    if (!point || !NavMesh.SamplePosition(point.transform.position + Random.insideUnitSphere * 3f, out var hit, 5f, NavMesh.AllAreas))
                    { Set(State.Roam); break; }
                    destination = hit.position;
                    SemiFunc.EnemyLeaveStart(enemy);
                }
                leaveFor += Time.deltaTime;
                enemy.NavMeshAgent.OverrideAgent(Plugin.WalkSpeed.Value, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
                enemy.NavMeshAgent.SetDestination(destination);
                // The 5 s timer only drains while the body has been still for over 2 s.
                if (enemy.Rigidbody.notMovingTimer > 2f) stateTimer -= Time.deltaTime;
                // reaching the destination, being stuck or taking too long all end the leave
                if (Vector3.Distance(transform.position, destination) < 1.0f || stateTimer <= 0f || leaveFor > 45f)
                    Set(State.Roam);
                break;
            }
            case State.Despawn:
            {
                if (Impulse())
                {
                    // Here stateTimer counts up: seconds since the despawn order arrived.
                    stateTimer = 0f;
                    if (!PickRoamPoint()) destination = transform.position;
                }
                // the order is withdrawn: carry on as normal
                if (enemy.CurrentState != EnemyState.Despawn) { Set(State.Roam); break; }
                // she only vanishes unseen, but being watched does not keep her here forever
                stateTimer += Time.deltaTime;
                // After 1.5 s she despawns once no player within 60 m sees her, or at 25 s
                // regardless.
                if (stateTimer > 1.5f && (!AnyoneSeesHer(60f) || stateTimer > 25f)) { enemy.EnemyParent.Despawn(); break; }
                enemy.NavMeshAgent.OverrideAgent(Plugin.WalkSpeed.Value, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
                if (destination != Vector3.zero) enemy.NavMeshAgent.SetDestination(destination);
                // A reached point is replaced. If no new one is found she holds her place instead
                // of heading to zero.
                if (Vector3.Distance(transform.position, destination) < 1.5f && !PickRoamPoint()) destination = transform.position;
                break;
            }
            default: break; // Dead
        }
    }

    /// <summary>
    /// Seconds a target has been held past the despawn order; reset whenever either condition
    /// lapses.
    /// </summary>
    private float overtime;

    // other enemies nearby fall still for the length of the blackout
    private void FreezeOthers(float seconds)
    {
        if (!Plugin.FreezeOthers.Value || !EnemyDirector.instance) return;
        // Enemies within Range times LightRadiusFactor of her are frozen, excluding herself and
        // any not spawned.
        float radius = Plugin.Range.Value * Plugin.LightRadiusFactor.Value;
        int n = 0;
        foreach (var p in EnemyDirector.instance.enemiesSpawned)
        {
            if (!p || !p.Enemy || p.Enemy == enemy || !p.Spawned) continue;
            if (Vector3.Distance(p.Enemy.transform.position, transform.position) > radius) continue;
            p.Enemy.Freeze(seconds);
            n++;
        }
        if (n > 0) Plugin.Log.LogInfo("blackout froze " + n + " other enemies");
    }

    /// <summary>
    /// Ends the blackout locally and, in multiplayer, on the others.
    /// </summary>
    private void BlackoutEnd()
    {
        LightsRPC();
        if (SemiFunc.IsMultiplayer()) photonView.RPC("Sedimented_LightsRPC", RpcTarget.Others);
    }

    private void LightsRPC()
    {
        Blackout.End();
        // The voice goes back to its head offset, since DetectedRPC may have moved it to a
        // player's position.
        if (voice && Sounds.Clap) { voice.transform.localPosition = new Vector3(0f, 1.6f, 0f); voice.PlayOneShot(Sounds.Clap, Plugin.VoiceVolume.Value); }
    }

    // her head, so the eyes all look at the same one place
    private Vector3 LookPoint()
    {
        // Without a head bone, the eye height above her origin is used.
        if (!headBone) return transform.position + Vector3.up * EyeHeight;
        return headBone.position;
    }

    // the caught player stands locked onto her for a moment before she closes the gap
    private void CaughtLockLogic()
    {
        // Runs on every machine. The eyes override applies to anyone's avatar, but the camera
        // effects only apply on the caught player's own machine.
        if (!caughtPlayer) return;
        caughtLockLeft -= Time.deltaTime;
        // The lock ends when its time runs out or the player dies, and the local player's caught
        // effect is ended too.
        if (caughtLockLeft <= 0f || caughtPlayer.deadSet)
        {
            if (caughtPlayer.isLocal) Blackout.CaughtOver();
            caughtPlayer = null;
            return;
        }
        Vector3 look = LookPoint();
        SemiFunc.PlayerEyesOverride(caughtPlayer, look, 0.1f, gameObject);
        caughtPlayer.OverridePupilSize(2f, 5, 5f, 0.5f, 5f, 0.5f, 0.1f);
        if (!caughtPlayer.isLocal) return;
        if (CameraAim.Instance) CameraAim.Instance.AimTargetSoftSet(look, 0.2f, 3f, 15f, gameObject, 100);
        // heavier than most overrides: this is the moment, not the background
        if (PostProcessing.Instance) PostProcessing.Instance.VignetteOverride(new Color(0.8f, 0f, 0f), 0.6f, 1f, 20f, 2f, 0.5f, gameObject, 999);
        if (PostProcessing.Instance) PostProcessing.Instance.SaturationOverride(-30f, 20f, 2f, 0.5f, gameObject, 999);
        if (CameraZoom.Instance) CameraZoom.Instance.OverrideZoomSet(40f, 0.2f, 1.5f, 1.5f, gameObject, 50);
    }

    private void MusicLogic()
    {
        // The music plays at 0.8 × MusicVolume in every state but Spawn and Dead.
        if (!music) return;
        // the music is the warning sign while she is around; the hush and the blackout turn it off
        float target = state != State.Spawn && state != State.Dead ? Plugin.MusicVolume.Value * 0.8f : 0f;
        bool silent = state == State.Shh || state == State.Blackout;
        // a slow fade, so the track does not drop out and back in between phrases
        musicFade = silent ? 0f : Mathf.MoveTowards(musicFade, target, Time.deltaTime * 0.8f);
        if (musicFade > 0.001f)
        {
            if (!music.isPlaying && Sounds.Music)
            {
                // only restart when the clip actually changed - resuming is what keeps the
                // opening phrase from being heard again every few seconds
                if (music.clip != Sounds.Music) { music.clip = Sounds.Music; music.time = 0f; }
                // A clip with time left resumes; a fresh one starts. The second check plays it if
                // resuming did not start it.
                if (music.time > 0f) music.UnPause(); else music.Play();
                if (!music.isPlaying) music.Play();
            }
            music.volume = musicFade;
        }
        else if (music.isPlaying) music.Pause(); // it resumes where it was, not from the start again
    }

    /// <summary>
    /// Runs on every machine after the physics step, so the model follows where the body actually
    /// ended up.
    /// </summary>
    private void LateUpdate()
    {
        // the model sits on the rigid body; what she faces is decided here
        if (!model || !enemy || !enemy.Rigidbody) return;
        var body = enemy.Rigidbody.transform.position;
        // the velocity the body actually moved at
        Vector3 measured = (body - lastBodyPos) / Mathf.Max(Time.deltaTime, 0.0001f);
        lastBodyPos = body;
        measured.y = 0f;
        // Above 20 m/s the jump is taken as a teleport and the heading is cleared. Otherwise it
        // eases in at 8 × delta time per frame.
        moveDir = measured.magnitude > 20f ? Vector3.zero // a teleport is not a direction
            : Vector3.Lerp(moveDir, measured, Mathf.Clamp01(Time.deltaTime * 8f));
        Vector3 look = Vector3.zero;
        // Priority: the caught player (14 rad/s), then the target in Attack, Shh, Blackout or
        // Chase (7 in Chase), then the look-around sweep (4), then walking direction.
        float turn = 5f; // rad/s: the walk around does not snap, a chase is another matter
        if (caughtPlayer) { look = caughtPlayer.transform.position - transform.position; turn = 14f; }
        else if ((state is State.Attack or State.Shh or State.Blackout or State.Chase) && target)
        {
            look = target.transform.position - transform.position; if (state == State.Chase) turn = 7f;
        }
        else if (lookAround > 0f)
        {
            // looking around at the place instead of the other way round - you can
            // tell a lost monster from one that is standing still and staring
            lookAround -= Time.deltaTime;
            // The angle goes from 0 to about 6.24 over the 2.6 s, nearly one full sine wave. She
            // turns 65° one way, back, 65° the other way, and ends close to where she started.
            float swing = Mathf.Sin((LookRoundTime - lookAround) * 2.4f) * 65f;
            look = Quaternion.Euler(0f, swing, 0f) * (lookBase * Vector3.forward);
            turn = 4f;
        }
        else if (moveDir.sqrMagnitude > 0.0225f) look = moveDir; // 0.15 m/s
        look.y = 0f;
        // Very short directions (under 0.1 m) leave the facing as it was, so she does not spin
        // when standing still.
        if (look.sqrMagnitude > 0.01f)
        {
            var q = Quaternion.LookRotation(look);
            // The first direction is taken at once; after that she turns at the rate chosen above.
            facing = facingSet ? Quaternion.Slerp(facing, q, Time.deltaTime * turn) : q;
            facingSet = true;
        }
        // left alone until something has been looked at once
        if (facingSet) model.rotation = facing;
        // the model hangs 1.2 below the body
        var anchor = enemy.Rigidbody.transform;
        model.position = anchor.position + new Vector3(0f, -1.2f, 0f);
        // the feet are put down onto the floor beneath the body; where there is no floor hit,
        // the navmesh height stands in
        if (Physics.Raycast(anchor.position + Vector3.up * 0.5f, Vector3.down, out var floor, 4f, LayerMask.GetMask("Default")))
        {
            // eased down toward the floor, never below it
            var p = model.position;
            // Example: the model is at 2.0 and the floor at 1.0. Halfway gives 1.505, which is
            // above 1.01, so 1.505 is kept. A model below the floor is lifted to 1.01.
            p.y = Mathf.Max(floor.point.y + 0.01f, Mathf.Lerp(p.y, floor.point.y + 0.01f, 0.5f));
            model.position = p;
        }
        else if (NavMesh.SamplePosition(anchor.position, out var mesh, 3f, NavMesh.AllAreas))
        {
            var p = model.position;
            p.y = mesh.position.y;
            model.position = p;
        }
    }

    /// <summary>
    /// Runs on every machine: it feeds the idle animation, keeps the body level and drives the hurt
    /// glow.
    /// </summary>
    private void WalkLogic()
    {
        // what she is doing is fed to the idle animation
        if (!idle) return;
        Vector3 pos = transform.position;
        // Speed from this frame's movement, with the same division guard as LateUpdate.
        float speed = (pos - lastPos).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
        lastPos = pos;
        idle.frozen = state is State.Shh or State.Blackout or State.Dead;
        idle.stunned = state is State.Stun || (enemy && enemy.IsStunned());
        // the body stays upright: rotation on X and Z is frozen, and any leftover lean is levelled
        if (enemy && enemy.Rigidbody && enemy.Rigidbody.rb)
        {
            var rb = enemy.Rigidbody.rb;
            // The rotation constraints are added once; later frames see the X flag set and skip
            // this.
            if ((rb.constraints & RigidbodyConstraints.FreezeRotationX) == 0)
                rb.constraints |= RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            // eulerAngles reports 0 to 360, so a slight tilt below zero reads near 360 and is also
            // levelled.
            if (Mathf.Abs(rb.transform.eulerAngles.x) > 1f || Mathf.Abs(rb.transform.eulerAngles.z) > 1f)
                rb.transform.rotation = Quaternion.Euler(0f, rb.transform.eulerAngles.y, 0f);
        }
        if (skinMats == null && model)
        {
            var smr = model.GetComponentInChildren<SkinnedMeshRenderer>();
            if (smr) skinMats = smr.materials;
        }
        // a hit is felt: the skin flushes for a moment. Only the emission colour, and only what
        // the shader exposes
        if (skinMats != null && (hurtFlash > 0f || hurtFlashWas))
        {
            // Falls from 1 to 0 in about a quarter second. The glow peaks at 0.9 strength of a
            // dark red.
            hurtFlash = Mathf.Max(0f, hurtFlash - Time.deltaTime * 4f);
            var glow = new Color(0.9f, 0.1f, 0.1f) * (hurtFlash * 0.9f);
            foreach (var m in skinMats) if (m && m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", glow);
            hurtFlashWas = hurtFlash > 0f;
        }
        attackClock = state == State.Attack ? attackClock + Time.deltaTime : 0f;
        idle.attackTime = state == State.Attack ? attackClock : -1f;
        // 2.5 m/s counts as a full walk; faster movement is clamped to 1.
        idle.walk = Mathf.Clamp01(speed / 2.5f);
    }


    /// <summary>
    /// Returns true once after each Set or manual raise, which makes the current case's entry step
    /// run a single time.
    /// </summary>
    private bool Impulse()
    {
        if (!impulse) return false;
        impulse = false;
        return true;
    }

    /// <summary>
    /// Drops the target and sends the look-around to every machine, since the sweep is drawn in
    /// LateUpdate everywhere.
    /// </summary>
    private void GiveUp()
    {
        target = null;
        Set(State.Roam);
        LookRPC();
        if (SemiFunc.IsMultiplayer()) photonView.RPC("Sedimented_LookRPC", RpcTarget.Others);
    }

    /// <summary>
    /// Starts the sweep from the current facing, or from the model's rotation before any facing
    /// exists.
    /// </summary>
    private void LookRPC()
    {
        lookAround = LookRoundTime;
        // relative to her own facing: sweeping the place is the gesture, and on an absolute
        // angle a monster that happened to face away has missed looking properly
        lookBase = facingSet ? facing : model.rotation;
    }

    /// <summary>
    /// Also false for null, dead or disabled avatars, so callers can pass a missing target.
    /// </summary>
    private static bool Alive(PlayerAvatar p)
    {
        // a player she cannot see, because the director says so, does not exist to her either
        return p && !p.deadSet && !p.isDisabled && !Unnoticed(p);
    }

    private static bool Unnoticed(PlayerAvatar p)
    {
        return EnemyDirector.instance && EnemyDirector.instance.debugNoVision.Contains(p.steamID);
    }

    /// <summary>
    /// Only players strictly closer than range count; null when none do.
    /// </summary>
    private PlayerAvatar Nearest(float range)
    {
        PlayerAvatar result = null;
        float best = range;
        foreach (var p in SemiFunc.PlayerGetList())
            if (Alive(p))
            {
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < best) { best = d; result = p; }
            }
        return result;
    }

    /// <summary>
    /// Up to 12 tries to find a navmesh spot 10 to 16 m from a randomly chosen player, one that no
    /// living player can see at her eye height from up to 60 m away. The loop stops at the first
    /// try with no level point.
    /// </summary>
    private bool TryTeleportNearSomeone()
    {
        // a random living player, not just the nearest
        var alive = new List<PlayerAvatar>();
        foreach (var p in SemiFunc.PlayerGetList()) if (Alive(p)) alive.Add(p);
        if (alive.Count == 0) return false;
        var chosen = alive[Random.Range(0, alive.Count)];
        var at = chosen.transform.position;
        for (int i = 0; i < 12; i++)
        {
            var point = SemiFunc.LevelPointGet(at, 10f, 16f);
            if (!point) break;
            if (!NavMesh.SamplePosition(point.transform.position, out var hit, 2f, NavMesh.AllAreas)) continue;
            var p = hit.position;
            bool seen = false;
            foreach (var a in alive) if (SeesFrom(p + Vector3.up * EyeHeight, a, 60f, enemy.VisionMask)) { seen = true; break; } // not where anyone can see her appear
            if (seen) continue;
            enemy.EnemyTeleported(p);
            if (voice && Sounds.Teleport) voice.PlayOneShot(Sounds.Teleport, Plugin.VoiceVolume.Value);
            Plugin.Log.LogInfo("teleported near " + chosen.name);
            return true;
        }
        return false;
    }

    /// <summary>
    /// True as soon as one living player within range has a clear line to her eyes.
    /// </summary>
    private bool AnyoneSeesHer(float range)
    {
        foreach (var p in SemiFunc.PlayerGetList())
            if (Alive(p) && Vector3.Distance(p.transform.position, transform.position) <= range && CanSee(p)) return true;
        return false;
    }

    // a line of sight on the enemy vision mask, ignoring enemy bodies on the way
    internal static bool SeesFrom(Vector3 eye, PlayerAvatar p, float maxDistance, LayerMask mask)
    {
        if (!p) return false;
        // Aims at the player's vision transform, or 1.2 m above their origin when they have none.
        var aim = (p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform
            ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position + Vector3.up * 1.2f) - eye;
        float d = aim.magnitude;
        // Beyond maxDistance, or practically on top of the eye, counts as not seen.
        if (d > maxDistance || d < 0.01f) return false;
        // The ray runs 5 cm past the target so the player's own collider is hit. sightHits is one
        // shared buffer of 32 for all calls.
        int n = Physics.RaycastNonAlloc(eye, aim / d, sightHits, d + 0.05f, mask, QueryTriggerInteraction.Ignore);
        // only the nearest hit counts: a wall is only in the way if it comes before the player,
        // and nothing hit at all is a clear view
        float nearest = float.MaxValue;
        bool byPlayer = true;
        // Enemy bodies are skipped. Of the remaining hits, the closest decides: a player part
        // means seen, anything else means blocked.
        for (int i = 0; i < n; i++)
        {
            var t = sightHits[i].transform;
            if (!t || t.CompareTag("Enemy") || t.GetComponentInParent<EnemyRigidbody>()) continue;
            bool seesPlayer = t.CompareTag("Player") || t.GetComponentInParent<PlayerAvatar>() == p
                || t.GetComponentInParent<PlayerTumble>();
            if (sightHits[i].distance < nearest) { nearest = sightHits[i].distance; byPlayer = seesPlayer; }
        }
        return byPlayer;
    }
    /// <summary>
    /// Reused by every SeesFrom call so the raycast allocates nothing.
    /// </summary>
    private static readonly RaycastHit[] sightHits = new RaycastHit[32];

    private bool CanSee(PlayerAvatar p)
    {
        // Her sight reaches 1.6 × Range, further than the Range used to start a hush.
        return SeesFrom(headBone ? headBone.position : transform.position + Vector3.up * EyeHeight, p, Plugin.Range.Value * 1.6f, enemy.VisionMask);
    }

    private bool PickRoamPoint()
    {
        // near enough to notice, not the nearest crack
        var point = SemiFunc.LevelPointGet(transform.position, 5f, 20f)
            ?? SemiFunc.LevelPointGet(transform.position, 0f, 999f);
        // The point is jittered by up to 2 m and snapped to the navmesh within 5 m.
        if (point && NavMesh.SamplePosition(point.transform.position + Random.insideUnitSphere * 2f, out var hit, 5f, NavMesh.AllAreas))
        { destination = hit.position; return true; }
        destination = Vector3.zero;
        return false;
    }

    private void Set(State s)
    {
        // Only the host changes state, and setting the current state again does nothing, so an
        // entry step is never restarted this way.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || s == state) return;
        state = s;
        impulse = true;
        stateTimer = 0f;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("Sedimented_StateRPC", RpcTarget.Others, (int)s);
    }

    // somebody moved while the room was dark: the host either reports it or is them
    internal void ReportMoved()
    {
        // The local player's own view ID is used. Clients send it to the master, which checks
        // ownership before acting.
        int id = PlayerAvatar.instance.photonView.ViewID;
        if (SemiFunc.IsMasterClientOrSingleplayer()) Caught(id);
        else photonView.RPC("Sedimented_MovedRPC", RpcTarget.MasterClient, id);
    }

    private void Caught(int viewId)
    {
        // A catch counts during the hush or the blackout, once per player listed in that round.
        if (state != State.Blackout && state != State.Shh) return;
        if (!roundPlayers.Contains(viewId) || killed.Contains(viewId)) return;
        killed.Add(viewId);
        PlayerAvatar victim = null;
        foreach (var p in SemiFunc.PlayerGetList()) if (p.photonView.ViewID == viewId) victim = p;
        if (!Alive(victim)) return;
        var at = victim.transform.position;
        DetectedRPC(at, viewId);
        if (SemiFunc.IsMultiplayer()) photonView.RPC("Sedimented_DetectedRPC", RpcTarget.Others, at, viewId);
        // The detection shows at once everywhere; the damage follows after DetectedDelay.
        StartCoroutine(KillAfter(victim, at, Plugin.DetectedDelay.Value));
        Plugin.Log.LogInfo("caught " + victim.name + " moving during the blackout");
    }

    // a pause after seeing you before it catches up - the thing has all the time in the world
    private System.Collections.IEnumerator KillAfter(PlayerAvatar victim, Vector3 pos, float delay)
    {
        // After the delay the player must still be alive and noticed. With InstantKill the damage
        // is 9999.
        yield return new WaitForSeconds(delay);
        if (Alive(victim))
            victim.playerHealth.HurtOther(Plugin.InstantKill.Value ? 9999 : Plugin.CaughtDamage.Value, pos, false, SemiFunc.EnemyGetIndex(enemy));
    }

    [PunRPC]
    public void Sedimented_StateRPC(int s, PhotonMessageInfo info = default)
    {
        // Only calls from the master are accepted. Timers are left as they are; only the state and
        // the entry flag change.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        state = (State)s;
        impulse = true;
    }

    [PunRPC]
    public void Sedimented_ShhRPC(Vector3 at, float duration, int[] players, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ShhRPC(at, duration, players);
    }

    private void ShhRPC(Vector3 at, float duration, int[] players)
    {
        if (voice && Sounds.Shh) { voice.transform.localPosition = new Vector3(0f, 1.6f, 0f); voice.PlayOneShot(Sounds.Shh, Plugin.VoiceVolume.Value); }
        // The local player sees the blackout as one of the watchers only if their view ID is on
        // the list.
        bool included = PlayerAvatar.instance && System.Array.IndexOf(players, PlayerAvatar.instance.photonView.ViewID) >= 0;
        Blackout.Begin(this, at, duration, included);
    }

    [PunRPC]
    public void Sedimented_LightsRPC(PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) LightsRPC();
    }

    [PunRPC]
    public void Sedimented_LookRPC(PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) LookRPC();
    }

    [PunRPC]
    public void Sedimented_TargetRPC(int id, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        target = null;
        // An unknown ID, or -1, leaves the target null.
        foreach (var p in SemiFunc.PlayerGetList()) if (p.photonView.ViewID == id) target = p;
    }

    [PunRPC]
    public void Sedimented_MovedRPC(int viewId, PhotonMessageInfo info = default)
    {
        // Only the host acts on reports. A local call has no sender and skips the ownership check.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // a client only ever reports its own avatar
        if (info.Sender != null)
        {
            var view = PhotonView.Find(viewId);
            // The reported view must belong to whoever sent the report, so a client cannot report
            // someone else.
            if (!view || view.OwnerActorNr != info.Sender.ActorNumber) return;
        }
        Caught(viewId);
    }

    [PunRPC]
    public void Sedimented_DetectedRPC(Vector3 at, int victimId, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info)) DetectedRPC(at, victimId);
    }

    private void DetectedRPC(Vector3 at, int victimId)
    {
        // the sound comes from where the caught player stands
        if (voice && Sounds.Detected) { voice.transform.position = at + Vector3.up * 1.2f; voice.PlayOneShot(Sounds.Detected, Plugin.VoiceVolume.Value); }
        // Flash is told whether this machine's player is the one caught.
        Blackout.Flash(PlayerAvatar.instance && PlayerAvatar.instance.photonView.ViewID == victimId);
        // on whoever she caught, the look at her is held for a moment before she gets there
        foreach (var p in SemiFunc.PlayerGetList())
            if (p.photonView.ViewID == victimId)
            {
                caughtPlayer = p;
                // The lock outlasts the kill delay by a second, so the look holds until the damage
                // lands.
                caughtLockLeft = Plugin.DetectedDelay.Value + 1f;
                if (p.isLocal && CameraAim.Instance)
                {
                    // the thing in their hand is dropped first: holding something keeps the player
                    // in an animated pose that fights the aim
                    if (p.physGrabber) p.physGrabber.ReleaseObject(-1, 0.5f);
                    CameraAim.Instance.AimTargetSet(LookPoint(), 0.4f, 3f, gameObject, 100);
                    // the long version: the short "hurt" cut is a millisecond, less than one
                    // rendered frame, so only the glitch itself was ever on screen
                    if (CameraGlitch.Instance) CameraGlitch.Instance.PlayLongHurt(false);
                }
            }
    }
}
