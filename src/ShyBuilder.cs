/*
 * Builds a new enemy prefab by cloning the game's Robe enemy, stripping the Robe's behaviours,
 * visuals, lights and event listeners, and mounting a loaded B3D model on the remaining chassis
 * with its own materials, audio sources, colliders and a ShyGuyAI component, then registers it
 * through REPOLib. BuildAndRegister drives everything once. BuildModel loads, textures and fits
 * the mesh, and sets the shared restHeight before BuildAndRegister copies it to the AI.
 * MeasurePoseHeight and Stride then pose the model by sampling its clips to measure height,
 * footprint and per-cycle advance. RebuildBody and AddLimbColliders use those figures to replace
 * the Robe's grab colliders.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using BepInEx; using HarmonyLib; using REPOLib.Modules; using REPOLib.Objects.Sdk; using UnityEngine; using UnityEngine.Events; using UnityEngine.Audio;

namespace ShyGuy {
    internal static class ShyBuilder {
        public const string PrefabName = "Enemy - Shy Guy";
        /// <summary>
        /// The cloned EnemySetup handed to REPOLib; it stays null until BuildAndRegister reaches
        /// the end without throwing.
        /// </summary>
        public static EnemySetup Setup;
        /// <summary>
        /// Set before any work is done, so a call that throws part-way is never retried and every
        /// later call returns at once.
        /// </summary>
        private static bool tried;
        /// <summary>
        /// BuildModel overwrites this with the loaded mesh's unscaled bounds height before
        /// BuildAndRegister copies it into the AI.
        /// </summary>
        private static float restHeight = 6.5f; // scp096.b3d rest height (y-size) from the file.
        /// <summary>
        /// Scale example: with a size setting of 1 and a mesh 6.5 units tall, BuildModel scales by
        /// 2.4 / 6.5 ≈ 0.37.
        /// </summary>
        public const float OriginalHeight = 2.4f; // what Shy Guy was designed at; the size setting carries it proportionally.

        public static void BuildAndRegister(EnemyDirector director) {
            if (tried) return;
            tried = true;
            // Searches the three difficulty lists in order and takes the first setup whose name
            // contains "Robe"; the `s &&` test skips missing or destroyed entries.
            EnemySetup robe = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
                .FirstOrDefault(s => s && s.name.Contains("Robe"));
            if (robe == null) throw new Exception("Could not find REPO's Robe enemy to build on. The game may have been updated.");
            // Only a spawn object that carries an EnemyParent counts; null entries are passed
            // through as null and rejected.
            GameObject robePrefab = robe.spawnObjects.Select(r => r?.Prefab).FirstOrDefault(p => p && p.GetComponent<EnemyParent>());
            if (robePrefab == null) throw new Exception("The Robe enemy has no prefab.");

            GameObject holder = new GameObject("ShyGuy Prefabs");
            // The holder is inactive, so the clone below is inactive in the hierarchy and its
            // components do not wake while it is being rebuilt.
            holder.SetActive(false); holder.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject shy = UnityEngine.Object.Instantiate(robePrefab, holder.transform);
            shy.name = PrefabName;
            EnemyParent parent = shy.GetComponent<EnemyParent>();
            // The `true` arguments here and below are needed because everything under the inactive
            // holder counts as inactive.
            Enemy enemy = shy.GetComponentInChildren<Enemy>(true);
            EnemyRigidbody erb = shy.GetComponentInChildren<EnemyRigidbody>(true);
            if (!enemy || !erb) throw new Exception("The Robe prefab is missing its Enemy or EnemyRigidbody.");

            // Borrow Robe's voice mixer group (the game's volume sliders) and surface material.
            AudioMixerGroup mixer = shy.GetComponentsInChildren<AudioSource>(true)
                .Select(a => a.outputAudioMixerGroup).FirstOrDefault(g => g);
            Material surface = shy.GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer)).Select(r => r.sharedMaterial)    // (the prefab's floating-dust emitter has no mesh)
                .FirstOrDefault(m => m);

            // Strip every Robe behaviour — only the chassis stays.
            foreach (MonoBehaviour mb in shy.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb && mb.GetType().Name.StartsWith("EnemyRobe")) UnityEngine.Object.DestroyImmediate(mb);
            foreach (Animator animator in shy.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            // Runs before BuildModel adds the new mesh, so only the Robe's renderers are switched
            // off and the new model's renderer stays enabled.
            foreach (Renderer r in shy.GetComponentsInChildren<Renderer>(true)) r.enabled = false;     // hide Robe's own body
            foreach (Light robeLight in shy.GetComponentsInChildren<Light>(true)) robeLight.enabled = false;
            foreach (AudioSource asrc in shy.GetComponentsInChildren<AudioSource>(true)) asrc.playOnAwake = false;

            // Replacing each UnityEvent with a fresh one drops every listener wired up on the
            // prefab.
            EnemyStateSpawn spawnState = enemy.GetComponent<EnemyStateSpawn>();
            if (spawnState) spawnState.OnSpawn = new UnityEvent();     // chases are the AI's own business
            EnemyVision vision = enemy.GetComponent<EnemyVision>();
            if (vision) vision.onVisionTriggered = new UnityEvent();
            EnemyStateInvestigate investigate = enemy.GetComponent<EnemyStateInvestigate>();
            if (investigate) investigate.onInvestigateTriggered = new UnityEvent(); // same: no chase theme/sting
            EnemyHealth health = enemy.GetComponent<EnemyHealth>();
            if (health) {
                health.onHurt = new UnityEvent(); health.onDeathStart = new UnityEvent(); health.onDeath = new UnityEvent();
                health.onObjectHurt = new UnityEvent();
                // Hit points come from the config value; the Robe's own value is overwritten.
                health.health = Plugin.Health.Value;
                health.impactHurt = true;                  // thrown or dropped furniture hurts it
                // Impact damages are only filled in when the Robe's value is zero or negative;
                // positive values from the prefab are kept.
                if (health.impactLightDamage <= 0) health.impactLightDamage = 5;
                if (health.impactMediumDamage <= 0) health.impactMediumDamage = 15;
                if (health.impactHeavyDamage <= 0) health.impactHeavyDamage = 40;
                Plugin.Log.LogDebug($"Shy Guy health {health.health}, slam damage {health.impactLightDamage}/{health.impactMediumDamage}/{health.impactHeavyDamage}.");
            }
            // Clears the rigidbody's UnityEvent listeners the same way as the events above.
            ResetEvents(erb);

            // BuildModel parents the model to the rigidbody's transform and measures the collider
            // floor from the Robe's colliders. RebuildBody has not replaced them at this point.
            GameObject model = BuildModel(surface, out Animation anim, out Transform head, out float footLift, erb.transform);
            // Repointing meshParent makes the damage flash tint the new model rather than the
            // hidden Robe.
            if (health) health.meshParent = model.transform;    // damage flash tints the Shy Guy, not the hidden Robe

            AudioSource voice = NewSource(model.transform, "Shy Voice", mixer, loop: true, maxDistance: 18f);
            AudioSource sting = NewSource(model.transform, "Shy Sting", mixer, loop: false, maxDistance: 30f);
            AudioSource music = NewSource(model.transform, "Shy Chase Music", mixer, loop: true, maxDistance: 30f);
            // Set after NewSource, which makes every source fully 3D, so only the music plays
            // without position.
            music.spatialBlend = 0f;                       // a theme, not a place in the rooms

            ShyGuyAI ai = enemy.gameObject.AddComponent<ShyGuyAI>();
            ai.model = model.transform; ai.anim = anim; ai.head = head; ai.footLift = footLift; ai.restHeight = restHeight;
            // How tall the model stands over its cycles (measured by a scan of the clips).
            float poseHeight = MeasurePoseHeight(model, anim, out Vector3 bodyCentre);
            // Dividing by the build scale gives height per unit of scale, so the AI can rescale
            // it. For example, 2.6 m at scale 0.4 gives 6.5; the 0.0001 floor guards against a
            // zero scale.
            ai.poseHeightPerScale = poseHeight / Mathf.Max(0.0001f, model.transform.localScale.x);
            ai.centerLocal = bodyCentre;           // local-space centre of the cycle's silhouette
            // Advance per cycle in world metres along each clip's own axis, so each step matches its clip.
            ai.runStride = Stride(model, anim, "attackrun") / Mathf.Max(0.0001f, model.transform.localScale.x);
            ai.walkStride = Stride(model, anim, "walk2") / Mathf.Max(0.0001f, model.transform.localScale.x);
            // Must follow MeasurePoseHeight, because the capsule height is derived from
            // poseHeight.
            RebuildBody(erb, model, poseHeight);   // capsule sized from that measurement
            AddLimbColliders(model.GetComponentInChildren<SkinnedMeshRenderer>(true), head);
            ai.skin = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            ai.voice = voice; ai.sting = sting; ai.music = music;

            parent.enemyName = "Shy Guy"; parent.enemyNameLocalized = null; // the literal name — no key table to go missing
            // The config tier 1–3 is clamped and shifted to a zero-based enum index. For example,
            // a setting of 5 clamps to 3 and becomes index 2.
            parent.difficulty = (EnemyParent.Difficulty)(Mathf.Clamp(Plugin.Difficulty.Value, 1, 3) - 1);
            float stay = Plugin.StayOutMinutes.Value * 60f, away = Plugin.AwayMinutes.Value * 60f;
            // Example: a stay-out setting of 4 minutes gives 240 s, so the enemy stays spawned for
            // between 180 and 300 s.
            parent.SpawnedTimeMin = stay * 0.75f; parent.SpawnedTimeMax = stay * 1.25f;          // ~±25 % jitter
            // Example: an away setting of 2 minutes gives 120 s, so the enemy stays despawned for
            // between 80.4 and 159.6 s.
            parent.DespawnedTimeMin = away * 0.67f; parent.DespawnedTimeMax = away * 1.33f;      // ~±33 % jitter

            // Cloning the Robe's setup keeps its spawn conditions (levels completed, runs played)
            // while leaving the Robe's own asset untouched.
            Setup = UnityEngine.Object.Instantiate(robe);
            Setup.name = PrefabName;
            // A fresh rarity preset is built from the config, so the Robe's preset is not shared
            // or altered.
            RarityPreset preset = ScriptableObject.CreateInstance<RarityPreset>();
            preset.name = "Rarity - Shy Guy"; preset.chance = Plugin.Rarity.Value;
            Setup.rarityPreset = preset;
            UnityEngine.Object.DontDestroyOnLoad(Setup);
            UnityEngine.Object.DontDestroyOnLoad(preset);
            EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
            // EnemyContent is filled by reflection on its `_setup` and `_spawnObjects` fields
            // rather than through members. The spawn list holds only the new prefab.
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { shy });
            Enemies.RegisterEnemy(content);
            Plugin.Log.LogInfo($"Registered the Shy Guy (difficulty tier {Plugin.Difficulty.Value}).");
            // A levelsCompletedMax of 0 is printed as "any"; without the level condition the whole
            // range is reported as "any level".
            Plugin.Log.LogDebug($"Shy Guy spawn rules: rarity {Plugin.Rarity.Value}, " +
                (Setup.levelsCompletedCondition ? $"levels completed {Setup.levelsCompletedMin}-{(Setup.levelsCompletedMax == 0 ? "any" : Setup.levelsCompletedMax.ToString())}" : "any level") +
                $", needs {Setup.runsPlayed} runs played; stays out {parent.SpawnedTimeMin:0}-{parent.SpawnedTimeMax:0} s, away {parent.DespawnedTimeMin:0}-{parent.DespawnedTimeMax:0} s .");
        }

        /// <summary>
        /// Finds EnemyRigidbody's instance fields, public and non-public, and replaces each one
        /// whose type is exactly UnityEvent. Generic UnityEvent&lt;T&gt; fields or subclasses are
        /// left alone.
        /// </summary>
        private static void ResetEvents(EnemyRigidbody rb) {
            foreach (FieldInfo field in typeof(EnemyRigidbody).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (field.FieldType == typeof(UnityEvent)) field.SetValue(rb, new UnityEvent());
        }

        // World distance one cycle of the clip covers (its own axis), sampled per clip at its own
        // period so gaits never skate on the floor.
        private static float Stride(GameObject model, Animation anim, string clipName) {
            // Returns 0 when the clip or the skinned renderer is missing, before anything is
            // sampled.
            AnimationClip clip = anim.GetClip(clipName);
            SkinnedMeshRenderer skin = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (!clip || !skin) return 0f;
            Transform[] bones = skin.bones.Where(b => b).ToArray();
            const int samples = 32;
            Vector3[,] mark = new Vector3[samples, bones.Length];
            // Poses the model at 32 evenly spaced times, from 0 up to 31/32 of the clip, recording
            // every bone in model-local, unscaled space. The model is left in the last sampled
            // pose.
            for (int s = 0; s < samples; s++) {
                clip.SampleAnimation(model, clip.length * s / samples);
                for (int b = 0; b < bones.Length; b++)
                    mark[s, b] = model.transform.InverseTransformPoint(bones[b].position);
            }
            float cycleFloor = float.MaxValue;
            // cycleFloor is the lowest y any bone reaches at any sample in the cycle.
            foreach (Vector3 m in mark) cycleFloor = Mathf.Min(cycleFloor, m.y);    // any foot planted in the cycle
            float spanZ = 0f;
            for (int b = 0; b < bones.Length; b++) {
                float floorY = float.MaxValue, minZ = float.MaxValue, maxZ = float.MinValue;
                for (int s = 0; s < samples; s++) {
                    floorY = Mathf.Min(floorY, mark[s, b].y);
                    minZ = Mathf.Min(minZ, mark[s, b].z);
                    maxZ = Mathf.Max(maxZ, mark[s, b].z);
                }
                // A bone whose lowest point stays more than 0.6 local units above cycleFloor is
                // ignored. Only bones that come near the floor decide the stride.
                if (floorY - cycleFloor > 0.6f) continue;   // in the air over the cycle (a dangling hand)
                spanZ = Mathf.Max(spanZ, maxZ - minZ);
            }
            // The widest forward (z) swing of the qualifying bones is doubled and converted to
            // world metres. For example, a foot moving from −0.5 to 0.5 at scale 0.37 gives 1 × 2
            // × 0.37 = 0.74 m.
            float stride = spanZ * 2f * model.transform.localScale.x;
            Plugin.Log.LogDebug($"Shy Guy {clipName}: {stride:0.00} m per cycle ({clip.length:0.00} s)");
            return stride;
        }

        // How tall Shy Guy stands over his walking and idle cycles, floor-to-crown of the baked
        // mesh, and the centre of his silhouette in model space.
        private static float MeasurePoseHeight(GameObject model, Animation anim, out Vector3 centre) {
            SkinnedMeshRenderer skin = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Mesh baked = new Mesh();
            List<Vector3> verts = new List<Vector3>();
            float height = 0f;
            string[] gaits = { "walk2", "idle2" };
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (string gait in gaits) {
                AnimationClip clip = anim.GetClip(gait);
                if (!clip) continue;
                // Each gait is posed at 0, ¼, ½ and ¾ of its length and the skinned mesh is baked
                // at each pose. A missing clip is simply skipped.
                for (int sample = 0; sample < 4; sample++) {
                    clip.SampleAnimation(model, clip.length * sample / 4f);
                    skin.BakeMesh(baked);
                    baked.GetVertices(verts);
                    // The matrix uses the renderer's world position and rotation but unit scale.
                    Matrix4x4 toWorld = Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                    float floor = float.MaxValue, crown = float.MinValue;
                    foreach (Vector3 vertex in verts) {
                        Vector3 p = toWorld.MultiplyPoint3x4(vertex);
                        floor = Mathf.Min(floor, p.y); crown = Mathf.Max(crown, p.y);
                        // The footprint is gathered in model-local space, so the centre is
                        // independent of the model's scale and placement.
                        Vector3 local = model.transform.InverseTransformPoint(p);  // model-local now; scale-independent
                        minX = Mathf.Min(minX, local.x); maxX = Mathf.Max(maxX, local.x);
                        minZ = Mathf.Min(minZ, local.z); maxZ = Mathf.Max(maxZ, local.z);
                    }
                    // Keeps the tallest floor-to-crown span over all sampled poses.
                    if (crown > floor) height = Mathf.Max(height, crown - floor);
                }
            }
            UnityEngine.Object.Destroy(baked);
            // The centre is the midpoint of the x/z footprint with y set to 0. It falls back to
            // zero when no vertex was seen, because minX then never drops below maxX.
            centre = minX < maxX ? new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f) : Vector3.zero;
            Plugin.Log.LogDebug($"Shy Guy walking height at build scale: {height:0.00} m, body centre offset {model.transform.TransformVector(centre).magnitude:0.00} m");
            // A measured height of 0.1 or less, for example when neither gait clip exists, falls
            // back to 2.6.
            return height > 0.1f ? height : 2.6f;
        }

        private static void RebuildBody(EnemyRigidbody erb, GameObject model, float poseHeight) {
            Transform body = erb.transform;
            // Strip Robe's own grab colliders: our upright capsule replaces them as the body.
            int layer = -1; PhysicsMaterial gripMaterial = null;
            // Colliders under the model are skipped. The ones that remain are the Robe's.
            foreach (Collider col in body.GetComponentsInChildren<Collider>(true))
                if (!col.transform.IsChildOf(model.transform)) {
                    Plugin.Log.LogDebug($"Robe collider: {col.name} ({col.GetType().Name}) trigger={col.isTrigger} layer={LayerMask.LayerToName(col.gameObject.layer)} tag={col.tag}");
                    // Only non-trigger colliders tagged "Phys Grab Object" are removed; the
                    // player-collision collider is kept.
                    if (col.isTrigger || col == erb.playerCollision || !col.CompareTag("Phys Grab Object")) continue;
                    // The first removed collider supplies the layer and physics material reused by
                    // the new capsule.
                    if (layer < 0) { layer = col.gameObject.layer; gripMaterial = col.sharedMaterial; }
                    GameObject gameObject = col.gameObject;
                    UnityEngine.Object.DestroyImmediate(col);
                    // The PhysGrabObjectCollider marker is removed only once its object has no
                    // collider left.
                    if (!gameObject.GetComponent<Collider>()) {
                        PhysGrabObjectCollider marker = gameObject.GetComponent<PhysGrabObjectCollider>();
                        if (marker) UnityEngine.Object.DestroyImmediate(marker);
                    }
                }
            // If no Robe grab collider was found, the layer is looked up by name and the material
            // stays null.
            if (layer < 0) layer = LayerMask.NameToLayer("PhysGrabObject");
            erb.gravity = true;                                 // he falls like the rest of the horrors
            erb.stunFromFall = false;
            erb.grabStun = true;
            Rigidbody grip = body.GetComponent<Rigidbody>();
            if (grip) grip.centerOfMass = Vector3.zero;

            // One world-upright torso capsule, sized from the measured standing height.
            float bodyHeight = Mathf.Clamp(poseHeight * 0.9f, 1.2f, 2f);
            GameObject torso = new GameObject("Shy Body Collider") { layer = layer, tag = "Phys Grab Object" };
            torso.transform.SetParent(body, false);
            CapsuleCollider shape = torso.AddComponent<CapsuleCollider>();
            // Direction 1 is the local Y axis. The capsule is centred on the body's origin with a
            // fixed 0.32 radius.
            shape.direction = 1;
            shape.radius = 0.32f;
            shape.height = bodyHeight;
            shape.center = Vector3.zero;
            shape.sharedMaterial = gripMaterial;
            torso.AddComponent<PhysGrabObjectCollider>();
            Plugin.Log.LogDebug($"Shy Guy body: capsule {bodyHeight:0.00} m tall.");
        }

        // One grabbable collider per bone: a sphere on the head, a capsule along every other bone
        // toward its first skinned child.
        private static void AddLimbColliders(SkinnedMeshRenderer skin, Transform head) {
            // Nothing is added when the "StaticGrabObject" layer does not exist or no skinned
            // renderer is given.
            int layer = LayerMask.NameToLayer("StaticGrabObject");
            if (layer < 0 || !skin) return;
            HashSet<Transform> bones = new HashSet<Transform>(skin.bones.Where(b => b));
            int parts = 0;
            foreach (Transform bone in bones) {
                if (bone == head) {
                    List<Transform> children = bone.Cast<Transform>().ToList();
                    // The head sphere is centred on the average local position of the head's
                    // children, or on the bone itself when it has none.
                    Vector3 headCentre = children.Count > 0
                        ? children.Aggregate(Vector3.zero, (acc, c) => acc + c.localPosition) / children.Count
                        : Vector3.zero;
                    GameObject headPart = NewGrabPart(bone, "Grab head", layer);
                    SphereCollider sphere = headPart.AddComponent<SphereCollider>();
                    sphere.center = headCentre;
                    // Dividing by the part's x scale keeps the world radius near 0.17 m, assuming
                    // the scale is uniform.
                    sphere.radius = 0.17f / Mathf.Max(0.0001f, headPart.transform.lossyScale.x);
                    parts++;
                    continue;
                }
                // A bone gets a capsule only toward its first child that is itself a skinned bone.
                // Bones with no such child, such as tips, get nothing.
                Transform child = bone.Cast<Transform>().FirstOrDefault(c => bones.Contains(c));
                if (!child) continue;
                float length = Vector3.Distance(bone.position, child.position);
                // Segments shorter than 0.1 m in world space are skipped.
                if (length < 0.1f) continue;
                Vector3 toChild = child.localPosition;

                GameObject part = NewGrabPart(bone, "Grab " + bone.name, layer);
                // Rotates the part so its local up points at the child, which lets the Y-direction
                // capsule lie along the bone.
                part.transform.localRotation = Quaternion.FromToRotation(Vector3.up, toChild.normalized);
                float partScale = Mathf.Max(0.0001f, part.transform.lossyScale.x);
                // The world radius is 18 % of the segment length, clamped to 0.06–0.15 m, then
                // converted to local units. For example, a 0.5 m bone gets 0.09 m.
                float radius = Mathf.Clamp(length * 0.18f, 0.06f, 0.15f) / partScale;
                CapsuleCollider capsule = part.AddComponent<CapsuleCollider>();
                capsule.direction = 1;
                capsule.radius = radius;
                // The capsule spans from the bone to the child, with its rounded ends reaching one
                // radius past each.
                capsule.height = toChild.magnitude + radius * 2f;
                capsule.center = new Vector3(0f, toChild.magnitude * 0.5f, 0f);
                parts++;
            }
            Plugin.Log.LogDebug($"Shy Guy: {parts} grabbable body parts.");
        }

        /// <summary>
        /// Creates a child at the bone's origin with an identity local pose; callers add the
        /// collider afterwards.
        /// </summary>
        private static GameObject NewGrabPart(Transform bone, string name, int layer) {
            GameObject part = new GameObject(name) { layer = layer, tag = "Phys Grab Object" };
            part.transform.SetParent(bone, false);
            part.AddComponent<PhysGrabObjectCollider>();
            return part;
        }

        // The model parented to the body and fitted to the collider; returns it with animator setup.
        private static GameObject BuildModel(Material baseMat, out Animation anim, out Transform head, out float footLift, Transform body) {
            B3DLoader.Result loaded = B3DLoader.Load(ShyAssets.Embedded("scp096.b3d"), "Shy Guy Model");
            // Optional subdivision replaces the loaded mesh before any material or measurement
            // work uses it.
            if (Plugin.SmoothModel.Value) {
                int before = loaded.Renderer.sharedMesh.triangles.Length / 3;
                loaded.Renderer.sharedMesh = MeshEnhance.Subdivide(loaded.Renderer.sharedMesh);
                Plugin.Log.LogDebug($"Shy Guy model smoothed: {before} -> {loaded.Renderer.sharedMesh.triangles.Length / 3} triangles.");
            }
            GameObject model = loaded.Root;
            int layer = body.gameObject.layer;                 // the Robe chassis's sim layer — kept
            // Every model transform is moved onto the chassis's layer.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // Surface: `SCP096.jpg` for the body and `SCP096EYES.jpg` for the eyes; each submesh's
            // base colour is the multiply tint, and a normal map built from the body texture adds detail.
            Texture2D surfaceTexture = ShyAssets.Texture("SCP096.jpg");
            Texture2D eyeTexture = ShyAssets.Texture("SCP096EYES.jpg");
            // A normal map is built only when surface detail is above zero; otherwise it is null
            // and its strength is set to 0 below.
            Texture2D surfaceNormal = Plugin.SurfaceDetail.Value > 0f ? MeshEnhance.NormalMapFrom(surfaceTexture, 2f) : null;
            Material[] mapped = new Material[loaded.SubmeshBrushes.Count];
            for (int i = 0; i < mapped.Length; i++) {
                (int fileIndex, Color brush) = loaded.SubmeshBrushes[i];
                // A submesh uses the eye texture when its texture file name contains "EYES" in any
                // case. An out-of-range file index falls back to the body texture.
                Texture2D texture = fileIndex >= 0 && fileIndex < loaded.TextureFiles.Count && loaded.TextureFiles[fileIndex].ToUpperInvariant().Contains("EYES")
                    ? eyeTexture : surfaceTexture;
                // Each submesh gets its own copy of the Robe's material, or a Standard-shader
                // material when none was found.
                Material mine = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
                mine.name = "Shy Guy " + i;
                // Each property is set only if the shader has it, so the same code serves
                // whichever shader the material uses.
                foreach (string p in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
                    if (mine.HasProperty(p)) mine.SetTexture(p, texture);
                foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
                    if (mine.HasProperty(p)) mine.SetColor(p, brush);
                bool eyes = texture == eyeTexture;
                // Only eye submeshes glow; the tint is scaled by the eye-glow setting, and all
                // other submeshes get black emission.
                Color glow = eyes ? new Color(0.8f, 0.86f, 0.92f) * Plugin.EyeGlow.Value : Color.black;
                if (mine.HasProperty("_EmissionColor")) mine.SetColor("_EmissionColor", glow);
                if (mine.HasProperty("_EmissionTexture")) mine.SetTexture("_EmissionTexture", eyes ? eyeTexture : Texture2D.blackTexture);
                if (mine.HasProperty("_EmissionMap")) { mine.SetTexture("_EmissionMap", eyes ? eyeTexture : Texture2D.blackTexture); if (eyes) mine.EnableKeyword("_EMISSION"); }
                if (mine.HasProperty("_NormalTexture")) mine.SetTexture("_NormalTexture", eyes ? null : surfaceNormal);
                if (mine.HasProperty("_NormalStrength")) mine.SetFloat("_NormalStrength", eyes || !surfaceNormal ? 0f : Plugin.SurfaceDetail.Value);
                if (mine.HasProperty("_Metallic")) mine.SetFloat("_Metallic", 0f);
                if (mine.HasProperty("_MetallicTexture")) mine.SetTexture("_MetallicTexture", Texture2D.blackTexture);
                if (mine.HasProperty("_Smoothness")) mine.SetFloat("_Smoothness", eyes ? 0.8f : 0.42f);
                if (mine.HasProperty("_SmoothnessTexture")) mine.SetTexture("_SmoothnessTexture", Texture2D.whiteTexture);
                if (mine.HasProperty("_FresnelAmount")) mine.SetFloat("_FresnelAmount", eyes ? 0f : Plugin.RimLight.Value);
                if (mine.HasProperty("_FresnelColor")) mine.SetColor("_FresnelColor", new Color(0.62f, 0.68f, 0.78f));
                if (mine.HasProperty("_TilingX")) { mine.SetFloat("_TilingX", 1f); mine.SetFloat("_TilingY", 1f); }
                if (mine.HasProperty("_OffsetX")) { mine.SetFloat("_OffsetX", 0f); mine.SetFloat("_OffsetY", 0f); }
                mapped[i] = mine;
            }
            loaded.Renderer.sharedMaterials = mapped;
            // Lists the borrowed shader's property names in the debug log.
            if (baseMat) {
                Shader shader = baseMat.shader;
                List<string> props = new List<string>();
                for (int i = 0; i < shader.GetPropertyCount(); i++) props.Add(shader.GetPropertyName(i));
                Plugin.Log.LogDebug($"Shy Guy material uses shader \"{shader.name}\" ({string.Join(", ", props)}).");
            }

            // Fit to the collider: designed height times the size setting, feet on the collider's floor, original proportions.
            float scale = OriginalHeight * Mathf.Max(0.5f, Plugin.Size.Value) / Mathf.Max(0.01f, loaded.Bounds.size.y);
            restHeight = loaded.Bounds.size.y;
            float colliderFloor = ColliderFloor(body);
            // Example: a mesh whose lowest point is at −0.2 units, at scale 0.37, gives a foot
            // lift of 0.074.
            footLift = -loaded.Bounds.min.y * scale;           // feet-to-pivot after scaling
            model.transform.SetParent(body, false);
            model.transform.localScale = Vector3.one * scale;
            model.transform.localRotation = Quaternion.identity;
            // Places the mesh's lowest point exactly on the collider floor. For example, a floor
            // of −1.0 with a mesh bottom at 0 gives a y of −1.0.
            model.transform.localPosition = new Vector3(0f, colliderFloor - loaded.Bounds.min.y * scale, 0f);

            anim = loaded.Animation;
            anim.playAutomatically = false;
            anim.cullingType = AnimationCullingType.AlwaysAnimate; // the AI samples the clips itself
            string[] loops = { "idle2", "idle3", "walk2", "sit2", "panic", "attackrun", "running", "teslagatehit", "sit" };
            // Clips named in the list loop; all others clamp on their last frame.
            foreach (AnimationState state in anim) state.wrapMode = loops.Contains(state.name)
                ? WrapMode.Loop : WrapMode.ClampForever;       // one-shots clamp on their last frame
            // Falls back to the model root when no transform is named "head".
            head = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "head") ?? model.transform;
            return model;
        }

        // Height of the collider's floor in body space: the lowest point any capsule round, box
        // corner or sphere bottom reaches, not the centre.
        private static float ColliderFloor(Transform body) {
            float floorY = float.MaxValue;
            // Trigger colliders are skipped, as are collider types other than capsule, box and
            // sphere.
            foreach (Collider c in body.GetComponentsInChildren<Collider>(true)) {
                if (c.isTrigger) continue;
                Transform t = c.transform;
                IEnumerable<Vector3> sampled;
                if (c is CapsuleCollider capsule) {
                    Vector3 major = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
                    // The tip distance is at least the radius, so a capsule shorter than its
                    // diameter is treated as a sphere along its axis. The third point is the
                    // bottom of the round for sideways capsules.
                    float tip = Mathf.Max(capsule.height * 0.5f, capsule.radius);
                    sampled = new [] { capsule.center - major * tip, capsule.center + major * tip,
                                       capsule.center - Vector3.up * capsule.radius };
                } else if (c is BoxCollider box) {
                    Vector3 half = box.size * 0.5f;
                    // Every corner.
                    List<Vector3> corners = new List<Vector3>();
                    // Each bit of i picks −1 or +1 for one axis: bit 1 gives x, bit 2 gives y, bit
                    // 4 gives z. Indices 0–7 therefore cover all eight corners.
                    for (int i = 0; i < 8; i++) corners.Add(box.center + Vector3.Scale(half, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, ((i & 4) >> 1) - 1)));
                    sampled = corners;
                } else if (c is SphereCollider sphere) {
                    sampled = new [] { sphere.center - Vector3.up * sphere.radius };
                } else continue;
                foreach (Vector3 point in sampled)
                    floorY = Mathf.Min(floorY, body.InverseTransformPoint(t.TransformPoint(point)).y);
            }
            // A body with no usable collider reports a floor of 0.
            return floorY != float.MaxValue ? floorY : 0f;
        }

        /// <summary>
        /// Creates a 3D source with linear falloff from 2 m to maxDistance and no Doppler shift.
        /// Callers may change the spatial blend afterwards.
        /// </summary>
        private static AudioSource NewSource(Transform parent, string name, AudioMixerGroup mixer, bool loop, float maxDistance) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = mixer;
            return source;
        }
    }
}
