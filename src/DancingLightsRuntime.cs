/*
 * Finds scene meshes whose geometry fits one fixed fingerprint and overlays each with eight
 * animated, coloured orbs built from spheres, spark particles, trailing mist and point lights.
 * Update triggers Scan every two seconds; Scan drops dead entries, tests each MeshFilter with
 * Matches, and Attach then builds the effect under that mesh's transform, hides the original
 * renderer and records it in the attached dictionary. Each frame Update moves the orbs, and
 * LateUpdate then rewrites the mist particles' alpha around each orb. Materials and textures are
 * created once by MaterialsReady and shared by all effects, and OnDestroy restores hidden
 * renderers and frees them.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[BepInPlugin("shatteredvale.dancinglights.runtime", "Shattered Vale Dancing Lights Effects", "0.12.1")]
public sealed class DancingLightsRuntime : BaseUnityPlugin
{
    /// <summary>
    /// Per-mesh state for one attached effect. The arrays are indexed by orb number, 0 to 7, in
    /// step with the colors table.
    /// </summary>
    sealed class Effect
    {
        /// <summary>
        /// Renderer of the matched mesh; it is disabled while the effect is shown and re-enabled on
        /// teardown.
        /// </summary>
        public MeshRenderer original;
        /// <summary>
        /// Parent of all generated objects; it is destroyed to remove the whole effect at once.
        /// </summary>
        public GameObject root;
        public Transform[] orbs = new Transform[8];
        /// <summary>
        /// Resting local positions under root; Update adds the dance offsets to these each frame.
        /// </summary>
        public Vector3[] bases = new Vector3[8];
        /// <summary>
        /// Entries stay null when AddTrailMist fails, and LateUpdate skips those orbs.
        /// </summary>
        public ParticleSystem[] mist = new ParticleSystem[8];
        /// <summary>
        /// Orb diameter in world units, used to scale the drop, particle sizes and the mist fade
        /// distances.
        /// </summary>
        public float[] worldDiameter = new float[8];
        /// <summary>
        /// Scratch buffer for GetParticles, sized to the mist systems' maxParticles of 180 so a
        /// full system fits.
        /// </summary>
        public ParticleSystem.Particle[] mistBuffer = new ParticleSystem.Particle[180];
        /// <summary>
        /// Orb diameter in the mesh's local units, as returned by Matches.
        /// </summary>
        public float diameter;
        public bool originalEnabled;
    }

    const int MistTextureSize = 128;
    const float MistNoiseScale = 4f;
    const float OrbDrop = 6.772f;

    /// <summary>
    /// Effects keyed by the MeshFilter's instance ID, so a filter is never attached twice.
    /// </summary>
    readonly Dictionary<int, Effect> attached = new Dictionary<int, Effect>();
    /// <summary>
    /// Instance IDs already warned about, so each warning or error is logged at most once per
    /// filter.
    /// </summary>
    readonly HashSet<int> reported = new HashSet<int>();
    float nextScan;
    float nextSummary;
    int scanCount;

    /// <summary>
    /// Orb centres for the six-orb layout, given as fractions of the mesh bounds; used only for
    /// non-readable meshes.
    /// </summary>
    static readonly Vector3[] centers = {
        new Vector3(0.035103f,0.554926f,0.501153f), new Vector3(0.276033f,0.921862f,0.950844f),
        new Vector3(0.730555f,0.583151f,0.950844f), new Vector3(0.964897f,0.385570f,0.501153f),
        new Vector3(0.714086f,0.075086f,0.049156f), new Vector3(0.274386f,0.385570f,0.051463f)
    };
    /// <summary>
    /// One colour per orb; the first six repeat a three-colour pattern, and the last two belong to
    /// the orbs that ExpandToEight adds.
    /// </summary>
    static readonly Color[] colors = {
        new Color(1f,.68f,.10f), new Color(1f,.09f,.12f), new Color(.10f,.38f,1f),
        new Color(1f,.68f,.10f), new Color(1f,.09f,.12f), new Color(.10f,.38f,1f),
        new Color(.66f,.30f,1f), new Color(.66f,.30f,1f)
    };
    Material coreMat, particleMat, mistMat;
    Texture2D softTexture, mistTexture;

    void Awake()
    {
        Logger.LogInfo("V6.12.1 exact colored asset compatibility patch; eight-orb purple variant; original speed; no panel, no input hooks, no separate placement.");
    }

    /// <summary>
    /// Builds the shared materials and textures on first success and returns true on every later
    /// call. If no supported shader is found it returns false without assigning anything, so Scan
    /// tries again at its next match.
    /// </summary>
    bool MaterialsReady()
    {
        if (coreMat != null && particleMat != null && mistMat != null) return true;

        Shader core = Shader.Find("Unlit/Color"); if (core == null || !core.isSupported) core = Shader.Find("Sprites/Default");
        Shader particle = Shader.Find("Legacy Shaders/Particles/Additive"); if (particle == null || !particle.isSupported) particle = Shader.Find("Sprites/Default");
        if (core == null || particle == null || !core.isSupported || !particle.isSupported) return false;

        coreMat = new Material(core);
        particleMat = new Material(particle);
        softTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        // Radial falloff sprite: alpha is (1 - distance)^2.2, with distance normalised so the edge
        // is 1. A pixel halfway out gets 0.5^2.2, about 0.22, and corners are fully clear.
        for (int y = 0; y < 64; ++y) for (int x = 0; x < 64; ++x)
        {
            float dx = (x-31.5f)/31.5f, dy = (y-31.5f)/31.5f;
            float alpha = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(dx*dx+dy*dy)), 2.2f);
            softTexture.SetPixel(x, y, new Color(1,1,1,alpha));
        }
        softTexture.Apply();
        particleMat.mainTexture = softTexture;
        if (particleMat.HasProperty("_TintColor")) particleMat.SetColor("_TintColor", Color.white);
        if (particleMat.HasProperty("_Color")) particleMat.SetColor("_Color", Color.white);
        // Copies particleMat, so it keeps the same shader and white tint, then receives its own
        // cloud texture.
        mistMat = new Material(particleMat);
        mistTexture = new Texture2D(MistTextureSize, MistTextureSize, TextureFormat.RGBA32, false);
        for (int y = 0; y < MistTextureSize; ++y) for (int x = 0; x < MistTextureSize; ++x)
        {
            // u and v run 0 to 1 across the texture, and dx and dy run -1 to 1 from its centre.
            float u = x / (float)(MistTextureSize-1), v = y / (float)(MistTextureSize-1);
            float dx = 2f*u - 1f, dy = 2f*v - 1f;
            // Round cloud whose alpha is shaped by warped Perlin noise filaments.
            float radial = Mathf.Pow(Mathf.Clamp01(1f-dx*dx-dy*dy),2f);
            // Low-frequency noise shifted to -0.5..0.5 that bends the coordinates of the two later
            // noise lookups.
            float warp = Mathf.PerlinNoise(u*MistNoiseScale + 17f, v*MistNoiseScale + 9f)-0.5f;
            float low = Mathf.PerlinNoise(u*(MistNoiseScale+1f)+warp*1.6f+31f, v*(2f*MistNoiseScale)+12f);
            float filaments = Mathf.PerlinNoise(u*(3f*MistNoiseScale+1f)+warp*2f+7f, v*(5.25f*MistNoiseScale)+19f);
            // Peaks where low is near 0.5 and falls toward 0 at either extreme, giving thin ridges
            // instead of blobs.
            float ridges = Mathf.Pow(Mathf.Clamp01(1f-Mathf.Abs(2f*low-1f)),3f);
            // Even off-ridge the product keeps a small floor of 0.08 times 0.18, so the cloud
            // never goes fully empty inside its circle.
            float alpha = radial * Mathf.Clamp01((0.08f+0.92f*ridges)*(0.18f+1.3f*filaments));
            mistTexture.SetPixel(x, y, new Color(1,1,1,alpha));
        }
        mistTexture.Apply();
        mistMat.mainTexture = mistTexture;
        Logger.LogInfo("Effects shaders: " + core.name + " / " + particle.name);
        return true;
    }

    /// <summary>
    /// Fingerprint test for the target mesh. It outputs six orb centres and an average orb
    /// diameter, both in mesh-local units. Readable meshes are measured from vertices grouped by UV
    /// region; non-readable ones use the fixed centers table. positions is null whenever it returns
    /// false.
    /// </summary>
    bool Matches(Mesh m, out Vector3[] positions, out float diameter)
    {
        positions = null; diameter = 0f;
        // A cheap vertex-count range check comes before any per-submesh or per-vertex work.
        if (m == null || m.vertexCount < 3000 || m.vertexCount > 23000) return false;
        ulong indices = 0;
        for (int i = 0; i < m.subMeshCount; ++i)
        {
            // Any non-triangle submesh rejects the mesh, so the index total only ever counts
            // triangle indices.
            if (m.GetTopology(i) != MeshTopology.Triangles) return false;
            indices += m.GetIndexCount(i);
        }
        // Total index count across all submeshes must equal this exact value.
        if (indices != 21312UL) return false;

        Vector3 size = m.bounds.size;
        float[] axes = { size.x, size.y, size.z };
        // Sorting makes the ratio test independent of axis order: smallest over largest and middle
        // over largest must each lie within 0.035 of the expected ratios.
        Array.Sort(axes);
        if (axes[2] <= 0 || Mathf.Abs(axes[0]/axes[2] - 0.58344f) > 0.035f ||
            Mathf.Abs(axes[1]/axes[2] - 0.71413f) > 0.035f) return false;

        if (m.isReadable)
        {
            Vector3[] v = m.vertices;
            Vector2[] uv = m.uv;
            if (uv.Length == v.Length)
            {
                Vector3[] centroids = new Vector3[6];
                float[] orbDiameters = new float[6];
                bool exact = true;
                for (int orb = 0; orb < 6; ++orb)
                {
                    // Orbs 0 to 3 use the four columns of the upper UV half, and orbs 4 and 5 use
                    // columns 0 and 1 of the lower half. For example, orb 5 takes column 1, with U
                    // from about 0.258 to 0.461 and V from about 0.016 to 0.484, widened by 0.0005
                    // on each side.
                    int column = orb % 4;
                    float minU = column * .25f + .0078125f, maxU = column * .25f + .2109375f;
                    float minV = orb < 4 ? .5f + .015625f : .015625f;
                    float maxV = orb < 4 ? 1f - .015625f : .5f - .015625f;
                    Bounds b = new Bounds(); int count = 0;
                    for (int i = 0; i < uv.Length; ++i)
                        if (uv[i].x >= minU-.0005f && uv[i].x <= maxU+.0005f && uv[i].y >= minV-.0005f && uv[i].y <= maxV+.0005f)
                        { if (count == 0) b = new Bounds(v[i], Vector3.zero); else b.Encapsulate(v[i]); ++count; }
                    // Diameter is the mean of the three box sides of the vertices that fell inside
                    // the window.
                    float orbDiameter = (b.size.x + b.size.y + b.size.z) / 3f;
                    // Each group needs 100 to 4000 vertices, a diameter between 5.5% and 8.5% of
                    // the longest mesh axis, and each box side within 12% of that mean, meaning
                    // roughly a cube. One failure ends the readable path.
                    if (count < 100 || count > 4000 || orbDiameter < axes[2] * .055f || orbDiameter > axes[2] * .085f ||
                        Mathf.Abs(b.size.x - orbDiameter) > orbDiameter * .12f || Mathf.Abs(b.size.y - orbDiameter) > orbDiameter * .12f || Mathf.Abs(b.size.z - orbDiameter) > orbDiameter * .12f)
                    { exact = false; break; }
                    centroids[orb] = b.center; orbDiameters[orb] = orbDiameter;
                }
                if (exact)
                {
                    // Centres closer than 20% of the longest axis mean the UV groups do not
                    // separate distinct orbs.
                    for (int i = 0; exact && i < 6; ++i) for (int j = i+1; j < 6; ++j)
                        if (Vector3.Distance(centroids[i], centroids[j]) < axes[2]*.2f) exact = false;
                    // Returns the six centroids, with diameter set to their average of the six
                    // sizes.
                    if (exact && indices == 21312UL)
                    { positions = centroids; for (int i = 0; i < 6; ++i) diameter += orbDiameters[i]/6f; return true; }
                }
            }
        }

        // Non-readable meshes fall back to authored orb centres as fractions of the bounds.
        if (!m.isReadable && indices == 21312UL && size.x > 0 && Mathf.Abs(size.y/size.x-.58344f) <= .035f && Mathf.Abs(size.z/size.x-.71413f) <= .035f)
        { positions = new Vector3[6]; for (int i = 0; i < 6; ++i) positions[i] = m.bounds.min + Vector3.Scale(size, centers[i]); diameter = size.x * .07021f; return true; }
        // Readable meshes that fail the per-orb checks land here, because the bounds fallback only
        // accepts non-readable meshes.
        return false;
    }

    /// <summary>
    /// Keeps the six positions and adds two more at opposite points about the centroid, scaled by
    /// the largest distance of any orb from it. With a radius of 1, orb 6 sits at centre + (-0.28,
    /// 0.12, 0.92) and orb 7 at centre + (0.28, -0.12, -0.92).
    /// </summary>
    Vector3[] ExpandToEight(Vector3[] six)
    {
        Vector3[] eight = new Vector3[8];
        for (int i = 0; i < 6; ++i) eight[i] = six[i];
        Vector3 centre = Vector3.zero;
        for (int i = 0; i < 6; ++i) centre += six[i];
        centre /= 6f;
        float radius = 0f;
        for (int i = 0; i < 6; ++i) radius = Mathf.Max(radius, Vector3.Distance(six[i], centre));
        // If all six positions coincide the radius would be zero, so 0.1 is used to keep the two
        // new orbs apart.
        if (radius <= 0f) radius = .1f;
        eight[6] = centre + new Vector3(-radius*.28f, radius*.12f, radius*.92f);
        eight[7] = centre + new Vector3(radius*.28f, -radius*.12f, -radius*.92f);
        return eight;
    }

    void Update()
    {
        // The scan runs on unscaled time, so it continues every two seconds even when the game's
        // time scale is zero.
        if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + 2f; Scan(); }
        foreach (Effect e in attached.Values)
        {
            // Skips effects whose objects were destroyed; Scan removes those entries on its next
            // pass.
            if (e.root == null || e.original == null) continue;
            // Motion uses scaled time, so the orbs freeze while the game is paused.
            float t = Time.time;
            int orbCount = e.orbs.Length;
            for (int i = 0; i < orbCount; ++i)
            {
                // Phases are spread evenly around the circle; with eight orbs, orb 2 starts at
                // 2π/8 × 2 = π/2.
                float phase = i * (Mathf.PI * 2f / orbCount), d = e.diameter;
                float bank = Mathf.Sin(t * (1.25f + i*.13f) + phase*2f);
                // A world-space downward dip that happens only while bank is negative and grows
                // with its square. At bank = -1 the drop is 6.772 × the orb's world diameter; at
                // bank ≥ 0 it is zero.
                Vector3 drop = Vector3.down * (e.worldDiameter[i] * OrbDrop
                    * Mathf.Pow(Mathf.Max(0f, -bank), 2f));
                // Converting through the root's inverse transform keeps the dip pointing straight
                // down in the world, whatever the parent's rotation or scale.
                Vector3 local = e.root.transform.InverseTransformVector(drop);
                // Offsets are in local orb diameters: up to 3 diameters on the x and z axes and
                // 1.35 on y, each orb at its own slightly different frequency.
                e.orbs[i].localPosition = e.bases[i] + d * new Vector3(
                    3f * Mathf.Sin(t*(.75f + i*.11f) + phase),
                    1.35f * bank,
                    3f * Mathf.Cos(t*(.65f + i*.09f) + phase)) + local;
            }
        }
    }

    /// <summary>
    /// Removes entries whose renderer or root is gone, restoring the renderer's enabled state if it
    /// still exists. It then checks every unattached MeshFilter in loaded scenes and attaches
    /// effects to matches.
    /// </summary>
    void Scan()
    {
        // Keys are collected first and removed afterwards, because the dictionary cannot change
        // while it is being enumerated.
        List<int> stale = new List<int>();
        foreach (var kv in attached)
            if (kv.Value.original == null || kv.Value.root == null)
            { if (kv.Value.root != null) Destroy(kv.Value.root); if (kv.Value.original != null) kv.Value.original.enabled = kv.Value.originalEnabled; stale.Add(kv.Key); }
        foreach (int id in stale) attached.Remove(id);

        int candidates = 0, matched = 0;
        foreach (MeshFilter f in FindObjectsOfType<MeshFilter>())
        {
            // Filters that already carry an effect are skipped before any mesh inspection.
            if (f == null || f.sharedMesh == null || attached.ContainsKey(f.GetInstanceID())) continue;
            ++candidates;
            Mesh m = f.sharedMesh;
            Vector3[] positions; float diameter;
            if (!Matches(m, out positions, out diameter))
            {
                // Non-matching meshes are only reported when their mesh or object name contains
                // one of these markers, and once per filter.
                if ((m.name.IndexOf("Dancing", StringComparison.OrdinalIgnoreCase) >= 0 || m.name.IndexOf("SV_Six", StringComparison.OrdinalIgnoreCase) >= 0 || f.name.IndexOf("Dancing", StringComparison.OrdinalIgnoreCase) >= 0) && reported.Add(f.GetInstanceID()))
                    Logger.LogWarning("Unmatched candidate: " + m.name + " vertices=" + m.vertexCount + " bounds=" + m.bounds.size + " readable=" + m.isReadable);
                continue;
            }
            ++matched;
            MeshRenderer r = f.GetComponent<MeshRenderer>();
            // Matched meshes with a missing or disabled renderer, or outside a valid scene, are
            // skipped without logging and checked again on later scans.
            if (r == null || !r.enabled || !f.gameObject.scene.IsValid()) continue;
            // Shader setup happens only once a match exists; on failure the original mesh stays
            // visible.
            if (!MaterialsReady()) { if (reported.Add(f.GetInstanceID())) Logger.LogWarning("Required effect shaders unavailable; original retained."); continue; }
            // Attach rethrows after undoing its own work, so a failure here logs once and the
            // filter can be retried on the next scan.
            try { Attach(f, r, positions, diameter); }
            catch (Exception ex) { if (reported.Add(f.GetInstanceID())) Logger.LogError("Effects attach failed: " + ex); }
        }
        ++scanCount;
        // nextSummary starts at zero, so the first scan logs a summary and later ones log at most
        // every 30 seconds.
        if (Time.unscaledTime >= nextSummary)
        { nextSummary = Time.unscaledTime + 30f; Logger.LogInfo("V6.12.1 scan: " + candidates + " meshes; " + matched + " new fingerprints; " + attached.Count + " active attachments; scan " + scanCount); }
    }

    /// <summary>
    /// Builds the eight-orb hierarchy under the mesh's transform. Only after every part exists does
    /// it show the effect and hide the original renderer. On any exception it restores the
    /// renderer, destroys the partial hierarchy and rethrows to Scan.
    /// </summary>
    void Attach(MeshFilter f, MeshRenderer r, Vector3[] positions, float diameter)
    {
        Effect e = new Effect();
        e.original = r; e.originalEnabled = r.enabled;
        e.root = new GameObject("SV_DancingLights_EffectsOnly");
        // worldPositionStays is false, so the root takes the mesh's local space and the mesh-local
        // positions from Matches can be used directly.
        e.root.transform.SetParent(f.transform, false);
        e.root.layer = f.gameObject.layer;
        // Keep disabled until all authored components exist.
        e.root.SetActive(false);
        try
        {
            e.diameter = diameter;
            Vector3[] eight = ExpandToEight(positions);
            for (int i = 0; i < 8; ++i)
            {
                Vector3 pos = eight[i]; e.bases[i] = pos;
                GameObject orb = new GameObject("Dancing orb " + i);
                orb.layer = f.gameObject.layer;
                orb.transform.SetParent(e.root.transform, false); orb.transform.localPosition = pos; e.orbs[i] = orb.transform;

                GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                core.name = "Orb core"; core.layer = f.gameObject.layer;
                core.transform.SetParent(orb.transform, false); core.transform.localScale = Vector3.one * e.diameter;
                // Destroy is deferred to the end of the frame, so the collider is also disabled to
                // stop it taking part in physics meanwhile.
                Collider col = core.GetComponent<Collider>(); if (col != null) { col.enabled = false; Destroy(col); }
                MeshRenderer cr = core.GetComponent<MeshRenderer>();
                cr.sharedMaterial = coreMat;
                // A property block gives each sphere its own colour while all of them share one
                // coreMat.
                MaterialPropertyBlock cb = new MaterialPropertyBlock();
                cb.SetColor("_Color", colors[i]);
                cr.SetPropertyBlock(cb);
                cr.shadowCastingMode = ShadowCastingMode.Off; cr.receiveShadows = false;

                // World diameter is the local diameter times the largest absolute lossy scale
                // axis, floored at 0.005. For example, a local diameter of 0.1 under a scale of
                // (2, 3, 1) gives 0.3.
                Vector3 worldScale = orb.transform.lossyScale;
                float worldDiameter = Mathf.Max(.005f, e.diameter * Mathf.Max(
                    Mathf.Abs(worldScale.x), Mathf.Max(
                    Mathf.Abs(worldScale.y), Mathf.Abs(worldScale.z))));
                AddParticles(orb.transform, colors[i], worldDiameter, false);
                e.worldDiameter[i] = worldDiameter;
                // A null result here only leaves this orb without mist; the rest of the orb is
                // still built.
                e.mist[i] = AddTrailMist(orb.transform, colors[i], worldDiameter);

                Light light = orb.AddComponent<Light>();
                light.type = LightType.Point; light.color = colors[i];
                light.range = 2f;
                light.intensity = 1.3f;
                light.renderMode = LightRenderMode.ForcePixel;
                light.shadows = LightShadows.None;
                light.cullingMask = ~0;
            }
            // Activating the root only once makes all the new components start in their finished
            // configuration.
            e.root.SetActive(true);
            foreach (ParticleSystem particle in e.root.GetComponentsInChildren<ParticleSystem>()) particle.Play();
            // The original is hidden only after the effect is complete and active, so a failure
            // earlier never leaves both missing.
            r.enabled = false;
            attached.Add(f.GetInstanceID(), e);
            Logger.LogInfo("V5.4 effects attached: mesh=" + f.sharedMesh.name + " vertices=" + f.sharedMesh.vertexCount + " bounds=" + f.sharedMesh.bounds.size + " world=" + r.bounds.size + "; 8 animated cores, spark trails, tapered trail mist and 8 point lights. Visual verification required.");
        }
        catch
        { r.enabled = e.originalEnabled; Destroy(e.root); throw; }
    }

    /// <summary>
    /// Adds a looping billboard particle system on a child of parent. Attach always passes mist =
    /// false, giving world-space spark trails of up to 180 particles with a 2.8 to 3.4 second
    /// lifetime. Playback is left to the caller.
    /// </summary>
    void AddParticles(Transform parent, Color tint, float diameter, bool mist)
    {
        GameObject go = new GameObject(mist ? "Soft mist" : "Spark trail");
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Stops and clears any particles the new system may emit, since Attach starts playback
        // itself after activation.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.loop = true; main.playOnAwake = false;
        // Sparks simulate in world space so they stay behind the moving orb as a trail.
        main.simulationSpace = mist ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
        // Shape scaling lets parent scale affect the emitter shape but not particle size, so sizes
        // stay in the world units passed in.
        main.scalingMode = ParticleSystemScalingMode.Shape;
        main.startLifetime = mist ? new ParticleSystem.MinMaxCurve(.18f, .38f) : new ParticleSystem.MinMaxCurve(2.8f, 3.4f);
        // Sparks drift slowly at a quarter of the diameter per second; with the shape module
        // disabled below, they leave from the orb's centre.
        main.startSpeed = mist ? 0f : diameter * .25f;
        main.startSize = mist ? diameter*3.4f : new ParticleSystem.MinMaxCurve(diameter*.1f, diameter*.32f);
        main.startColor = new Color(tint.r, tint.g, tint.b, mist ? .28f : .9f);
        main.maxParticles = mist ? 48 : 180;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = true; emission.rateOverTime = mist ? 24f : 45f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = false;

        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
        color.enabled = true;
        // Alpha fades in over the first 12% of a particle's life, drops to 0.7 by 40% and reaches
        // zero at death.
        Gradient g = new Gradient();
        g.SetKeys(new GradientColorKey[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},
            new GradientAlphaKey[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.12f),new GradientAlphaKey(.7f,.4f),new GradientAlphaKey(0,1)});
        color.color = new ParticleSystem.MinMaxGradient(g);

        ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = particleMat;
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        rend.receiveShadows = false;
    }

    /// <summary>
    /// Builds the world-space mist trail for one orb from large, randomly rotated puffs using the
    /// noise texture. Any failure destroys the partial object, logs a warning and returns null, so
    /// the orb keeps its sparks and light.
    /// </summary>
    ParticleSystem AddTrailMist(Transform parent, Color tint, float diameter)
    {
        GameObject go = null;
        try
        {
            go = new GameObject("Tapered trail mist");
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true; main.playOnAwake = false;
            // World simulation leaves each puff behind along the orb's path.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.9f, 3.5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(diameter*3.2f,
                diameter*5.1f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI*2f);
            main.startColor = new Color(tint.r,tint.g,tint.b,.14f);
            // This must not exceed the Effect.mistBuffer length of 180, or LateUpdate would only
            // read back part of the particles.
            main.maxParticles = 180;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true; 
            emission.rateOverTime = 42f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},
                // Starts dense and fades out over the puff's lifetime.
                new[]{new GradientAlphaKey(.92f,0),new GradientAlphaKey(.58f,.24f),
                    new GradientAlphaKey(.22f,.7f),new GradientAlphaKey(0,1)});
            color.color = new ParticleSystem.MinMaxGradient(g);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Puffs swell quickly to full size, then taper over their lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, .1f),
                    new Keyframe(.035f, .38f),
                    new Keyframe(.12f, 1.02f),
                    new Keyframe(.18f, 1f),
                    new Keyframe(.45f, .62f),
                    new Keyframe(1f, .12f)));

            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mistMat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return ps;
        }
        catch (Exception ex)
        {
            // The object is deactivated first so it does not run during the rest of the frame
            // before the deferred Destroy.
            if (go != null) { go.SetActive(false); Destroy(go); }
            Logger.LogWarning("Optional tapered trail mist failed; retaining spark trails and lights: " + ex);
            return null;
        }
    }

    /// <summary>
    /// Runs after Update has moved the orbs and overrides each mist particle's colour by its
    /// distance from its orb's current position. Puffs touching the orb become clear and those
    /// farther behind become opaque.
    /// </summary>
    void LateUpdate()
    {
        foreach (Effect e in attached.Values)
        {
            if (e.root == null || e.original == null) continue;
            for (int i = 0; i < e.orbs.Length; ++i)
            {
                ParticleSystem ps = e.mist[i];
                if (ps == null || e.orbs[i] == null) continue;
                // Fade puffs near the orb: emptiest beside it, densest a little way behind.
                float d = e.worldDiameter[i];
                Vector3 p = e.orbs[i].position;
                // Copies up to 180 live particles into the shared buffer and returns how many were
                // written.
                int n = ps.GetParticles(e.mistBuffer);
                float sizeScale = d*.34f;
                for (int j = 0; j < n; ++j)
                {
                    var part = e.mistBuffer[j];
                    float s = part.GetCurrentSize(ps) * sizeScale;
                    // Gap between the puff's edge and the orb's surface, using the puff's current
                    // size scaled by 0.34 of the world diameter.
                    float gap = Vector3.Distance(part.position, p) - s - d*.5f;
                    // Density rises smoothly from 0 at zero gap to 1 at 2.4 diameters. With a gap
                    // of 1.2 diameters the ratio is 0.5, smoothstep gives 0.5, and alpha becomes
                    // 0.86 × 0.25 = 0.215.
                    float density = Mathf.SmoothStep(0f,1f,Mathf.Clamp01(gap/(d*2.4f)));
                    Color c = colors[i];
                    c.a = .86f*density*density;
                    // Writing startColor replaces the puff's base colour each frame, so the
                    // lifetime gradient is then applied on top of this alpha.
                    part.startColor = c;
                    e.mistBuffer[j] = part;
                }
                ps.SetParticles(e.mistBuffer, n);
            }
        }
    }

    /// <summary>
    /// Restores every hidden renderer to its saved enabled state, destroys each effect hierarchy,
    /// and then frees the shared materials and textures that MaterialsReady created.
    /// </summary>
    void OnDestroy()
    {
        foreach (Effect e in attached.Values)
        {
            if (e.original != null) e.original.enabled = e.originalEnabled;
            if (e.root != null) Destroy(e.root);
        }
        if (coreMat != null) Destroy(coreMat);
        if (particleMat != null) Destroy(particleMat);
        if (softTexture != null) Destroy(softTexture);
        if (mistMat != null) Destroy(mistMat);
        if (mistTexture != null) Destroy(mistTexture);
    }
}
