using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Sedimented;

/// <summary>
/// Builds her once per game, as an inactive template kept across levels in the layout the game's
/// enemies have, and registers her each time an enemy director wakes up.
/// </summary>
internal static class SedimentedBuilder
{
    // Null until a build succeeds; Patches.ForceSpawn checks it.
    internal static EnemySetup Setup;
    private static GameObject prefab;

    internal static void BuildAndRegister(EnemyDirector director)
    {
        if (!prefab) Build();
        // The registry lets another peer spawn the same prefab.
        NetworkPrefabs.RegisterNetworkPrefab(prefab);
        var tier = Plugin.Difficulty.Value == 1 ? director.enemiesDifficulty1
            : Plugin.Difficulty.Value == 3 ? director.enemiesDifficulty3 : director.enemiesDifficulty2;
        if (tier.Contains(Setup)) return;
        tier.Add(Setup);
        Plugin.Log.LogInfo("registered in tier " + Plugin.Difficulty.Value + " with rarity " + Setup.rarity);
    }

    private static void Build()
    {
        // The root stays inactive, so nothing on the template runs; spawned copies are activated.
        var root = new GameObject("Sedimented");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Sedimented";

        // The enemy object: the nav agent moves it, and her AI and senses live on it.
        var enemyObject = Child("Enemy", root.transform);
        var enemy = enemyObject.AddComponent<Enemy>();
        enemyObject.AddComponent<PhotonView>();
        enemyObject.AddComponent<EnemyHealth>().health = Plugin.Health.Value;
        enemyObject.AddComponent<EnemyStateSpawn>();
        enemyObject.AddComponent<EnemyVision>();
        enemyObject.AddComponent<EnemyStateInvestigate>();
        var agent = enemyObject.AddComponent<EnemyNavMeshAgent>();
        var music = enemyObject.AddComponent<AudioSource>();
        music.loop = true;
        // SedimentedAI moves the voice about, so it has an object of its own.
        var voice = Child("Voice", enemyObject.transform).AddComponent<AudioSource>();

        // The body follows the enemy object, 1.2 m up: the model hangs 1.2 m below it.
        var bodyObject = Child("Rigidbody", root.transform);
        bodyObject.tag = "Enemy";
        bodyObject.layer = LayerMask.NameToLayer("Enemy");
        bodyObject.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        bodyObject.AddComponent<BoxCollider>().size = new Vector3(0.8f, Plugin.BodyHeight, 0.8f);
        var body = bodyObject.AddComponent<EnemyRigidbody>();
        body.rb = bodyObject.AddComponent<Rigidbody>();
        body.followTarget = enemyObject.transform;
        body.yOffset = 1.2f;

        var model = Object.Instantiate(Plugin.ModelPrefab, root.transform);
        model.name = "Model";
        var idle = model.AddComponent<SedimentedIdle>();
        Plugin.ApplyGameLook(model);

        parent.Enemy = enemy;
        enemy.EnemyParent = parent;
        enemy.Rigidbody = body;
        enemy.NavMeshAgent = agent;
        enemy.CenterTransform = bodyObject.transform;
        enemy.VisionMask = LayerMask.GetMask("Default", "Player");

        var ai = enemyObject.AddComponent<SedimentedAI>();
        ai.model = model.transform;
        ai.music = music;
        ai.voice = voice;
        ai.idle = idle;

        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - Sedimented";
        setup.spawnObject = root;
        setup.rarity = Plugin.Rarity.Value;
        prefab = root;
        Setup = setup;
        Plugin.Log.LogInfo("built the Sedimented");
    }

    private static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }
}
