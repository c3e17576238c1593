/*
 * Runs a scripted level for the plug-in from text commands. Load builds a kept game object with
 * the director and camera components, prepares an inactive, network-registered enemy template,
 * loads plug-ins from a folder and opens the first level, and only then may Run be called. Run
 * strips a # comment, splits the line into words and hands them to Command. Command builds
 * geometry, players, lights and items, starts the enemy director or acts on the enemy named
 * Sedimented, and returns how long to advance time, which the caller spends through Frame. The
 * players table and the template are the state that commands share, and NewLevel resets the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Sedimented.Example;

/// <summary>
/// What the game does around the plug-in: it loads its shaders and plug-ins, builds levels from
/// commands, wakes the enemy director, spawns the queue and runs frames.
/// </summary>
public class Level
{
    public const float FrameTime = 1f / 60f;
    /// <summary>
    /// Players by the name given to the player command. The at, crouch, grab, toggle and item
    /// commands index it, so an unknown name throws KeyNotFoundException, which Run reports as a
    /// bad command.
    /// </summary>
    private readonly Dictionary<string, PlayerAvatar> players = new Dictionary<string, PlayerAvatar>();
    private GameObject plainEnemy;
    private Shader litShader;

    public void Load(string pluginFolder)
    {
        // The game's shaders are loaded before any plug-in.
        new Shader("Custom/Enemy Fresnel Opaque", "_BaseTexture", "_BaseColor", "_EmissionColor", "_EmissionTexture",
            "_SmoothnessTexture", "_MetallicTexture", "_Smoothness", "_Metallic", "_NormalTexture", "_NormalStrength",
            "_TilingX", "_TilingY", "_OffsetX", "_OffsetY", "_FresnelColor");
        litShader = new Shader("Standard", "_MainTex", "_EmissionColor");
        var game = new GameObject("Game");
        Object.DontDestroyOnLoad(game);
        // Adding the component to an active object runs its Awake at once, which sets
        // GameDirector.instance before the next two lines use it.
        game.AddComponent<GameDirector>();
        GameDirector.instance.CameraShake = game.AddComponent<CameraShake>();
        GameDirector.instance.CameraImpact = game.AddComponent<CameraShake>();
        game.AddComponent<CameraAim>();
        game.AddComponent<CameraGlitch>();
        game.AddComponent<CameraZoom>();
        game.AddComponent<PostProcessing>();
        plainEnemy = PlainEnemy();
        // Plug-in components are added only after the director, the camera effects and the enemy
        // template exist, and before the first level opens, so whatever they look up while
        // starting is already there.
        Chainloader.Start(pluginFolder);
        NewLevel();
    }

    // The game's own enemies, one setup a tier: a body that stands where it spawned.
    private static GameObject PlainEnemy()
    {
        var root = new GameObject("Plain enemy");
        // Kept inactive so the template itself never starts as an enemy; EnemyDirector.Spawn
        // activates each copy it makes.
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Plain enemy";
        var enemyObject = new GameObject("Enemy");
        enemyObject.transform.SetParent(root.transform, false);
        parent.Enemy = enemyObject.AddComponent<Enemy>();
        parent.Enemy.EnemyParent = parent;
        enemyObject.AddComponent<PhotonView>();
        enemyObject.AddComponent<EnemyHealth>();
        parent.Enemy.NavMeshAgent = enemyObject.AddComponent<EnemyNavMeshAgent>();
        // Registered so that in multiplayer Spawn can create it over the network by its name,
        // Plain enemy.
        NetworkPrefabs.RegisterNetworkPrefab(root);
        return root;
    }

    /// <summary>
    /// Resets what belongs to one level: the floor list that floor commands fill and the player
    /// table. It then makes a fresh light manager and music object, whose Awake points their
    /// instance fields at the new ones.
    /// </summary>
    private void NewLevel()
    {
        Engine.LoadLevel();
        NavMesh.floors.Clear();
        players.Clear();
        new GameObject("Light manager").AddComponent<LightManager>();
        new GameObject("Level music").AddComponent<LevelMusic>();
    }

    public void Frame(float dt) => Engine.Frame(dt);

    /// <summary>Runs one command and returns how many seconds of frames follow it.</summary>
    public float Run(string line)
    {
        // Everything from the first # on is dropped, and runs of spaces or tabs split the rest, so
        // "floor 0 0 10 4  # room" gives floor, 0, 0, 10, 4. An empty or comment-only line does
        // nothing and returns 0.
        var words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return 0f;
        try
        {
            return Command(words);
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
        {
            // Only parse, index and lookup failures, such as "wait" with no number, are printed
            // and turned into 0; any other exception reaches the caller.
            Console.WriteLine("bad command: " + line.Trim() + " (" + e.Message + ")");
            return 0f;
        }
    }

    private float Command(string[] w)
    {
        // Invariant culture makes "1.5" parse the same on every locale. At reads words i and i+1
        // as x and z on the ground plane.
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        Vector3 At(int i) => new Vector3(F(i), 0f, F(i + 1));
        // Looked up afresh for every command, so she may appear or vanish between lines.
        var her = Her();
        // Commands that act on her stop with a message while she is absent, and despawn needs a
        // running director. Status is allowed and reports her absence itself.
        if ((!her && w[0] is "hurt" or "stun" or "grab" or "leave") || (!EnemyDirector.instance && w[0] == "despawn"))
        {
            Console.WriteLine(w[0] + ": she is not in the level");
            return 0f;
        }
        switch (w[0])
        {
            case "floor":
                NavMesh.floors.Add((F(1), F(2), F(3), F(4)));
                // Corners are given as x1 z1 x2 z2: floor 0 0 10 4 makes a 10 by 4 box half a
                // metre thick, centred at (5, -0.25, 2), so its top is at height 0.
                Box("Floor", (At(1) + At(3)) / 2f + Vector3.down * 0.25f, new Vector3(Math.Abs(F(3) - F(1)), 0.5f, Math.Abs(F(4) - F(2))));
                break;
            case "wall":
                // Walls are 3 m high and stand on the floor. Wall 0 0 10 0 gives a 10 by 0.2 box
                // centred at (5, 1.5, 0), because Max keeps each side at least 0.2 m thick.
                Box("Wall", (At(1) + At(3)) / 2f + Vector3.up * 1.5f, new Vector3(Math.Max(0.2f, Math.Abs(F(3) - F(1))), 3f, Math.Max(0.2f, Math.Abs(F(4) - F(2)))));
                break;
            case "point":
                Place("Level point", At(1)).AddComponent<LevelPoint>();
                break;
            case "lamp":
            {
                // Lamp names count up from Lamp 1, and each lamp joins the light manager, which
                // exists only after NewLevel has run.
                var lamp = Place("Lamp " + (LightManager.instance.propLights.Count + 1), At(1) + Vector3.up * 2f);
                var prop = lamp.AddComponent<PropLight>();
                prop.lightComponent = lamp.AddComponent<Light>();
                prop.hasHalo = true;
                prop.halo = lamp.AddComponent<Behaviour>();
                LightManager.instance.propLights.Add(prop);
                break;
            }
            case "light":
                // A bare light that the light manager does not know about; status still lists it
                // as on or off.
                Place("Light", At(1) + Vector3.up * 2.5f).AddComponent<Light>();
                break;
            case "glow":
            {
                var glow = Place("Glowing prop", At(1)).AddComponent<PropLightEmission>();
                // The emission starts at this warm colour, whose red channel of 1 is what status
                // counts as glowing.
                glow.originalEmission = new Color(1f, 0.8f, 0.4f);
                glow.material = new Material(litShader);
                glow.material.SetColor("_EmissionColor", glow.originalEmission);
                LightManager.instance.propEmissions.Add(glow);
                break;
            }
            case "player":
                // The form is player name x z local: a fifth word local makes the player the local
                // one, and without it the player is remote.
                AddPlayer(w[1], At(2), w.Length > 4 && w[4] == "local");
                break;
            case "enemy":
                // Spawns one copy of the template at x z directly, outside the director's queue.
                EnemyDirector.Spawn(plainEnemy, At(1));
                break;
            case "start":
            {
                int[] amounts = { int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3]) };
                var go = new GameObject("Enemy director");
                // Built inactive so the tier lists and amounts are filled before Awake runs on
                // activation and sets EnemyDirector.instance.
                go.SetActive(false);
                var director = go.AddComponent<EnemyDirector>();
                // Every tier holds only the plain template at the default rarity, so each queued
                // slot picks it.
                var tiers = new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 };
                foreach (var tier in tiers)
                {
                    var setup = ScriptableObject.CreateInstance<EnemySetup>();
                    setup.name = "Plain enemy";
                    setup.spawnObject = plainEnemy;
                    tier.Add(setup);
                }
                director.amountTier1 = amounts[0];
                director.amountTier2 = amounts[1];
                director.amountTier3 = amounts[2];
                go.SetActive(true);
                // Enemies already placed with the enemy command count as spawned for despawn and
                // for index lookups.
                director.enemiesSpawned.AddRange(Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None));
                Console.WriteLine("director: tier " + string.Join(" | tier ", tiers.Select((t, i) => i + 1 + ": " + string.Join(", ", t.Select(s => s.name + " (" + s.rarity + ")")))));
                // Start 1 2 0 queues one tier-1 slot and two tier-2 slots, so enemyList has three
                // entries and totalAmount is 3.
                director.AmountSetup();
                Console.WriteLine("director: queued " + string.Join(", ", director.enemyList.Select(s => s.name)) + "; totalAmount " + director.totalAmount);
                // Only the host or a single player spawns the queue, each entry at a random level
                // point. With no points nothing spawns, and the queue index stays where it was.
                if (SemiFunc.IsMasterClientOrSingleplayer()) director.SpawnQueue();
                break;
            }
            case "level":
                NewLevel();
                Console.WriteLine("new level");
                break;
            case "wait":
                // The only command that asks for time: wait 2.5 returns 2.5 seconds.
                return F(1);
            case "at":
                players[w[1]].transform.position = At(2);
                break;
            case "input":
                SemiFunc.inputMovement = w[1] == "move" ? new Vector2(0f, 1f) : Vector2.zero;
                // Move walks forward with no key, jump and grab press that key while standing, and
                // none clears both. Any other word throws after the movement has already been
                // zeroed.
                SemiFunc.inputPressed = w[1] == "jump" ? InputKey.Jump : w[1] == "grab" ? InputKey.Grab : w[1] == "move" || w[1] == "none" ? (InputKey?)null : throw new FormatException("move, jump, grab or none");
                break;
            case "crouch":
                players[w[1]].isCrouching = w[2] == "on";
                break;
            case "toggle":
                // Each item command makes a new item one metre above the named player and calls it
                // once. Toggle passes that player's view ID as the one toggling.
                Item<ItemToggle>(w[1]).ToggleItemLogic(true, players[w[1]].photonView.ViewID);
                break;
            case "shoot":
                Item<ItemGun>(w[1]).ShootRPC();
                break;
            case "swing":
                Item<ItemMelee>(w[1]).SwingHit();
                break;
            case "grenade":
                Item<ItemGrenade>(w[1]).TickStartRPC();
                break;
            case "noise":
                // Every investigate state in the level is sent to the same point at once.
                foreach (var e in Object.FindObjectsByType<EnemyStateInvestigate>(FindObjectsSortMode.None)) e.Set(At(1));
                break;
            case "hurt":
                her.GetComponent<EnemyHealth>().Hurt(int.Parse(w[1]), Vector3.forward);
                break;
            case "stun":
                // Seconds of stun, written straight into the timer that Enemy counts down each
                // frame.
                her.stunnedTimer = F(1);
                break;
            case "grab":
                her.Rigidbody.GrabbedBy(players[w[1]]);
                break;
            case "despawn":
                // Only marks each recorded enemy's state; the despawn itself is left to whatever
                // reads that state.
                foreach (var p in EnemyDirector.instance.enemiesSpawned) p.Enemy.CurrentState = EnemyState.Despawn;
                break;
            case "leave":
                her.forceLeave = true;
                break;
            case "status":
                Status(her);
                break;
            default:
                Console.WriteLine("unknown command: " + w[0]);
                break;
        }
        return 0f;
    }

    /// <summary>
    /// Finds only active objects, so a despawned enemy whose Enemy object is switched off counts as
    /// absent. With several matches, the first one found wins.
    /// </summary>
    private static Enemy Her() => Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None).FirstOrDefault(e => e.EnemyParent.enemyName == "Sedimented");

    private static GameObject Place(string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        return go;
    }

    // On the Default layer, which blocks sight.
    private static void Box(string name, Vector3 center, Vector3 size)
    {
        Place(name, center).AddComponent<BoxCollider>().size = size;
    }

    private void AddPlayer(string name, Vector3 at, bool local)
    {
        var go = Place(name, at);
        // The Player layer is not Default, so the sight ray, which only hits Default, never stops
        // on the player's own box.
        go.tag = "Player";
        go.layer = LayerMask.NameToLayer("Player");
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.9f, 0f);
        box.size = new Vector3(0.6f, 1.8f, 0.6f);
        var p = go.AddComponent<PlayerAvatar>();
        p.steamID = name;
        p.isLocal = local;
        p.photonView = go.AddComponent<PhotonView>();
        // The remote player gets the other of actor numbers 1 and 2: local actor 1 gives 2, and
        // local actor 2 gives 1.
        p.photonView.OwnerActorNr = local ? PhotonNetwork.LocalPlayer.ActorNumber : 3 - PhotonNetwork.LocalPlayer.ActorNumber;
        p.playerHealth = go.AddComponent<PlayerHealth>();
        p.playerHealth.playerAvatar = p;
        p.physGrabber = go.AddComponent<PhysGrabber>();
        p.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        // The point enemies aim their sight at, 1.5 m above the feet. SetParent keeps it there in
        // world space and from then on moves it with the player.
        p.PlayerVisionTarget.VisionTransform = Place("Vision", at + Vector3.up * 1.5f).transform;
        p.PlayerVisionTarget.VisionTransform.SetParent(go.transform);
        players[name] = p;
        // Only the local player becomes PlayerAvatar.instance and gets a flashlight; a later local
        // player replaces the earlier one as instance.
        if (!local) return;
        PlayerAvatar.instance = p;
        var flashlight = Place("Flashlight", at + Vector3.up * 1.4f);
        flashlight.transform.SetParent(go.transform);
        flashlight.AddComponent<FlashlightController>();
        // Lights under a flashlight controller are left out of the status light lists.
        flashlight.AddComponent<Light>().type = LightType.Spot;
    }

    private T Item<T>(string player) where T : Component
    {
        var go = Place(typeof(T).Name, players[player].transform.position + Vector3.up);
        return go.AddComponent<T>();
    }

    private void Status(Enemy her)
    {
        Console.WriteLine("status at " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s");
        if (her && her.gameObject.activeInHierarchy)
        {
            // Expects her skinned mesh to sit under a transform that holds bones named Chest,
            // UpperArm_R and Head. First throws InvalidOperationException when one is missing, and
            // that exception is not among those Run reports.
            var skin = her.EnemyParent.GetComponentInChildren<SkinnedMeshRenderer>();
            var model = skin.transform.parent;
            // Each bone prints its local rotation in whole degrees, for example Head (0, 90, 0).
            string Bone(string n) => n + " " + model.GetComponentsInChildren<Transform>().First(t => t.name == n).localRotation.eulerAngles.ToString("0");
            // Glow is the red channel of the shared material's emission colour.
            Console.WriteLine("  her: at " + her.transform.position.ToString("0.0") + ", health " + her.GetComponent<EnemyHealth>().health
                + ", glow " + skin.sharedMaterial.GetColor("_EmissionColor").r.ToString("0.00", CultureInfo.InvariantCulture) + ", pose " + Bone("Chest") + " " + Bone("UpperArm_R") + " " + Bone("Head"));
        }
        else Console.WriteLine("  her: not in the level");
        foreach (var p in players.Values)
            Console.WriteLine("  " + p.name + ": at " + p.transform.position.ToString("0.0") + ", health " + p.playerHealth.health + (p.deadSet ? ", dead" : ""));
        var lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => !l.GetComponentInParent<FlashlightController>()).ToList();
        // A light counts as on only when it is enabled with intensity above 0; every other light
        // lands in the off list.
        Console.WriteLine("  lights on: " + string.Join(", ", lights.Where(l => l.enabled && l.intensity > 0f).Select(l => l.name)));
        Console.WriteLine("  lights off: " + string.Join(", ", lights.Where(l => !l.enabled || l.intensity <= 0f).Select(l => l.name)));
        Console.WriteLine("  glowing: " + string.Join(", ", LightManager.instance.propEmissions.Where(e => e.material.GetColor("_EmissionColor").r > 0f).Select(e => e.name)));
        if (FlashlightController.Instance) Console.WriteLine("  flashlight: " + (FlashlightController.Instance.hideFlashlight ? "hidden" : "on"));
        // The first RawImage found stands for the screen shade; with none, the screen reads clear.
        var shade = Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None).FirstOrDefault();
        Console.WriteLine("  screen: " + (shade && shade.enabled ? "shade " + shade.color : "clear"));
        // Only aim, zoom and post-processing are listed, and only while their hold lasts, each
        // with the object that asked when there is one.
        foreach (var c in new CameraEffect[] { CameraAim.Instance, CameraZoom.Instance, PostProcessing.Instance }.Where(c => c.heldUntil > Time.time))
            Console.WriteLine("  camera: " + c.told + (c.heldBy ? " (held by " + c.heldBy.name + ")" : ""));
        foreach (var e in Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None).Where(e => e.frozenTimer > 0f))
            Console.WriteLine("  frozen: " + e.EnemyParent.enemyName + " at " + e.transform.position.ToString("0.0"));
        foreach (var a in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.isPlaying))
            Console.WriteLine("  playing: " + a.clip.name + " at volume " + a.volume.ToString("0.00"));
        // Shown as interrupted while the music's timer is still above 0.
        Console.WriteLine("  level music: " + (LevelMusic.instance.interruptTimer > 0f ? "interrupted" : "playing"));
    }
}
