/*
 * Runs one networked enemy. The master client, or the game in single player, runs a state machine
 * each frame. It turns looks, hurts and grabs into a list of targets and moves through calm, rage,
 * chase, attack, crawl and recovery states, sending each state change and the target ids to the
 * other clients by RPC. Every client runs the look check for its own local player, plays
 * animation, voice and music from the state it holds, and reports sightings to the master.
 * LateUpdate places the model in code each frame: it scales the arms and opens the jaw, sets him
 * on the highest floor under him using the lowest point of a baked pose, and tips him over and
 * slides him forward while he crawls. The host's Crawl state and UpdateCrawlPose share
 * crawlStopped, slide and retractTime, so strikes and the end of a crawl depend on the pose code
 * running in the same frames.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace ShyGuy
{
    /// <summary>
    /// Awake looks up the Enemy and PhotonView on the same object; HostLogic and the RPC senders
    /// use them without null checks, so both must be present.
    /// </summary>
    public class ShyGuyAI : MonoBehaviour
    {
        /// <summary>
        /// The master sets states through Set and sends them as ints, so clients decode them by
        /// member order.
        /// </summary>
        public enum State
        {
            Spawn,
            Idle,
            Roam,
            Sit,
            Rage,
            Chase,
            Attack,
            Calm,
            Stun,
            Despawn,
            Crawl,
            Cooldown,
            GetUp,
            Recover
        }

        // Arm bones whose authored offsets are multiplied by the arm-length setting,
        // re-measured after every write so nothing else can erase the scaling.
        static readonly string[] ArmSegments =
            ["Bone_012", "Bone_011", "Bone_023", "Bone_014", "Bone_013", "Bone_024"];
        /// <summary>
        /// Of the arm bones, only these two also have their scale multiplied; the others only have
        /// their positions stretched.
        /// </summary>
        static readonly string[] Hands = ["Bone_023", "Bone_024"];

        /// <summary>
        /// Per-bone record for PosePostProcess: the base fields hold the bone's last values not
        /// written by this code, the set fields hold the values it wrote, and has marks that a base
        /// has been captured at least once.
        /// </summary>
        class PoseFix
        {
            public Transform t;
            public Vector3 basePos, setPos, baseScale, setScale;
            public Quaternion baseRot, setRot;
            public bool has;
        }

        public Transform model;
        public Transform head;
        public Animation anim;
        public AudioSource voice;
        public AudioSource sting;
        public AudioSource music;
        /// <summary>
        /// Height of the model origin above the floor when standing; it blends down to 0.3 m as he
        /// goes prone and also bounds the baked bottom offset.
        /// </summary>
        public float footLift;
        /// <summary>
        /// Divisor in FitHeight that turns a wanted height in metres into a uniform model scale;
        /// zero or less turns sizing off, as does a non-positive restHeight.
        /// </summary>
        public float poseHeightPerScale;
        public float restHeight;
        public Vector3 centerLocal;

        // Stride of the walk and run cycles per unit of model scale.
        public float runStride;
        public float walkStride;

        // Baked to find the lowest point of the pose he is in.
        public SkinnedMeshRenderer skin;
        /// <summary>
        /// Vertical distance from the model origin down to the lowest baked vertex, negative when
        /// that vertex is below the origin; NaN forces a fresh bake, which FitHeight sets after
        /// rescaling.
        /// </summary>
        float bottomOffset = float.NaN;
        // Baking the pose is costly, so the lowest point is sampled ten times a second
        // (every frame while he is down), and the smoothed value is what he is put down on.
        float nextBake;
        /// <summary>
        /// The vertex list and the mesh are reused, so repeated bakes don't allocate new ones.
        /// </summary>
        readonly List<Vector3> bakedVerts = new List<Vector3>();
        Mesh baked;

        Enemy enemy;
        PhotonView photonView;

        /// <summary>
        /// In this class only Set on the host, OnSpawn and ShyGuy_StateRPC on clients change it;
        /// previous is read by the Rage animation and voice to choose how rage starts.
        /// </summary>
        public State state = State.Spawn;
        State previous = State.Spawn;
        /// <summary>
        /// Counter reset to zero by Set; some states count it down from a duration set on entry,
        /// while Crawl, Attack and Recover count it up.
        /// </summary>
        float stateTimer;

        /// <summary>
        /// RotationLogic uses this spring to turn the root towards rotationTarget.
        /// </summary>
        readonly SpringQuaternion rotationSpring = new() { damping = 0.6f, speed = 8f };
        Quaternion rotationTarget = Quaternion.identity;
        Vector3 destination;
        Vector3 cooldownSpot;

        /// <summary>
        /// Starts true so the first Spawn tick runs its entry step; Set raises it again and Impulse
        /// consumes it.
        /// </summary>
        bool stateImpulse = true;
        /// <summary>
        /// Seconds of rage still owed, carried across a stun or set by a hurt; any value at or
        /// below zero means none.
        /// </summary>
        float rageRemaining = -1f;

        /// <summary>
        /// Host-side list of the players he is after; targetIds mirrors it as view ids on every
        /// client, filled by SendTargets on the host and by ShyGuy_TargetsRPC elsewhere.
        /// </summary>
        readonly List<PlayerAvatar> targets = [];
        readonly HashSet<int> targetIds = [];
        /// <summary>
        /// The host's chosen target: refreshed to the nearest target on each Chase tick and kept
        /// through Attack, Crawl and Recover.
        /// </summary>
        PlayerAvatar current;
        /// <summary>
        /// Both start at an out-of-range value, so the first Animate and Sounds calls always see a
        /// state change.
        /// </summary>
        State animState = (State)(-1);
        State soundState = (State)(-1);

        float seenFor;
        /// <summary>
        /// Local look progress; reaching 1 reports a sighting, at most once per second through
        /// nextReport.
        /// </summary>
        float lookMeter;
        float nextReport;

        /// <summary>
        /// -100 marks no pending hurt; OnHurt stamps the time here and HandleHurtAggro resolves and
        /// clears it.
        /// </summary>
        float hurtAt = -100f;
        /// <summary>
        /// The last player who threw something at him and the last one who held him, each with a
        /// time, used to decide who caused a hurt.
        /// </summary>
        PlayerAvatar objectAttacker;
        float objectAttackerAt = -100f;
        PlayerAvatar lastGrabber;
        float lastGrabbedAt = -100f;
        /// <summary>
        /// Recovery seconds still to wait in Recover once the knocked player has stopped tumbling.
        /// </summary>
        float recoverHeadStart;

        /// <summary>
        /// Preallocated raycast buffers; sightHits is shared by SightBlocked, WallAhead and
        /// CrawlReach, and each reads its hits before the next cast.
        /// </summary>
        readonly RaycastHit[] floorHits = new RaycastHit[8];
        readonly RaycastHit[] sightHits = new RaycastHit[16];
        /// <summary>
        /// Smoothed floor height under him; NaN until LateUpdate first finds a floor, so Feet and
        /// CanReach use the model's own height until then.
        /// </summary>
        float floorY = float.NaN;

        // Procedural low crawl: tips over forwards, then slides along the floor towards the player.
        const float CrawlDrop = 0.7f;
        /// <summary>
        /// Slide speed in metres per second; the Crawl state also compares the head-to-player
        /// distance against this value, 1.4 m.
        /// </summary>
        const float CrawlSpeed = 1.4f;
        /// <summary>
        /// Minimum seconds a retract lasts, the margin in metres CrawlReach keeps from cover, and
        /// the seconds Attack waits after its target dies.
        /// </summary>
        const float CrawlRetract = 1.2f;
        /// <summary>
        /// Default flat reach for CanReach, and the distance CrawlReach stops short of the player.
        /// </summary>
        const float AttackRange = 1.7f;
        // Furthest he slides forward in one crawl.
        const float MaxCrawl = 3f;
        /// <summary>
        /// How far this crawl may slide: chosen by the host with CrawlReach and sent to clients in
        /// ShyGuy_CrawlRPC. crawlTime counts up from the start of the crawl.
        /// </summary>
        float crawlDistance;
        float crawlTime;
        // Blends the pose back to upright while he is held or tipped over.
        float physBlend;

        /// <summary>
        /// Model local position from the last frame with no physical blend; it is held while he is
        /// grabbed or tipped over.
        /// </summary>
        Vector3 uprightLocalPos;
        bool uprightSaved;

        // The model's authored arm length, captured per bone so the arm setting always
        // applies to the authored length.
        readonly List<PoseFix> armFixes = [];
        /// <summary>
        /// Stays null when the model has no bone named lowerjaw, and then the jaw step is skipped.
        /// </summary>
        PoseFix jawFix;
        /// <summary>
        /// Bones are looked up once, on the first LateUpdate.
        /// </summary>
        bool poseInit;
        float jawOpen; // 0 closed .. 1 open, eased toward what he's doing

        // The hips, to keep his centre of mass over the ground (see LateUpdate).
        Transform pelvis;
        /// <summary>
        /// Smoothed horizontal hip offset in body space; hipSet marks it as set, so the first frame
        /// takes the measured value directly.
        /// </summary>
        Vector3 hipLocal;
        bool hipSet;

        /// <summary>
        /// 0 standing to 1 fully laid down, eased over CrawlDrop seconds.
        /// </summary>
        float prone;
        /// <summary>
        /// Metres slid forward along the body's forward axis.
        /// </summary>
        float slide;
        /// <summary>
        /// The pose code sets crawlStopped and the host's Crawl state reads it; crawlRetracting is
        /// set by StartRetract or its RPC.
        /// </summary>
        bool crawlStopped, crawlRetracting;
        float retractTime;
        /// <summary>
        /// Seconds until the next strike in Attack and Crawl.
        /// </summary>
        float hitTimer;
        /// <summary>
        /// Seconds the Attack target has spent outside the wider 2.4 m reach.
        /// </summary>
        float outOfReach;

        // The model's local position before any crawl offset, captured once.
        Vector3 modelHome;
        bool homeSet;

        // Level doors, measured once per level; 0 means none were found.
        static int doorLevelId;
        /// <summary>
        /// Static, so all instances in the same level share one measurement.
        /// </summary>
        static float doorHeight;

        // -------------------------------------------------------------------------
        // Lifecycle
        // -------------------------------------------------------------------------
        void Awake()
        {
            // The event listeners are added once here; the hooks check for themselves whether they
            // run on the host.
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();

            var stateSpawn = GetComponent<EnemyStateSpawn>();
            if (stateSpawn)
                stateSpawn.OnSpawn.AddListener(OnSpawn);

            var health = GetComponent<EnemyHealth>();
            if (health)
            {
                health.onDeath.AddListener(OnDeath);
                health.onHurt.AddListener(OnHurt);
                health.onObjectHurt.AddListener(OnObjectHurt);
            }
        }

        void OnEnable()
        {
            // The RPC component cache is refreshed so the RPCs below are found.
            if (photonView)
                photonView.RefreshRpcMonoBehaviourCache();
            // Sizing runs every time he is enabled, and DoorHeight measures again when the level
            // generator instance has changed.
            FitHeight();

            // Look progress starts over each time he is enabled.
            lookMeter = 0f;
            ApplyBodyPhysics();
        }

        void Start()
        {
            // Called in Start as well as OnEnable; each call returns without effect until the
            // game's rigidbody can be found.
            ApplyBodyPhysics();
            AddHurtFlash();
        }

        // Lets the game's hurt flash tint his own materials red.
        void AddHurtFlash()
        {
            // Each skinned material that has the overlay property is added to the health
            // component's list once, set to red with an amount of zero; materials already listed
            // are skipped.
            var health = GetComponent<EnemyHealth>();
            if (!health || health.instancedMaterials == null) return;

            int overlay = Shader.PropertyToID("_ColorOverlay");
            int overlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
            // Searches the health component's mesh parent if set, otherwise the model, otherwise
            // this object.
            Transform root = health.meshParent ? health.meshParent : model ? model : transform;
            foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (var mat in renderer.materials)
                {
                    if (mat && mat.HasProperty(overlay) && !health.instancedMaterials.Contains(mat))
                    {
                        mat.SetColor(overlay, Color.red);
                        mat.SetFloat(overlayAmount, 0f);
                        health.instancedMaterials.Add(mat);
                    }
                }
            }
        }

        // -------------------------------------------------------------------------
        // Decision making (master client / single player decides for everyone)
        // -------------------------------------------------------------------------
        void FixedUpdate()
        {
            // Only the master or single player corrects the body. It also returns while any player
            // holds him and for 1.5 s after release, because HandleHurtAggro updates lastGrabbedAt
            // on every host tick while he is held.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !enemy || !enemy.Rigidbody || !enemy.Rigidbody.rb)
                return;
            var er = enemy.Rigidbody;
            var rb = er.rb;

            // Leave him alone while he is held or was just let go.
            if (er.physGrabObject && er.physGrabObject.playerGrabbing.Count > 0 ||
                Time.time - lastGrabbedAt < 1.5f)
                return;

            // Damp tipping spin, and turning while stunned.
            var angVel = rb.angularVelocity;
            // Pitch and roll spin keep 20% of their speed each fixed step; yaw spin is halved only
            // while stunned.
            rb.angularVelocity = new Vector3(angVel.x * 0.2f, enemy.IsStunned() ? angVel.y * 0.5f : angVel.y, angVel.z * 0.2f);

            // Ease him back upright, keeping his facing (yaw).
            var uprightRot = Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f);
            // Each fixed step removes a quarter of the remaining tilt, so 40 degrees becomes 30,
            // then 22.5; within 1 degree of upright it stops adjusting.
            if (Quaternion.Angle(rb.rotation, uprightRot) > 1f)
                rb.MoveRotation(Quaternion.Slerp(rb.rotation, uprightRot, 0.25f));
        }

        void Update()
        {
            // Only the master decides; every client, the host included, runs the look check for
            // its own player and plays animation and sound from the state it holds.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                HostLogic();

            LocalLookCheck();
            Animate();
            Sounds();
        }

        // -------------------------------------------------------------------------
        // Look at him to make him cry (everyone's own device knows what it's looking at)
        // -------------------------------------------------------------------------
        // How close to the middle of the view a point is: 1 at the centre, 0 at the edge,
        // -1 off screen or behind. Without a main camera a 45 degree cone is used instead.
        static float ScreenCentre(Transform cam, Vector3 point)
        {
            // The result uses the larger of the horizontal and vertical offsets from the middle:
            // viewport (0.75, 0.5) gives 1 - 0.25 * 2 = 0.5. cam is used only in the angle
            // fallback, where 22.5 degrees off centre also gives 0.5.
            var main = Camera.main;
            if (main)
            {
                var vp = main.WorldToViewportPoint(point);
                if (vp.z <= 0f || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f)
                    return -1f;
                return 1f - Mathf.Max(Mathf.Abs(vp.x - 0.5f), Mathf.Abs(vp.y - 0.5f)) * 2f;
            }
            float angle = Vector3.Angle(cam.forward, point - cam.position);
            return angle > 45f ? -1f : 1f - angle / 45f;
        }

        static Light[] lamps = [];
        static float lampsAt = -100f;
        float litUntil, unlitUntil;

        // Whether his face is lit: by the viewer's own flashlight, or by any point or spot
        // light that reaches it with enough strength and nothing in the way.
        bool FaceLit(PlayerAvatar viewer, Vector3 face)
        {
            // The viewer's own flashlight counts when its spotlight is on and the face is within
            // its range and inside half its spot angle; this check is not cached.
            var torch = viewer.flashlightController;
            if (torch && torch.LightActive && torch.spotlight && torch.spotlight.enabled)
            {
                var lt = torch.spotlight.transform;
                Vector3 tv = face - lt.position;
                if (tv.magnitude < torch.spotlight.range && Vector3.Angle(lt.forward, tv) < torch.spotlight.spotAngle * 0.5f)
                    return true;
            }

            // Results are held briefly so the lamp search doesn't run every frame.
            if (Time.time < litUntil) return true;
            if (Time.time < unlitUntil) return false;
            // The light list is static and shared by all instances, and it is rebuilt at most
            // every 3 s, so lights that appear in between are not seen until the next rebuild.
            if (Time.time - lampsAt > 3f)
            {
                lamps = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                lampsAt = Time.time;
            }
            foreach (var lamp in lamps)
            {
                if (!lamp || !lamp.isActiveAndEnabled || lamp.intensity < 0.05f) continue;
                if (lamp.type != LightType.Point && lamp.type != LightType.Spot) continue;
                // The viewer's flashlight was already tested above with its own cone rule.
                if (torch && lamp == torch.spotlight) continue;
                Vector3 lv = face - lamp.transform.position;
                float d = lv.magnitude;
                if (d > lamp.range) continue;
                if (lamp.type == LightType.Spot && Vector3.Angle(lamp.transform.forward, lv) > lamp.spotAngle * 0.5f) continue;
                // Strength falls off with the square of distance: a lamp of intensity 1 at half
                // its range gives 1 * 0.5 * 0.5 = 0.25 and passes the 0.12 bar, while at 70% of
                // its range it gives 0.09 and is skipped.
                float att = 1f - d / lamp.range;
                if (lamp.intensity * att * att < 0.12f) continue;
                // The ray is cast from the lamp to his face; any scenery in between blocks it.
                if (SightBlocked(lamp.transform.position, face, null)) continue;
                // A lit result is held for 0.5 s and an unlit one for 0.3 s; both are stored per
                // instance, not per viewer.
                litUntil = Time.time + 0.5f;
                return true;
            }
            unlitUntil = Time.time + 0.3f;
            return false;
        }

        /// <summary>
        /// Casts along the game's vision-obstruction layers and ignores triggers. Hits on his own
        /// enemy hierarchy, on the viewer and on anything belonging to a player are skipped, and
        /// any other hit counts, whatever its order. viewer may be null.
        /// </summary>
        bool SightBlocked(Vector3 from, Vector3 to, PlayerAvatar viewer)
        {
            Vector3 dir = to - from;
            int hits = Physics.RaycastNonAlloc(from, dir.normalized, sightHits, dir.magnitude,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var t = sightHits[i].transform;
                if (!t || t.IsChildOf(enemy.EnemyParent.transform)) continue;
                if (viewer && t.IsChildOf(viewer.transform)) continue;
                if (t.CompareTag("Player") || t.GetComponentInParent<PlayerTumble>() || t.GetComponentInParent<PlayerAvatar>())
                    continue;
                return true;
            }
            return false;
        }

        // -------------------------------------------------------------------------
        // Body physics: centre of mass at the origin and the fixed inertia of an
        // upright cylinder, so he isn't easily tipped over.
        // -------------------------------------------------------------------------
        void ApplyBodyPhysics()
        {
            // The Rigidbody is fetched from the game's rigidbody wrapper object, not from this
            // object.
            var rb = enemy && enemy.Rigidbody ? enemy.Rigidbody.GetComponent<Rigidbody>() : null;
            if (!rb) return;

            // Mass is floored at 0.1, so the tensor never becomes zero.
            float m = Mathf.Max(0.1f, rb.mass);
            float r = 0.45f, len = 2.0f;
            rb.automaticCenterOfMass = false;
            rb.centerOfMass = Vector3.zero;
            rb.automaticInertiaTensor = false;
            rb.inertiaTensorRotation = Quaternion.identity;
            // Solid-cylinder formulas for a body 0.45 m in radius and 2 m tall, standing along y.
            // With mass 1, the tipping axes get (3 * 0.2025 + 4) / 12 ≈ 0.384 and the spin axis
            // gets 0.5 * 0.2025 ≈ 0.101, so tipping resists far more than turning.
            rb.inertiaTensor = new Vector3(
                m * (3f * r * r + len * len) / 12f,
                0.5f * m * r * r,
                m * (3f * r * r + len * len) / 12f);
        }

        // -------------------------------------------------------------------------
        // Size him to the level: to its doors, unless the Size setting overrides it.
        // -------------------------------------------------------------------------
        void FitHeight()
        {
            // Without a model, a positive poseHeightPerScale and a positive restHeight, the
            // authored scale is left as it is.
            if (!model || poseHeightPerScale <= 0f || restHeight <= 0f) return;

            float want;
            if (Plugin.Size.Value > 0f)
            {
                // Relative to the height he was designed at.
                want = ShyBuilder.OriginalHeight * Plugin.Size.Value / Mathf.Max(0.01f, restHeight);
            }
            else
            {
                float door = DoorHeight();
                // Door mode aims at 96% of the median door height, or at 2.6 m when no doors were
                // found: a 2.5 m door gives 2.4 m, which is divided by poseHeightPerScale to get
                // the scale.
                want = (door > 0f ? door * 0.96f : 2.6f) / poseHeightPerScale;
            }
            model.localScale = Vector3.one * want;

            bottomOffset = float.NaN; // re-sample the lowest point at the new scale
        }

        // The median height of the level's hinged doors, measured once per level and
        // filtered to door-like sizes. 0 = none found.
        static float DoorHeight()
        {
            // A missing level generator gives id 0. The cache answers only when a positive height
            // was stored, so a level without doors is searched again on each call.
            int level = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (level == doorLevelId && doorHeight > 0f)
                return doorHeight;

            var heights = new List<float>();
            foreach (var hinge in Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
            {
                Bounds b = default;
                bool any = false;
                // The bounds of each hinge's solid colliders, inactive ones included, are merged
                // into one box.
                foreach (var c in hinge.GetComponentsInChildren<Collider>(true))
                {
                    if (c.isTrigger) continue;
                    if (!any) { b = c.bounds; any = true; }
                    else b.Encapsulate(c.bounds);
                }
                if (!any) continue;
                Vector3 s = b.size;
                // A doorway's height and width (not a thin post or a low hatch).
                if (s.y > 1.7f && s.y < 4f && Mathf.Max(s.x, s.z) > 0.6f)
                    heights.Add(s.y);
            }

            doorLevelId = level;
            if (heights.Count == 0) return doorHeight = 0f;

            heights.Sort();
            // With an even count the upper middle is taken: heights 2.0, 2.2, 2.4 and 3.0 give
            // index 2, which is 2.4 m.
            doorHeight = heights[heights.Count / 2]; // the median
            Plugin.Log.LogDebug($"Doors in this level are {doorHeight:0.00} m tall ({heights.Count} measured); sizing the Shy Guy to fit.");
            return doorHeight;
        }

        // True while someone is holding him, or while he's tipped over.
        bool Physical()
        {
            var er = enemy ? enemy.Rigidbody : null;
            if (!er) return false;
            if (er.physGrabObject && er.physGrabObject.playerGrabbing.Count > 0) return true;
            // Tipped over means the rigidbody's up axis is more than 20 degrees from world up.
            return Vector3.Angle(er.transform.up, Vector3.up) > 20f;
        }

        void LateUpdate()
        {
            if (!model)
                return;

            // Arm and jaw bones are rewritten first, so the bake and the hip measurement below see
            // the scaled pose.
            PosePostProcess();
            var body = model.parent;

            // physBlend moves by 4 per second, so it takes 0.25 s to become fully physical or to
            // return; a crawl never counts as physical.
            physBlend = Mathf.MoveTowards(physBlend, Physical() && state != State.Crawl ? 1f : 0f, Time.deltaTime * 4f);
            if (physBlend >= 1f && uprightSaved)
            {
                // Held or tipped over: keep the last upright pose.
                model.localPosition = uprightLocalPos;
                model.localRotation = Quaternion.identity;
                return;
            }

            // The highest floor under him, ignoring himself and loose props.
            int nFloor = Physics.RaycastNonAlloc(body.position + Vector3.up * 0.5f, Vector3.down, floorHits, 4f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            // The floor ray starts half a metre above the body and runs 4 m down on the Default
            // layer only.
            float groundY = float.NegativeInfinity;
            for (int i = 0; i < nFloor; i++)
            {
                var c = floorHits[i].collider;
                if (!c || c.transform.IsChildOf(enemy.EnemyParent.transform) || c.GetComponentInParent<PhysGrabObject>())
                    continue;
                // The highest qualifying hit wins, so a step or ledge under him wins over the
                // floor below it.
                groundY = Mathf.Max(groundY, floorHits[i].point.y);
            }

            // With no floor found, the model keeps last frame's placement.
            if (float.IsNegativeInfinity(groundY)) return;

            // A change of more than 1.5 m, or the first floor found, is taken at once; smaller
            // changes ease in at 12 per second.
            floorY = float.IsNaN(floorY) || Mathf.Abs(floorY - groundY) > 1.5f ? groundY : Mathf.Lerp(floorY, groundY, Time.deltaTime * 12f);
            // The crawl pose is updated once the floor is known and before slide and prone are
            // read below.
            UpdateCrawlPose();

            // Put him on the floor at his home offset, slid forward while crawling and
            // pitched over by how prone he is.
            Vector3 targetPos = body.TransformPoint(modelHome) + body.forward * slide;
            // A first placement: the origin sits footLift above the floor when upright and 0.3 m
            // above it when fully prone. Its height is replaced below once a baked bottom is
            // known.
            model.position = new Vector3(targetPos.x, floorY + Mathf.Lerp(footLift, 0.3f, prone), targetPos.z);
            model.localRotation = Quaternion.Euler(CrawlPitch() * prone, 0f, 0f);

            // Centre his weight over the ground: work out where the hips sit relative to the
            // root in the pose he's in right now, and shift that same amount back, under him.
            if (pelvis)
            {
                // The hip offset is taken from the current animation frame and flattened to the
                // horizontal.
                Vector3 want = pelvis.position - body.position;
                want.y = 0f;
                Vector3 wantLocal = body.InverseTransformDirection(want);
                hipLocal = hipSet ? Vector3.Lerp(hipLocal, wantLocal, Time.deltaTime * 10f) : wantLocal;
                hipSet = true;
                // Only while he's upright.
                model.position -= body.TransformDirection(hipLocal) * (1f - prone);
            }

            // Lowest point of the pose he is actually in this frame (limbs included).
            if (skin)
            {
                // Besides the 0.1 s interval, a bake runs after any reset to NaN and every frame
                // while prone is above zero.
                if (Time.time >= nextBake || float.IsNaN(bottomOffset) || prone > 0f)
                {
                    nextBake = Time.time + 0.1f;
                    if (!baked)
                        baked = new Mesh { name = "Shy Guy Baked" };
                    skin.BakeMesh(baked);
                    baked.GetVertices(bakedVerts);
                    var toWorld = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                    float lowest = float.MaxValue;
                    // Only every third vertex is checked. The matrix applies the skin's position
                    // and rotation with unit scale.
                    for (int i = 0; i < bakedVerts.Count; i += 3)
                        lowest = Mathf.Min(lowest, toWorld.MultiplyPoint3x4(bakedVerts[i]).y);
                    if (lowest < float.MaxValue)
                    {
                        // The offset is clamped to the range from -footLift - 3 to 1. A jump of
                        // more than 0.6 m is taken at once; otherwise the value moves halfway, so
                        // a stored -0.1 and a new -0.3 give -0.2.
                        float offset = Mathf.Clamp(lowest - model.position.y, -footLift - 3f, 1f);
                        bottomOffset = float.IsNaN(bottomOffset) || Mathf.Abs(offset - bottomOffset) > 0.6f
                            ? offset : Mathf.Lerp(bottomOffset, offset, 0.5f);
                    }
                }

                if (!float.IsNaN(bottomOffset))
                {
                    float groundTarget = floorY;
                    if (prone > 0f)
                    {
                        // While prone, the ground may be lowered to his crawl target's height when
                        // that is below the floor found.
                        var crawlTarget = CrawlTarget();
                        if (crawlTarget)
                            groundTarget = Mathf.Min(groundTarget, crawlTarget.transform.position.y);
                    }
                    // Subtracting the offset puts the lowest sampled vertex on the ground.
                    float standY = groundTarget - bottomOffset;

                    // While crawling, the hips rest just above the floor.
                    float crawlY = standY;
                    if (prone > 0f && pelvis)
                    {
                        float haunchY = groundTarget + 0.22f;
                        // The origin is moved so that the pelvis, at its current height above the
                        // origin, ends 0.22 m over the ground, blended in by prone.
                        float wantLow = haunchY - (pelvis.position.y - model.position.y);
                        crawlY = Mathf.Lerp(standY, wantLow, prone);
                    }
                    model.position = new Vector3(model.position.x, crawlY, model.position.z);
                }
            }

            // Only frames with no physical blend save the upright pose, so it is never saved while
            // he is held or tipped over.
            if (physBlend <= 0f)
            {
                uprightLocalPos = model.localPosition;
                uprightSaved = true;
            }
            else if (uprightSaved)
            {
                // A partial blend eases the model towards the saved pose in proportion to
                // physBlend.
                model.localPosition = Vector3.Lerp(model.localPosition, uprightLocalPos, physBlend);
                model.localRotation = Quaternion.Slerp(model.localRotation, Quaternion.identity, physBlend);
            }
        }

        // Pose-in-code that runs last in the frame: scale the authored arms by the arm-length
        // setting, and ease the jaw open by what he's doing.
        void PosePostProcess()
        {
            if (!poseInit)
            {
                poseInit = true;
                // Bones are matched by name anywhere under the model, inactive ones included; each
                // match adds its own entry.
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                {
                    if (System.Array.IndexOf(ArmSegments, t.name) >= 0)
                        armFixes.Add(new PoseFix { t = t });
                    else if (t.name == "lowerjaw")
                        jawFix = new PoseFix { t = t };
                }
            }

            // The multiplier is applied to the base captured each frame, so with 1.5 a bone
            // animated at local (0, 0.3, 0) is placed at (0, 0.45, 0), and the stretch doesn't
            // build up from frame to frame.
            float boost = Plugin.ArmLength.Value;
            foreach (var f in armFixes)
            {
                Capture(f);
                f.setPos = f.basePos * boost;
                f.setScale = System.Array.IndexOf(Hands, f.t.name) >= 0 ? f.baseScale * boost : f.baseScale;
                f.t.localPosition = f.setPos;
                f.t.localScale = f.setScale;
                // The rotation is not changed; it is only recorded next to the written position
                // and scale.
                f.setRot = f.t.localRotation;
            }

            if (jawFix != null)
            {
                float want = state switch
                {
                    State.Rage or State.Chase or State.Attack or State.Crawl or State.Recover => 1f,
                    State.Stun => 0.6f,
                    State.Cooldown => 0.4f,
                    _ => 0f
                };
                // The jaw opens at 3 per second and closes at 1 per second: fully open from closed
                // in about 0.33 s, and back shut in 1 s.
                jawOpen = Mathf.MoveTowards(jawOpen, want, Time.deltaTime * (want > jawOpen ? 3f : 1f));

                Capture(jawFix);
                // A slight tremor while the jaw is wide open.
                float ripple = jawOpen > 0.5f ? Mathf.PerlinNoise(Time.time * 9f, 3.7f) * 6f : 0f;
                // Turns the jaw negatively about its local x axis by up to 42 degrees plus the
                // ripple, on top of the animated rotation captured this frame.
                jawFix.setRot = jawFix.baseRot * Quaternion.Euler(-(jawOpen * 42f + ripple), 0f, 0f);
                jawFix.t.localRotation = jawFix.setRot;

                // Only the jaw's rotation is ours; its position and scale are recorded as
                // written so Capture() doesn't treat them as changed by someone else.
                jawFix.setPos = jawFix.t.localPosition;
                jawFix.setScale = jawFix.t.localScale;
            }
        }

        static void Capture(PoseFix f)
        {
            var t = f.t;
            // The check is an exact comparison with the last written value. If the animation or
            // anything else set a different value since, that becomes the new base; if the bone
            // still holds the written value, the old base stays. The first call takes all three
            // values as the base.
            if (!f.has || t.localPosition != f.setPos) f.basePos = t.localPosition;
            if (!f.has || t.localRotation != f.setRot) f.baseRot = t.localRotation;
            if (!f.has || t.localScale != f.setScale) f.baseScale = t.localScale;
            f.has = true;
        }

        // Who he is crawling towards: the host's current target, elsewhere the nearest
        // networked target.
        PlayerAvatar CrawlTarget()
        {
            // Clients never set current in this code, so they pick the nearest player whose view
            // id is in targetIds. The result is null with no match or no GameDirector.
            if (current && SemiFunc.IsMasterClientOrSingleplayer())
                return current;
            PlayerAvatar best = null;
            float bestDist = float.MaxValue;
            if (GameDirector.instance)
                foreach (var p in GameDirector.instance.PlayerList)
                    if (p && targetIds.Contains(p.photonView.ViewID))
                    {
                        float d = Vector3.Distance(p.transform.position, transform.position);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = p;
                        }
                    }
            return best;
        }

        // Pitch that lays his pelvis-to-head line along the ground while crawling, smoothed.
        float pitchSmoothed = 70f;
        float CrawlPitch()
        {
            if (!pelvis)
            {
                // Found by name, not by hierarchy path.
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                    if (t.name == "pelvis") { pelvis = t; break; }
            }
            if (!pelvis || !head)
                return 70f;

            // Both points are measured in the model's own space, so the model's current pitch
            // doesn't feed back into the result. Upright, with the head straight above the pelvis,
            // toHead is (0, 1, 0) and the angle is 90 degrees.
            Vector3 toHead = model.InverseTransformPoint(head.position) - model.InverseTransformPoint(pelvis.position);
            // The angle is clamped to 15..95 degrees and eased at 6 per second; 70 is returned
            // until both bones exist.
            float want = Mathf.Clamp(Mathf.Atan2(toHead.y, toHead.z) * Mathf.Rad2Deg, 15f, 95f);
            pitchSmoothed = Mathf.Lerp(pitchSmoothed, want, Time.deltaTime * 6f);
            return pitchSmoothed;
        }

        void UpdateCrawlPose()
        {
            if (!homeSet)
            {
                // The first local position seen is kept as the standing offset; later frames add
                // slide on top of it.
                modelHome = model.localPosition;
                homeSet = true;
            }

            // This runs on every client from the state it holds, so each copy tips and slides by
            // itself.
            if (state == State.Crawl)
            {
                crawlTime += Time.deltaTime;
                // prone rises by 1 / 0.7 per second, so he lies flat about 0.7 s into the crawl.
                prone = Mathf.MoveTowards(prone, 1f, Time.deltaTime / CrawlDrop);

                if (crawlRetracting)
                {
                    retractTime += Time.deltaTime;
                    // A retract slides back at 1.5 times the crawl speed, 2.1 m/s, while
                    // retractTime counts up for the host's end check.
                    slide = Mathf.MoveTowards(slide, 0f, Time.deltaTime * CrawlSpeed * 1.5f);
                }
                else if (crawlTime > CrawlDrop)
                {
                    // Slides forward until his head is over the player, a wall is just ahead,
                    // or he has slid as far as one crawl goes.
                    var player = CrawlTarget();
                    bool reached = player && head && FlatDistance(head.position, player.transform.position) < 0.6f;
                    bool blocked = WallAhead();
                    // crawlStopped stays false while he slides and becomes true on the first frame
                    // the slide halts, whatever the reason; the host's Crawl state waits for it.
                    if (!reached && !blocked && slide < crawlDistance)
                    {
                        slide += Time.deltaTime * CrawlSpeed;
                        crawlStopped = false;
                    }
                    else
                        crawlStopped = true;
                }
            }
            else
            {
                // Outside a crawl every flag is reset and the body eases back: prone over 0.7 s
                // and slide at 3 m/s.
                crawlTime = 0f;
                crawlRetracting = false;
                retractTime = 0f;
                crawlStopped = false;
                prone = Mathf.MoveTowards(prone, 0f, Time.deltaTime / CrawlDrop);
                slide = Mathf.MoveTowards(slide, 0f, Time.deltaTime * 3f);
            }
        }

        // Something solid just ahead of him, a little above the floor.
        bool WallAhead()
        {
            if (!head || !model) return false;
            // Uses the body's flat forward. The ray starts 0.2 m behind the head's horizontal
            // position, 0.3 m above the feet, and runs 0.6 m, covering from 0.2 m behind to 0.4 m
            // in front of the head.
            Vector3 fwd = model.parent.forward;
            fwd.y = 0f;
            fwd.Normalize();

            Vector3 from = head.position;
            from.y = Feet().y + 0.3f;
            int hits = Physics.RaycastNonAlloc(from - fwd * 0.2f, fwd, sightHits, 0.6f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var t = sightHits[i].transform;
                if (!t || t.IsChildOf(enemy.EnemyParent.transform)) continue;
                // Grabbable props and players don't stop the slide.
                if (t.GetComponentInParent<PhysGrabObject>() || t.GetComponentInParent<PlayerAvatar>()) continue;
                return true;
            }
            return false;
        }

        // A crawling player under something, or behind something low and out of his reach.
        bool Hiding(PlayerAvatar p)
        {
            // Only a live player who is crawling and not tumbling can be hiding.
            if (!Alive(p) || !p.isCrawling || p.isTumbling) return false;
            // The game's own look-under test, with these parameters, decides the first case.
            if (SemiFunc.EnemyLookUnderCondition(enemy, 1f, 0.5f, p)) return true;

            // Behind a low barrier. Only when he can't reach: standing in plain sight must
            // never count as hiding.
            Vector3 mid = p.transform.position + Vector3.up * 0.25f;
            // The ray here goes straight up 1.3 m from 0.25 m above the player's position, so
            // something over them counts; they must also be within 4 m flat and out of his reach.
            return SightBlocked(mid, mid + Vector3.up * 1.3f, p)
                && FlatDistance(Feet(), p.transform.position) < 4f
                && !CanReach(p);
        }

        // How far the crawl goes: short of strike range, capped, and stopped short of any
        // cover in the way.
        float CrawlReach(PlayerAvatar p)
        {
            Vector3 from = Feet();
            Vector3 dir = p.transform.position - from;
            dir.y = 0f;
            float gap = dir.magnitude;
            // The reach stops at strike range short of the player and is capped at 3 m: a 4 m gap
            // gives 4 - 1.7 = 2.3 m.
            float reach = Mathf.Clamp(gap - AttackRange, 0f, MaxCrawl);
            // With the player right at his feet the direction can't be normalised, so no cover
            // check is made.
            if (gap > 0.01f)
            {
                dir /= gap;
                int cover = Physics.RaycastNonAlloc(from + Vector3.up * 0.3f, dir, sightHits,
                    reach + CrawlRetract, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cover; i++)
                {
                    var t = sightHits[i].transform;
                    if (!t || t.IsChildOf(enemy.EnemyParent.transform) || t.IsChildOf(p.transform)) continue;
                    if (t.GetComponentInParent<PhysGrabObject>()) continue;
                    // Any solid hit other than himself, the player and grabbable props caps the
                    // slide 1.2 m short of it: cover at 3.0 m turns 2.3 m into 1.8 m, and cover
                    // nearer than 1.2 m gives no slide at all.
                    reach = Mathf.Min(reach, Mathf.Max(0f, sightHits[i].distance - CrawlRetract));
                }
            }
            return reach;
        }

        // Horizontal distance.
        float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // Where his feet are: under the model, on the floor he's been set down on.
        Vector3 Feet()
        {
            // Height comes from floorY once LateUpdate has found a floor; before that it is the
            // model's or this object's own height.
            Vector3 feet = model ? model.position : transform.position;
            if (!float.IsNaN(floorY)) feet.y = floorY;
            return feet;
        }

        // One decision pass for the whole world.
        void HostLogic()
        {
            // Dead or disabled targets are dropped first, then any pending hurt is turned into a
            // target, so the checks below see the current list.
            PruneTargets();
            HandleHurtAggro();
            if (targets.Count > 0 && state != State.Despawn)
            {
                var spawn = enemy.EnemyParent;
                // While he has targets, the game's spawn timer is kept at 30 s or more, his stuck
                // count is cleared, and a game despawn is switched back to roaming unless a forced
                // leave is set.
                if (spawn.SpawnedTimer < 30f)
                    spawn.SpawnedTimer = 30f;
                enemy.StuckCount = 0;
                if (enemy.CurrentState == EnemyState.Despawn && !spawn.forceLeave)
                    enemy.CurrentState = EnemyState.Roaming;
            }

            if (enemy.IsStunned())
            {
                // A stun during rage keeps the rest of the rage, which stateTimer is counting
                // down, with at least 1.5 s, to resume afterwards.
                if (state == State.Rage)
                    rageRemaining = Mathf.Max(1.5f, stateTimer);
                Set(State.Stun);
            }
            else if (enemy.CurrentState == EnemyState.Despawn)
            {
                // Stun and despawn replace whatever state he was in before the switch below runs.
                Set(State.Despawn);
            }

            switch (state)
            {
                case State.Spawn:
                    // Each case's Impulse branch runs once, on the first tick after Set, because
                    // Set resets stateTimer and raises the impulse.
                    if (Impulse()) stateTimer = 2f;
                    if ((stateTimer -= Time.deltaTime) <= 0f) Set(State.Idle);
                    break;

                case State.Idle:
                    if (Impulse())
                    {
                        // Idle lasts 4 to 10 s. The countdown pauses while the game's spawn idle
                        // pause is active; at the end he sits 30% of the time and roams otherwise.
                        stateTimer = Random.Range(4f, 10f);
                        StopMoving();
                    }
                    if (!SemiFunc.EnemySpawnIdlePause())
                    {
                        if ((stateTimer -= Time.deltaTime) <= 0f)
                            Set(Random.value < 0.3f ? State.Sit : State.Roam);
                    }
                    break;

                case State.Roam:
                    if (Impulse())
                    {
                        stateTimer = 12f;
                        // A failed roam point goes straight back to Idle, which waits again before
                        // the next try.
                        if (!PickRoamPoint())
                        {
                            Set(State.Idle);
                            break;
                        }
                    }
                    // The destination and walk speed are set again on every tick.
                    enemy.NavMeshAgent.OverrideAgent(Plugin.WalkSpeed.Value, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
                    enemy.NavMeshAgent.SetDestination(destination);
                    // The time limit only runs down while he isn't moving.
                    if (enemy.Rigidbody.notMovingTimer > 1f) stateTimer -= Time.deltaTime;
                    // The 12 s limit drains only while notMovingTimer is above 1 s; arriving
                    // within 1.5 m also ends the roam.
                    if (stateTimer <= 0f || Vector3.Distance(transform.position, destination) < 1.5f)
                        Set(State.Idle);
                    break;

                case State.Sit:
                case State.Calm:
                    if (Impulse())
                    {
                        StopMoving();
                        // Calm lasts CalmSeconds and a plain sit 15 to 40 s; both end in GetUp.
                        stateTimer = state == State.Calm
                            ? Plugin.CalmSeconds.Value
                            : Random.Range(15f, 40f);
                    }
                    enemy.NavMeshAgent.Stop(0.2f);
                    if ((stateTimer -= Time.deltaTime) <= 0f) Set(State.GetUp);
                    break;

                case State.Cooldown:
                    if (Impulse())
                    {
                        StopMoving();
                        // Cooldown lasts CooldownSeconds and always leads to Calm, then GetUp and
                        // Roam.
                        stateTimer = Plugin.CooldownSeconds.Value;
                    }
                    enemy.NavMeshAgent.Stop(0.2f);
                    if ((stateTimer -= Time.deltaTime) <= 0f) Set(State.Calm);
                    break;

                case State.GetUp:
                    if (Impulse())
                    {
                        StopMoving();
                        // The wait matches the length of the getting-up clip when it exists,
                        // otherwise 3 s.
                        stateTimer = anim && anim["sit2end"] ? anim["sit2end"].length : 3f;
                    }
                    enemy.NavMeshAgent.Stop(0.2f);
                    if ((stateTimer -= Time.deltaTime) <= 0f) Set(State.Roam);
                    break;

                case State.Rage:
                    if (Impulse())
                    {
                        StopMoving();
                        // A rage left over from a stun or set by a hurt is used once and cleared;
                        // otherwise the configured duration applies.
                        stateTimer = rageRemaining > 0f ? rageRemaining : Plugin.RageSeconds.Value;
                        rageRemaining = -1f;
                    }
                    enemy.NavMeshAgent.Stop(0.2f);
                    // After rage he chases if anyone is still a target, otherwise he cools down.
                    if ((stateTimer -= Time.deltaTime) <= 0f)
                        Set(targets.Count > 0 ? State.Chase : State.Cooldown);
                    break;

                case State.Chase:
                    Impulse();
                    // The target is picked again on every tick, so the nearest one wins as
                    // positions change.
                    current = Nearest();
                    if (!current)
                    {
                        Set(State.Cooldown);
                        break;
                    }
                    float speed = Plugin.ChaseSpeed.Value;
                    // Both overrides are renewed on every tick of the chase.
                    enemy.NavMeshAgent.OverrideAgent(speed, 40f, 0.2f);
                    enemy.Rigidbody.OverrideFollowPosition(0.2f, speed * 1.6f, -1f);
                    if (Plugin.SmashDoors.Value)
                        enemy.SetChaseTimer(); // the game only breaks blocked doors while chasing

                    // Reach is tested before hiding, so a hiding player still in strike range is
                    // attacked directly.
                    if (CanReach(current))
                        Set(State.Attack);
                    else if (Hiding(current))
                    {
                        // Head for where they last stood on the navmesh, and crawl in once close
                        // (or once he's stuck nearby).
                        Vector3 dug = current.LastNavmeshPosition;
                        enemy.NavMeshAgent.SetDestination(dug);
                        float dist = FlatDistance(Feet(), dug);
                        if (dist < 1.3f || (dist < 2.5f && enemy.Rigidbody.notMovingTimer > 0.6f))
                        {
                            // The crawl length is fixed here and sent to all clients, the host
                            // included, so every copy slides the same distance.
                            crawlDistance = CrawlReach(current);
                            Set(State.Crawl);
                            if (SemiFunc.IsMultiplayer())
                                photonView.RPC("ShyGuy_CrawlRPC", RpcTarget.All, crawlDistance);
                        }
                    }
                    else
                    {
                        // Where they are, unless that is off the navmesh: then their last navmesh position.
                        Vector3 dest = current.transform.position;
                        // Their live position is used only while it is within 0.4 m flat and 0.5 m
                        // in height of their last navmesh position; farther away, the agent is
                        // given that navmesh position instead.
                        if (FlatDistance(dest, current.LastNavmeshPosition) > 0.4f ||
                            Mathf.Abs(dest.y - current.LastNavmeshPosition.y) > 0.5f)
                        {
                            dest = current.LastNavmeshPosition;
                        }
                        enemy.NavMeshAgent.SetDestination(dest);
                    }
                    break;

                case State.Crawl:
                    if (Impulse())
                    {
                        StopMoving();
                        stateTimer = 0f;
                        crawlRetracting = false;
                        retractTime = 0f;
                        hitTimer = 0f;
                    }
                    enemy.NavMeshAgent.Stop(0.2f);
                    // Crawl counts stateTimer up from entry.
                    stateTimer += Time.deltaTime;
                    // The strike check starts after the 0.7 s drop, once the slide has stopped, or
                    // in any case after about 3.1 s (3 / 1.4 + 1).
                    if (!crawlRetracting)
                    {
                        // Once the slide has stopped (or run long), strike while the crawling
                        // player is within reach of his head, otherwise pull back.
                        if (stateTimer >= CrawlDrop && (crawlStopped || stateTimer > MaxCrawl / CrawlSpeed + 1f))
                        {
                            // A strike needs the target alive, still crawling, not tumbling and
                            // within 1.4 m of his head flat, and only in the first 25 s. The first
                            // strike lands at once because hitTimer starts at 0; later ones come
                            // every HitInterval.
                            if (Alive(current) && current.isCrawling && !current.isTumbling && head
                                && FlatDistance(head.position, current.transform.position) < CrawlSpeed && stateTimer < 25f)
                            {
                                if ((hitTimer -= Time.deltaTime) <= 0f)
                                {
                                    Hit(current, true);
                                    hitTimer = Plugin.HitInterval.Value;
                                }
                            }
                            else
                            {
                                // Once any of these conditions fails he pulls back; StartRetract
                                // ignores repeated calls.
                                StartRetract();
                            }
                        }
                    }
                    else if (slide <= 0.01f && retractTime >= CrawlRetract)
                    {
                        // The crawl ends when the slide is back to about zero and at least 1.2 s
                        // of retract have passed, both advanced by the pose code; the target's
                        // position is kept for Cooldown to face.
                        if (current) cooldownSpot = current.transform.position;
                        if (current && !Alive(current)) RemoveTarget(current);

                        Set(targets.Count > 0 ? State.Chase : State.Cooldown);
                    }
                    break;

                case State.Attack:
                    if (Impulse())
                    {
                        StopMoving();
                        // The first swing comes 0.45 s after he reaches the target.
                        hitTimer = 0.45f;
                        outOfReach = 0f;
                    }
                    enemy.NavMeshAgent.Stop(0.2f);
                    if (!Alive(current))
                    {
                        // With the target dead, he counts up 1.2 s, then drops them and moves on.
                        if ((stateTimer += Time.deltaTime) > CrawlRetract)
                        {
                            if (current) cooldownSpot = current.transform.position;
                            RemoveTarget(current);
                            Set(targets.Count > 0 ? State.Chase : State.Cooldown);
                        }
                        break;
                    }
                    // Out-of-reach time uses the wider 2.4 m range and resets whenever the target
                    // is back in it; 0.4 s out of reach sends him back to Chase.
                    outOfReach = CanReach(current, 2.4f) ? 0f : outOfReach + Time.deltaTime;
                    if (outOfReach > 0.4f)
                    {
                        Set(State.Chase);
                    }
                    else if ((hitTimer -= Time.deltaTime) <= 0f)
                    {
                        hitTimer = Plugin.HitInterval.Value;
                        // Recover follows only a hit that knocked over a survivor while a recovery
                        // time is configured; otherwise he keeps swinging every HitInterval.
                        if (Hit(current) && Plugin.HitRecoverySeconds.Value > 0f)
                            Set(State.Recover); // only after a hit that knocked them over
                    }
                    break;

                case State.Recover:
                    if (Impulse())
                    {
                        StopMoving();
                        stateTimer = 0f;
                        // Waits for the player's tumble to end, then for the recovery time.
                        recoverHeadStart = Plugin.HitRecoverySeconds.Value;
                    }
                    enemy.NavMeshAgent.Stop(0.2f);
                    stateTimer += Time.deltaTime;
                    // Tumbling counts for at most the first 6 s of the state.
                    bool tumbling = Alive(current) && current.isTumbling && stateTimer < 6f;
                    // The head start drains only after 0.3 s and while the player isn't tumbling:
                    // with 2 s configured and a 1.5 s tumble, he leaves Recover at about 3.5 s.
                    if (!tumbling && stateTimer >= 0.3f)
                        recoverHeadStart -= Time.deltaTime;
                    if (!Alive(current) || (stateTimer >= 0.3f && !tumbling && recoverHeadStart <= 0f))
                        Set(targets.Count > 0 ? State.Chase : State.Cooldown);
                    break;

                case State.Stun:
                    if (Impulse()) StopMoving();
                    if (!enemy.IsStunned())
                    {
                        // A leftover rage resumes only if someone is still a target; otherwise it
                        // is dropped and he chases or idles.
                        if (rageRemaining > 0f && targets.Count > 0)
                            Set(State.Rage);
                        else
                        {
                            rageRemaining = -1f;
                            Set(targets.Count > 0 ? State.Chase : State.Idle);
                        }
                    }
                    break;

                case State.Despawn:
                    if (Impulse())
                    {
                        StopMoving();
                        // Targets are cleared and broadcast before the game despawns him, so
                        // clients no longer count themselves as targets.
                        targets.Clear();
                        SendTargets();
                        Plugin.Log.LogDebug("Shy Guy despawned (he will come back later).");
                        enemy.EnemyParent.Despawn();
                    }
                    break;
            }

            // Rotation is updated on every host tick, after the state is settled.
            RotationLogic();
        }

        bool Impulse()
        {
            // Returns true once per state entry and false on every later call in that state.
            if (!stateImpulse) return false;
            stateImpulse = false;
            return true;
        }

        void StopMoving()
        {
            enemy.NavMeshAgent.ResetPath();
            // Warping the agent to the body's position removes any lead the agent had.
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
        }

        bool PickRoamPoint()
        {
            // A level point 5 to 18 m away is preferred, otherwise any level point. The point is
            // shifted randomly by up to 3 m and snapped to the navmesh within 5 m, on all areas.
            var point = SemiFunc.LevelPointGet(transform.position, 5f, 18f)
                        ?? SemiFunc.LevelPointGet(transform.position, 0f, 999f);
            if (point && NavMesh.SamplePosition(point.transform.position + Random.insideUnitSphere * 3f, out var hit, 5f, -1))
            {
                destination = hit.position;
                return true;
            }
            return false;
        }

        void RotationLogic()
        {
            var direction = Vector3.zero;

            // He faces his target in the hostile states, the last target's position in Cooldown
            // (zero counts as unset), and otherwise his direction of travel; with none of these he
            // keeps his previous facing.
            if ((state == State.Chase || state == State.Attack || state == State.Crawl || state == State.Recover) && current)
                direction = current.transform.position - transform.position;
            else if (state == State.Cooldown && cooldownSpot != Vector3.zero)
                direction = cooldownSpot - transform.position;
            else if (enemy.NavMeshAgent.AgentVelocity.magnitude > 0.1f)
                direction = enemy.NavMeshAgent.AgentVelocity;

            direction.y = 0f;
            if (direction.sqrMagnitude > 0.01f)
                rotationTarget = Quaternion.LookRotation(direction);

            // The game's spring helper eases the root rotation on each tick.
            transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget);

            // The game's body turning rates are raised while chasing and lowered while roaming.
            enemy.Rigidbody.rotationSpeedIdle = state == State.Roam ? 1f : 2f;
            enemy.Rigidbody.rotationSpeedChase = state == State.Chase ? 4f : 2f;
        }

        /// <summary>
        /// Straight-line nearest target from the root; null when the list is empty.
        /// </summary>
        PlayerAvatar Nearest()
        {
            PlayerAvatar best = null;
            float bestDist = float.MaxValue;
            foreach (var p in targets)
            {
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best;
        }

        // Whether he can strike the player from where he stands: within range (a little
        // more when they're above him or crawling), within height limits, and with a clear
        // line from his chest to their head or body.
        bool CanReach(PlayerAvatar p, float range = AttackRange)
        {
            Vector3 origin = model ? model.position : transform.position;
            if (!float.IsNaN(floorY)) origin.y = floorY;
            Vector3 target = p.transform.position;
            Vector3 toPlayer = target - origin;
            toPlayer.y = 0f;

            float heightDiff = target.y - origin.y;
            bool above = heightDiff > 0.5f;
            bool crawler = p.isCrawling && !above;
            // The flat range grows by 1 m when they are more than 0.5 m above him, or by 0.8 m
            // when they crawl on his level: with the default 1.7 m that gives 2.7 m and 2.5 m.
            if (toPlayer.magnitude > range + (above ? 1f : crawler ? 0.8f : 0f)) return false;
            // Players more than 0.6 m below him or more than 2.6 m above him are out of reach.
            if (heightDiff < -0.6f) return false;
            if (heightDiff > 2.6f) return false;

            // The lines start 1.4 m above his feet, or 2.1 m for a player above him; a clear line
            // to the head or to 0.4 m above their feet is enough.
            Vector3 from = origin + Vector3.up * (above ? 2.1f : 1.4f);
            Vector3 head = p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform
                ? p.PlayerVisionTarget.VisionTransform.position
                : target + Vector3.up * 1.2f;
            if (!SightBlocked(from, head, p) || !SightBlocked(from, target + Vector3.up * 0.4f, p)) return true;

            // Blocked at that height: a target on the same floor can still be reached low
            // down when the way under the cover is clear.
            if (!above && heightDiff < 0.6f)
            {
                // Fallback on the same floor: a clear line from 0.45 m to 0.25 m above the ground
                // still counts.
                Vector3 low = origin + Vector3.up * 0.45f;
                return !SightBlocked(low, target + Vector3.up * 0.25f, p);
            }

            return false;
        }

        // Returns true when the player survived the hit and was knocked over.
        bool Hit(PlayerAvatar p, bool pull = false)
        {
            if (!p || !p.playerHealth) return false;
            // InstantKill deals 9999 damage, which replaces HitDamage.
            int damage = Plugin.InstantKill.Value ? 9999 : Plugin.HitDamage.Value;
            // Survival is judged from health before the hurt: 100 health against 40 damage
            // survives, 40 against 40 doesn't.
            bool survived = p.playerHealth.health > damage;
            p.playerHealth.HurtOther(damage, Vector3.zero, false, SemiFunc.EnemyGetIndex(enemy));
            // A pull is forced for crawl strikes, for crawling players and for players more than
            // 0.5 m above his feet.
            if (survived)
                Knock(p, pull || p.isCrawling || p.transform.position.y > Feet().y + 0.5f);

            // The other clients play the effects through the RPC; here they play locally.
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("ShyGuy_HitRPC", RpcTarget.Others);
            HitEffects();
            return survived && Plugin.KnockForce.Value > 0f;
        }

        // Swipe: flung away from him with a random sideways component.
        // Pull: dragged back towards him, kept lower.
        void Knock(PlayerAvatar p, bool pull)
        {
            float force = Plugin.KnockForce.Value;
            if (force <= 0f || !p.tumble) return;

            Vector3 away = p.transform.position - (model ? model.position : transform.position);
            away.y = 0f;
            // The flat direction from the model to the player, or his forward when the two
            // overlap.
            away = away.sqrMagnitude > 0.001f ? away.normalized : transform.forward;
            if (pull) away = -away;
            var lateral = Vector3.Cross(Vector3.up, away) * Random.Range(-0.5f, 0.5f);
            // A swipe straight along x with no sideways part gives (1, 0.9, 0), normalised to
            // about (0.74, 0.67, 0); a pull reverses x and lifts by only 0.3.
            var kick = (away + lateral + Vector3.up * (pull ? 0.3f : 0.9f)).normalized;

            // The tumble is started, held for 1.1 s, and given a force and a random spin, both
            // scaled by KnockForce.
            p.tumble.TumbleRequest(true, false);
            p.tumble.TumbleOverrideTime(1.1f);
            p.tumble.TumbleForce(kick * force);
            p.tumble.TumbleTorque(Random.onUnitSphere * force * 1.5f);
        }

        void HitEffects()
        {
            // Played on every client: locally in Hit and on the others through ShyGuy_HitRPC.
            if (sting && ShyAssets.Hit) sting.PlayOneShot(ShyAssets.Hit);
            if (GameDirector.instance && GameDirector.instance.CameraShake && model)
                GameDirector.instance.CameraShake.ShakeDistance(4f, 1f, 6f, model.position, 0.25f);
        }

        void StartRetract()
        {
            if (crawlRetracting) return;
            crawlRetracting = true;
            retractTime = 0f;
            // Clients learn of the retract by RPC; in single player the flag set here is enough.
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("ShyGuy_RetractRPC", RpcTarget.All);
        }

        /// <summary>
        /// Null, disabled and dead players all count as not alive.
        /// </summary>
        static bool Alive(PlayerAvatar p) => p && !p.isDisabled && !p.deadSet;

        void PruneTargets()
        {
            // Clients are updated only when something was removed.
            if (targets.RemoveAll(p => !Alive(p)) > 0)
                SendTargets();
        }

        void RemoveTarget(PlayerAvatar p)
        {
            if (targets.Remove(p))
                SendTargets();
        }

        // -------------------------------------------------------------------------
        // State replication (master owns it; everyone mirrors it for animation)
        // -------------------------------------------------------------------------
        void Set(State s)
        {
            // Only the master changes state, and setting the current state again does nothing, so
            // entry steps can't run twice.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || s == state) return;
            previous = state;
            state = s;
            stateImpulse = true;
            stateTimer = 0f;

            // The RPC goes to every client, the master included, with both the new and the
            // previous state.
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("ShyGuy_StateRPC", RpcTarget.All, (int)s, (int)previous);
        }

        void SendTargets()
        {
            // targetIds is rebuilt on the host too, so host code that reads ids, such as the look
            // check and music, sees the same set as the clients.
            targetIds.Clear();
            foreach (var p in targets) targetIds.Add(p.photonView.ViewID);
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("ShyGuy_TargetsRPC", RpcTarget.All, new List<int>(targetIds).ToArray());
        }

        // Someone saw (or hurt) him: they become a target, and a calm Shy Guy starts raging.
        void Seen(PlayerAvatar p, bool hurt = false)
        {
            // Duplicates and dead players are ignored, as is anyone seen during Spawn or Despawn.
            if (!Alive(p) || targets.Contains(p)) return;
            if (state == State.Despawn || state == State.Spawn) return;

            targets.Add(p);
            SendTargets();

            // A hurt while dazed or calm sets how long the rage lasts.
            if (hurt && rageRemaining <= 0f && (state == State.Stun || state == State.Idle ||
                                                state == State.Roam || state == State.Sit ||
                                                state == State.Calm || state == State.GetUp))
            {
                // Only a hurt in a passive or stunned state starts a timed rage, of at least 0.5
                // s, and only if no rage is pending.
                rageRemaining = Mathf.Max(0.5f, Plugin.HurtRageSeconds.Value);
            }

            // Cooldown goes straight back to Chase and the passive states start Rage; in Rage,
            // Chase, Attack, Crawl, Recover or Stun the player is only added.
            if (state == State.Cooldown)
                Set(State.Chase);
            else if (state == State.Idle || state == State.Roam || state == State.Sit ||
                     state == State.Calm || state == State.GetUp)
                Set(State.Rage);
        }

        // -------------------------------------------------------------------------
        // Game event hooks
        // -------------------------------------------------------------------------
        public void OnSpawn()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Targets from his last life are dropped and broadcast.
            targets.Clear();
            SendTargets();

            bool found = SemiFunc.EnemySpawn(enemy);
            float nearest = float.MaxValue;
            foreach (var player in GameDirector.instance.PlayerList)
                if (player) nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, transform.position));
            Plugin.Log.LogDebug($"Shy Guy spawned{(found ? "" : " (no spawn point found)")}, nearest player {nearest:0} m away.");

            // The state is forced to Despawn first, so Set(Spawn) is never a no-op, and previous
            // then reads Despawn.
            state = State.Despawn;
            Set(State.Spawn);
        }

        public void OnDeath()
        {
            // Every client plays the death sound; only the master despawns him.
            if (ShyAssets.Killed && model)
                AudioSource.PlayClipAtPoint(ShyAssets.Killed, model.position);

            if (SemiFunc.IsMasterClientOrSingleplayer())
                enemy.EnemyParent.Despawn();
        }

        // -------------------------------------------------------------------------
        // Look detection (any client may report its own looks)
        // -------------------------------------------------------------------------
        void LocalLookCheck()
        {
            var localPlayer = PlayerAvatar.instance;
            if (!localPlayer || !Alive(localPlayer) || !localPlayer.localCamera || !head)
            {
                seenFor = 0f;
                return;
            }
            // A player who is already a target, or any player during Spawn or Despawn, builds no
            // look progress.
            if (state == State.Despawn || state == State.Spawn || targetIds.Contains(localPlayer.photonView.ViewID))
            {
                seenFor = 0f;
                return;
            }

            var cam = localPlayer.localCamera.transform;
            // Aimed at the head.
            Vector3 aimAt = head.position;
            Vector3 toHead = aimAt - cam.position;
            float distance = toHead.magnitude;
            // On screen and within trigger distance.
            float screenCenter = ScreenCentre(cam, aimAt);
            // Being seen needs a distance under TriggerDistance and his head on screen.
            bool isSeen = distance < Plugin.TriggerDistance.Value && distance > 0.01f && screenCenter >= 0f;
            if (isSeen)
            {
                Vector3 facing = model.forward;
                facing.y = 0f;
                Vector3 toPlayer = -toHead;
                toPlayer.y = 0f;
                // A dot product above 0.25 means within about 75 degrees of where his face points,
                // measured flat.
                isSeen = Vector3.Dot(facing.normalized, toPlayer.normalized) > 0.25f; // his face points at them
            }
            // The line from the camera to his head must also be clear of scenery.
            if (isSeen)
                isSeen = !SightBlocked(cam.position, aimAt, localPlayer);
            // In the dark he only counts up close, or when his face is lit.
            if (isSeen && Plugin.NeedsLight.Value)
                isSeen = distance <= Plugin.DarkSightDistance.Value || FaceLit(localPlayer, aimAt);

            if (isSeen)
            {
                // Fastest at the centre of the screen, slower towards its edge, and up to
                // twice as slow at the trigger distance.
                float seenTime = Mathf.Lerp(Plugin.LookTimeEdge.Value, Plugin.LookTimeCentre.Value,
                    screenCenter);
                // Example: edge 2 s, centre 0.5 s and the head exactly in the centre give 0.5 s;
                // at half the trigger distance that becomes 0.75 s, so the meter fills in 0.75 s.
                seenTime *= Mathf.Lerp(1f, 2f, Mathf.Clamp01(distance /
                                                             Mathf.Max(1f, Plugin.TriggerDistance
                                                                 .Value))); // farther away, longer
                // The divisor is at least 0.05 s, so a zero setting still gives a finite step.
                lookMeter += Time.deltaTime / Mathf.Max(0.05f, seenTime);
            }
            else
            {
                // A full meter empties in about 2.9 s (1 / 0.35).
                lookMeter = Mathf.Max(0f, lookMeter - Time.deltaTime * 0.35f); // looking away fades, not abrupt
            }

            seenFor = lookMeter;
            // Reports repeat at most once a second while the meter stays full; the host records
            // the sighting directly, and a client asks the master with its view id.
            if (lookMeter >= 1f && Time.time > nextReport)
            {
                nextReport = Time.time + 1f;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    Seen(localPlayer);
                else
                    photonView.RPC("ShyGuy_SeenRPC", RpcTarget.MasterClient, localPlayer.photonView.ViewID);
            }
        }

        bool IAmTarget()
        {
            // Read on every client from the target ids it holds.
            var localPlayer = PlayerAvatar.instance;
            return localPlayer && targetIds.Contains(localPlayer.photonView.ViewID);
        }

        // -------------------------------------------------------------------------
        // Animation
        // -------------------------------------------------------------------------
        readonly List<string> seq = [];
        int seqIndex;
        WrapMode seqLastWrap;
        Vector3 lastModelPos;
        float speedSmoothed;

        void Animate()
        {
            if (!anim || !model) return;

            // How fast the model moves over the ground, smoothed.
            Vector3 pos = model.position;
            // Speed is measured from the model's movement, so crawl slides and floor snaps count
            // too; it is capped at 20 m/s and eased at 6 per second.
            float speed = (pos - lastModelPos).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            lastModelPos = pos;
            speedSmoothed = Mathf.Lerp(speedSmoothed, Mathf.Min(speed, 20f), Time.deltaTime * 6f);
            bool moving = speedSmoothed > 0.4f;

            // Clip sequences start only on a state change; Idle, Roam, Spawn and Despawn clear the
            // sequence and are animated further below.
            if (state != animState)
            {
                switch (state)
                {
                    case State.Sit:
                    case State.Calm:
                        // Coming out of a cooldown, the panic is ended before he sits.
                        if (animState == State.Cooldown)
                            Sequence(WrapMode.Loop, "panicend", "sit2start", "sit2");
                        else
                            Sequence(WrapMode.Loop, "sit2start", "sit2");
                        break;
                    case State.Cooldown:
                        Sequence(WrapMode.Loop, "attack1");
                        SetSpeed("attack1", 0.55f);
                        break;
                    case State.GetUp:
                        Sequence(WrapMode.ClampForever, "sit2end");
                        break;
                    case State.Rage:
                        // Rage after a stun goes straight to the loop; after sitting he gets up
                        // into it; otherwise the panic start plays first.
                        if (previous == State.Stun)
                            Sequence(WrapMode.PingPong, "panic");
                        else
                            Sequence(WrapMode.PingPong,
                                previous == State.Sit || previous == State.Calm
                                    ? "getup_panicstart"
                                    : "panicstart", "panic");
                        break;
                    case State.Chase:
                        if (animState == State.Rage)
                            Sequence(WrapMode.Loop, "attackrunstart", "attackrun");
                        else
                            Sequence(WrapMode.Loop, "attackrun");
                        break;
                    case State.Attack:
                        Sequence(WrapMode.Loop, "attackjump", "attack1");
                        SetSpeed("attackjump", 1.3f);
                        break;
                    case State.Stun:
                        Sequence(WrapMode.ClampForever, "teslagatehit");
                        break;
                    case State.Recover:
                        Sequence(WrapMode.PingPong, "panic");
                        SetSpeed("panic", 1.4f);
                        break;
                    case State.Crawl:
                        Sequence(WrapMode.Loop, "attackrun");
                        SetSpeed("attackrun", 0.55f);
                        break;
                    default:
                        seq.Clear();
                        break; // Idle/Roam/Spawn/Despawn are handled below
                }
                animState = state;
            }

            AdvanceSequence();

            // Set every frame, because Play resets the speed to 1 when the sequence reaches this
            // clip.
            if (state == State.Attack && anim["attack1"] != null && anim.IsPlaying("attack1"))
                anim["attack1"].speed = 1.6f;

            // The stun clip is held near its end with a slight breathing motion, because its
            // last frames turn him over.
            if (state == State.Stun && anim["teslagatehit"] != null && anim.IsPlaying("teslagatehit"))
            {
                var flinch = anim["teslagatehit"];
                // The clip plays forward until 45% of its length, is frozen there, and is then
                // held between 0.42 and 0.54 of its length with a tiny jitter, crossing that 0.12
                // range once per second in each direction.
                if (flinch.speed > 0f && flinch.normalizedTime >= 0.45f)
                    flinch.speed = 0f;
                if (flinch.speed == 0f)
                    flinch.normalizedTime = 0.42f
                                            + Mathf.PingPong(Time.time * 0.12f, 0.12f)
                                            + Random.Range(-0.004f, 0.004f);
            }

            // Walk or idle, with the walk cycle matched to his speed over the ground.
            if (state == State.Spawn || state == State.Idle || state == State.Roam)
            {
                string move = moving ? "walk2" : "idle2";
                // Crossfades only when the wanted clip isn't already playing.
                if (!anim.IsPlaying(move))
                    Play(move, 0.35f);
                if (moving)
                    anim["walk2"].speed = CycleSpeed("walk2", walkStride, Plugin.WalkSpeed.Value);
            }

            // Run cycle matched to his speed over the ground.
            if (state == State.Chase && anim.IsPlaying("attackrun"))
                anim["attackrun"].speed = CycleSpeed("attackrun", runStride, 6f);

            if (state == State.Rage || state == State.Chase || state == State.Crawl || state == State.Recover)
            {
                // Only the targeted local player gets the game's do-not-look effect while he is
                // hostile.
                if (IAmTarget())
                    SemiFunc.DoNotLookEffect(gameObject, true, true, true, true, true, true);
            }
        }

        void Sequence(WrapMode lastWrap, params string[] clips)
        {
            seq.Clear();
            // Clips missing from the Animation are skipped; an empty result plays nothing and
            // leaves the current clip running.
            foreach (var c in clips)
                if (anim[c] != null) seq.Add(c);
            seqIndex = 0;
            seqLastWrap = lastWrap;
            if (seq.Count > 0) StartStep();
        }

        void StartStep()
        {
            string clip = seq[seqIndex];
            // every step but the last plays once and holds; the last one gets the sequence's wrap mode
            anim[clip].wrapMode = seqIndex == seq.Count - 1 ? seqLastWrap : WrapMode.ClampForever;
            // The first step fades in over 0.25 s, later steps over 0.2 s.
            Play(clip, seqIndex == 0 ? 0.25f : 0.2f);
        }

        void AdvanceSequence()
        {
            // The last step is never advanced past; earlier steps move on at 97% of their length,
            // where ClampForever holds them.
            if (seq.Count == 0 || seqIndex >= seq.Count - 1) return;
            var cur = anim[seq[seqIndex]];
            if (cur != null && cur.normalizedTime >= 0.97f)
            {
                seqIndex++;
                StartStep();
            }
        }

        // One cycle has to cover one stride of ground, or his feet slide.
        float CycleSpeed(string clip, float stridePerScale, float fallbackSpeed)
        {
            // The stride scales with the model, so a bigger body covers more ground per cycle.
            float stride = stridePerScale * (model ? model.localScale.x : 1f);
            // Under a 0.2 m stride the rate is speed divided by the fallback speed, clamped to
            // 0.5..2; the run uses 6 m/s as its fallback.
            if (stride < 0.2f)
                return Mathf.Clamp(speedSmoothed / fallbackSpeed, 0.5f, 2f);
            float length = anim[clip] != null ? anim[clip].length : 1f;
            // Otherwise one clip length covers one stride: 2.5 m/s with a 1.2 s clip and a 1.5 m
            // stride gives 2.5 * 1.2 / 1.5 = 2.0, clamped to 0.3..3.
            return Mathf.Clamp(speedSmoothed * length / stride, 0.3f, 3f);
        }

        void SetSpeed(string clip, float speed)
        {
            if (anim[clip] != null) anim[clip].speed = speed;
        }

        void Play(string clip, float fade)
        {
            if (anim[clip] == null) return;
            // The speed is reset to 1 on every play, so a state's own speeds must be set after
            // this call.
            anim[clip].speed = 1f;
            anim.CrossFade(clip, fade);
        }

        // -------------------------------------------------------------------------
        // Audio
        // -------------------------------------------------------------------------
        void Sounds()
        {
            if (!voice) return;

            // Loading starts only while there is no crying clip and no load in progress.
            if (!ShyAssets.Crying && !ShyAssets.Loading) ShyAssets.LoadSounds(this);

            // A stun doesn't change the voice: whatever was playing continues, and soundState
            // keeps the state from before it.
            if (state != soundState && state != State.Stun)
            {
                AudioClip clip = null;
                bool loop = true;
                float maxDist = 30f;

                switch (state)
                {
                    case State.Spawn:
                    case State.Idle:
                    case State.Roam:
                    case State.Sit:
                    case State.Calm:
                    case State.GetUp:
                        clip = ShyAssets.Crying;
                        maxDist = Plugin.CryDistance.Value;
                        break;
                    case State.Rage:
                        // Rage starts with the one-shot transition unless it follows a stun.
                        if (previous != State.Stun && ShyAssets.DocileToRage)
                        {
                            clip = ShyAssets.DocileToRage;
                            loop = false;
                        }
                        else
                            clip = ShyAssets.RageLoop;
                        break;
                    case State.Chase:
                    case State.Attack:
                    case State.Crawl:
                    case State.Recover:
                        clip = ShyAssets.RageLoop;
                        break;
                    case State.Cooldown:
                        clip = ShyAssets.RageToDocile;
                        loop = false;
                        maxDist = 25f;
                        break;
                }

                voice.maxDistance = maxDist;
                // Full volume within the smaller of 6 m and 20% of the range: a 20 m crying range
                // gives 4 m.
                voice.minDistance = Mathf.Min(6f, maxDist * 0.2f);
                voice.volume = 1f;
                voice.loop = loop;
                // A clip that is already playing isn't restarted, so crying carries on unbroken
                // across the passive states.
                if (voice.clip != clip || !voice.isPlaying)
                {
                    voice.clip = clip;
                    if (clip)
                    {
                        voice.time = 0f;
                        voice.Play();
                    }
                    else
                        voice.Stop();
                }

                soundState = state;
            }

            // When the one-shot rage transition ends, the rage loop takes over.
            if (state == State.Rage && voice.clip == ShyAssets.DocileToRage && !voice.isPlaying && ShyAssets.RageLoop)
            {
                voice.clip = ShyAssets.RageLoop;
                voice.loop = true;
                voice.Play();
            }

            Music();
        }

        bool wasTarget;

        // Music for this player: a jumpscare on becoming a target, then the target's rage or
        // chase music; non-targets nearby hear their own version, fading with distance.
        void Music()
        {
            if (!music) return;

            bool amTarget = IAmTarget();
            // The jumpscare plays once, on the frame this player first becomes a target.
            if (amTarget && !wasTarget && ShyAssets.Jumpscare)
                music.PlayOneShot(ShyAssets.Jumpscare, 0.9f);
            wasTarget = amTarget;

            // A stun during rage still plays rage music, and a stun with targets but no pending
            // rage plays chase music.
            bool raging = state == State.Rage || (state == State.Stun && rageRemaining > 0f);
            bool chasing = state == State.Chase || state == State.Attack || state == State.Crawl || state == State.Recover
                           || (state == State.Stun && targetIds.Count > 0 && !raging);
            AudioClip want = null;
            float volume = 0f;
            if (raging || chasing)
            {
                if (amTarget)
                {
                    want = raging ? ShyAssets.EnragingTarget : ShyAssets.ChaseTarget;
                    volume = 0.8f;
                }
                else if (PlayerAvatar.instance && model)
                {
                    float d = Vector3.Distance(PlayerAvatar.instance.transform.position, model.position);
                    if (d < 25f)
                    {
                        want = raging ? ShyAssets.EnragingNonTarget : ShyAssets.ChaseNonTarget;
                        // Players who aren't targets hear 0.6 volume up to 8 m, fading to silence
                        // at 25 m: at 16.5 m the volume is 0.3.
                        volume = Mathf.Lerp(0.6f, 0f, Mathf.InverseLerp(8f, 25f, d));
                    }
                }
            }

            if (want)
            {
                if (music.clip != want || !music.isPlaying)
                {
                    music.clip = want;
                    music.loop = true;
                    music.Play();
                }
                music.volume = volume;
            }
            else if (music.isPlaying && music.clip)
            {
                // With nothing wanted, a playing track is stopped and its clip cleared, so the
                // next wanted clip counts as a change and starts.
                music.Stop();
                music.clip = null;
            }
        }

        // -------------------------------------------------------------------------
        // Hurt: every client plays the sound; only the host works out who did it.
        // -------------------------------------------------------------------------
        public void OnHurt()
        {
            if (sting && ShyAssets.Hurt) sting.PlayOneShot(ShyAssets.Hurt);
            // Only the master stamps the time; HandleHurtAggro picks it up on a later tick.
            if (SemiFunc.IsMasterClientOrSingleplayer()) hurtAt = Time.time;
        }

        // A player's thrown object hit him; remember who threw it.
        public void OnObjectHurt()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var h = enemy.Health;
            // Only a live thrower is remembered, and it replaces any earlier one.
            if (h && Alive(h.onObjectHurtPlayer))
            {
                objectAttacker = h.onObjectHurtPlayer;
                objectAttackerAt = Time.time;
            }
        }

        void HandleHurtAggro()
        {
            // Keep track of who is holding him right now.
            var grab = enemy.Rigidbody ? enemy.Rigidbody.physGrabObject : null;
            // The first grabbing player is recorded on each tick while he is held; FixedUpdate
            // also reads lastGrabbedAt.
            if (grab && grab.playerGrabbing.Count > 0 && grab.playerGrabbing[0])
            {
                lastGrabber = grab.playerGrabbing[0].playerAvatar;
                lastGrabbedAt = Time.time;
            }

            // Blame is assigned only once at least 0.05 s have passed since the hurt, so a thrower
            // recorded by OnObjectHurt in that time is included; then the hurt is consumed.
            if (hurtAt < 0f || Time.time - hurtAt < 0.05f) return;
            hurtAt = -100f;

            Vector3 ownPos = model ? model.position : transform.position;
            PlayerAvatar attacker = null;
            string reason = "";

            // Order of blame: a live thrower from the last second within 20 m, then whoever held
            // him in the last 4 s, then the nearest player he can see.
            if (Alive(objectAttacker) && Time.time - objectAttackerAt < 1f &&
                Vector3.Distance(objectAttacker.transform.position, ownPos) < 20f)
            {
                attacker = objectAttacker;
                reason = "threw something at him";
            }
            else if (Alive(lastGrabber) && Time.time - lastGrabbedAt < 4f)
            {
                attacker = lastGrabber;
                reason = "grabbed and slammed him";
            }
            else
            {
                // Otherwise the nearest player within 12 m that he can see takes the blame.
                float bestDist = 12f;
                // Distances run from his head to each player's vision point, and each nearer
                // candidate with a clear line replaces the previous one.
                Vector3 origin = head ? head.position : transform.position + Vector3.up * 2f;
                foreach (var p in GameDirector.instance.PlayerList)
                {
                    if (!Alive(p)) continue;
                    Vector3 eye = p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform
                        ? p.PlayerVisionTarget.VisionTransform.position
                        : p.transform.position + Vector3.up;
                    float d = Vector3.Distance(origin, eye);
                    if (d >= bestDist || SightBlocked(origin, eye, p)) continue;
                    bestDist = d;
                    attacker = p;
                    reason = "was right there";
                }
            }

            // The thrower is forgotten after each hurt, so it can't be blamed for a later one.
            objectAttacker = null;
            if (attacker)
            {
                Plugin.Log.LogDebug($"Shy Guy was hurt; {attacker.playerName} {reason}.");
                Seen(attacker, true);
            }
            else
                Plugin.Log.LogDebug("Shy Guy was hurt, but no player nearby did it (he probably hit something himself); ignored.");
        }

        // -------------------------------------------------------------------------
        // RPCs
        // -------------------------------------------------------------------------
        [PunRPC]
        public void ShyGuy_StateRPC(int s, int prev, PhotonMessageInfo info = default)
        {
            // Clients copy state and previous directly, without Set, so no entry steps or timers
            // run; the values only drive animation and sound.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            previous = (State)prev;
            state = (State)s;
        }

        [PunRPC]
        public void ShyGuy_CrawlRPC(float distance, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Resetting crawlTime restarts the 0.7 s drop before the slide on each copy.
            crawlDistance = distance;
            crawlTime = 0f;
        }

        [PunRPC]
        public void ShyGuy_RetractRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            crawlRetracting = true;
            retractTime = 0f;
        }

        [PunRPC]
        public void ShyGuy_HitRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // The master plays its own effects in Hit.
            HitEffects();
        }

        [PunRPC]
        public void ShyGuy_TargetsRPC(int[] ids, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // The whole set is replaced, so an empty array clears it.
            targetIds.Clear();
            foreach (var id in ids) targetIds.Add(id);
        }

        [PunRPC]
        public void ShyGuy_SeenRPC(int viewId, PhotonMessageInfo info = default)
        {
            // Only the master acts on a report, and an unknown view id is ignored; Seen then
            // applies its own checks.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (p && p.photonView.ViewID == viewId)
                {
                    Seen(p);
                    return;
                }
            }
        }

    }
}
