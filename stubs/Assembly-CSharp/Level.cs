// Stand-in for the game's content, the host's part shared by the example and the tests: the Robe
// enemy (its setup and prefab) and a small level with a floor, level points, a ceiling lamp, a low
// shelf to hide under, the local player, and the directors (the enemy director left asleep).
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public class Level
{
    public EnemyDirector Director;
    public EnemySetup Robe;
    public PlayerAvatar Player;
    public Light Lamp;
    public Transform Shelf;

    /// <summary>A fresh level, every object of the last one gone.</summary>
    public static Level Load()
    {
        SceneManager.LoadScene("Level");
        // Real PUN exposes InRoom and IsMasterClient as read-only properties derived from the
        // client state, and has no Sent list; only this stub's PhotonNetwork lets them be assigned
        // or cleared like this.
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
        PhotonNetwork.Sent.Clear();
        var level = new Level();
        Box("Floor", null, new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.Deg2Rad * 45f;
            new GameObject("Level Point " + i).AddComponent<LevelPoint>().transform.position = new Vector3((float)System.Math.Sin(a) * 12f, 0f, (float)System.Math.Cos(a) * 12f);
        }
        level.Lamp = new GameObject("Ceiling Lamp").AddComponent<Light>();
        level.Lamp.transform.position = new Vector3(0f, 4f, 0f);
        level.Lamp.intensity = 2f;
        level.Lamp.range = 40f;
        // A shelf top 0.7 m up with a board along its front: cover to crawl under.
        level.Shelf = new GameObject("Low Shelf").transform;
        level.Shelf.position = new Vector3(0f, 0f, -20f);
        Box("Shelf Top", level.Shelf, new Vector3(0f, 0.75f, 0f), new Vector3(2f, 0.1f, 1.2f));
        Box("Shelf Board", level.Shelf, new Vector3(0f, 0.45f, 0.6f), new Vector3(2f, 0.5f, 0.05f));

        var director = new GameObject("Game Director").AddComponent<GameDirector>();
        director.CameraShake = director.gameObject.AddComponent<CameraShake>();
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        level.Player = PlayerAvatar.instance = AddPlayer("Player", Vector3.zero, 1);

        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        level.Robe = ScriptableObject.CreateInstance<EnemySetup>();
        level.Robe.name = "Enemy - Robe";
        level.Robe.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        level.Robe.rarityPreset.chance = 100f;
        level.Robe.spawnObjects.Add(new PrefabRef(RobePrefab(prefabs.transform)));
        var holder = new GameObject("Enemy Director");
        holder.SetActive(false);
        level.Director = holder.AddComponent<EnemyDirector>();
        level.Director.enemiesDifficulty3.Add(level.Robe);
        return level;
    }

    /// <summary>A player with camera, flashlight, health and tumble; the first one is the local player.</summary>
    public static PlayerAvatar AddPlayer(string name, Vector3 at, int viewId)
    {
        var go = new GameObject(name) { tag = "Player" };
        go.transform.position = at;
        var p = go.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.photonView = go.AddComponent<PhotonView>();
        p.photonView.ViewID = viewId;
        p.playerHealth = go.AddComponent<PlayerHealth>();
        p.playerHealth.playerAvatar = p;
        p.tumble = go.AddComponent<PlayerTumble>();
        p.tumble.playerAvatar = p;
        go.AddComponent<PhysGrabber>().playerAvatar = p;
        var cam = new GameObject("Camera") { tag = "MainCamera" };
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        p.localCamera = cam.AddComponent<Camera>();
        p.localCamera.enabled = !PlayerAvatar.instance;
        p.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        p.PlayerVisionTarget.VisionTransform = cam.transform;
        var torch = new GameObject("Flashlight");
        torch.transform.SetParent(cam.transform, false);
        p.flashlightController = torch.AddComponent<FlashlightController>();
        p.flashlightController.spotlight = torch.AddComponent<Light>();
        p.flashlightController.spotlight.type = LightType.Spot;
        p.flashlightController.spotlight.range = 15f;
        p.flashlightController.spotlight.spotAngle = 50f;
        if (GameDirector.instance) GameDirector.instance.PlayerList.Add(p);
        return p;
    }

    /// <summary>Host: turns the player's camera to look at a point.</summary>
    public static void LookAt(PlayerAvatar p, Vector3 point)
    {
        var cam = p.localCamera.transform;
        cam.rotation = Quaternion.LookRotation(point - cam.position);
    }

    static Transform Box(string name, Transform parent, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.AddComponent<BoxCollider>().size = size;
        return go.transform;
    }

    // The Robe: parent, an enable object holding the enemy and its rigidbody body, as the mod expects.
    static GameObject RobePrefab(Transform under)
    {
        var root = new GameObject("Enemy - Robe");
        root.transform.SetParent(under, false);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Robe";
        parent.difficulty = EnemyParent.Difficulty.Difficulty3;
        parent.SpawnedTimeMin = parent.SpawnedTimeMax = 240f;
        parent.DespawnedTimeMin = parent.DespawnedTimeMax = 60f;
        parent.EnableObject = new GameObject("Enable");
        parent.EnableObject.transform.SetParent(root.transform, false);

        var e = new GameObject("Enemy");
        e.transform.SetParent(parent.EnableObject.transform, false);
        var enemy = parent.Enemy = e.AddComponent<Enemy>();
        enemy.EnemyParent = parent;
        e.AddComponent<EnemyStateSpawn>();
        e.AddComponent<EnemyVision>();
        e.AddComponent<EnemyStateInvestigate>();
        enemy.Health = e.AddComponent<EnemyHealth>();
        enemy.Health.health = 200;
        enemy.Health.impactMediumDamage = 20;
        enemy.NavMeshAgent = e.AddComponent<EnemyNavMeshAgent>();
        e.AddComponent<PhotonView>().ViewID = 100;
        e.AddComponent<EnemyRobe>();

        var body = new GameObject("Rigidbody");
        body.transform.SetParent(parent.EnableObject.transform, false);
        var erb = enemy.Rigidbody = body.AddComponent<EnemyRigidbody>();
        erb.enemy = enemy;
        erb.rb = body.AddComponent<Rigidbody>();
        erb.physGrabObject = body.AddComponent<PhysGrabObject>();
        body.AddComponent<Animator>();
        body.AddComponent<Light>();
        var mixer = new AudioMixerGroup { name = "Sound Effects" };
        body.AddComponent<AudioSource>().outputAudioMixerGroup = mixer;
        var grab = Box("Collider", body.transform, new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.8f)).gameObject;
        grab.layer = LayerMask.NameToLayer("PhysGrabObject");
        grab.tag = "Phys Grab Object";
        grab.GetComponent<BoxCollider>().sharedMaterial = new PhysicsMaterial { name = "Enemy Grip" };
        grab.AddComponent<PhysGrabObjectCollider>();
        var touch = new GameObject("Player Collision") { layer = LayerMask.NameToLayer("PlayerOnlyCollision") };
        touch.transform.SetParent(body.transform, false);
        erb.playerCollision = touch.AddComponent<CapsuleCollider>();
        erb.playerCollision.isTrigger = true;
        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(body.transform, false);
        mesh.AddComponent<MeshFilter>();
        // Unity has no Shader.Register, and its Shader.Find gives null for a shader that is not in
        // the build, so this fallback works only with this stub's Shader.
        var shader = Shader.Find("Hurtable/Hurtable") ?? Shader.Register("Hurtable/Hurtable", "_AlbedoTexture", "_AlbedoColor",
            "_EmissionColor", "_EmissionTexture", "_NormalTexture", "_NormalStrength", "_Smoothness", "_FresnelAmount",
            "_FresnelColor", "_ColorOverlay", "_ColorOverlayAmount");
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = "Robe" };
        enemy.Health.meshParent = mesh.transform;
        return root;
    }
}
