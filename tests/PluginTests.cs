using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in engine keeps its scene in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    static readonly Vector3 PropPosition = new Vector3(3f, 1f, 2f);
    readonly StringWriter log = new StringWriter();

    /// <summary>
    /// xUnit builds a new instance for each test, so the static scene is reset and Console
    /// redirected before every test, and Lines only ever sees this test's output.
    /// </summary>
    public PluginTests() { Engine.Reset(); Console.SetOut(log); }

    static MeshRenderer Prop(Mesh mesh = null, float scale = 1f) => GameHost.AddProp("Prop", mesh ?? GameHost.SixOrbMesh(1f), PropPosition, scale);
    /// <summary>
    /// Steps of 0.25 s until t reaches seconds, so Run(.25f) is one frame and Run(1f) is four; 0.25
    /// is exact in binary, so the frame count never drifts.
    /// </summary>
    static void Run(float seconds) { for (float t = 0f; t < seconds; t += .25f) Engine.RunFrame(.25f); }
    int Lines(string text) => log.ToString().Split('\n').Count(line => line.Contains(text));
    static Light[] Orbs(MeshRenderer prop) => prop.gameObject.GetComponentsInChildren<Light>();
    /// <summary>
    /// SingleOrDefault gives null when no root exists and throws if two share the name, so tests
    /// also catch a duplicated root.
    /// </summary>
    static GameObject Root() => Object.FindObjectsOfType<Transform>().SingleOrDefault(t => t.name == "SV_DancingLights_EffectsOnly")?.gameObject;

    // With time held at 0, orb i stands at its base plus the dance's offset at t = 0, in the prop's space.
    static Vector3[] Bases(MeshRenderer prop, float scale, float diameter) => Orbs(prop).Select((orb, i) =>
    {
        float phase = i * Mathf.PI / 4f, bank = Mathf.Sin(2f * phase);
        // Worked value for i = 3: phase = 3π/4 and bank = sin(3π/2) = -1, so y = 1.35·(-1) -
        // 6.772·1² = -8.122 and dance = diameter·(2.121, -8.122, -2.121); for i = 0, bank is 0 and
        // dance = diameter·(0, 0, 3).
        Vector3 dance = diameter * new Vector3(3f * Mathf.Sin(phase), 1.35f * bank - 6.772f * Mathf.Pow(Mathf.Max(0f, -bank), 2f), 3f * Mathf.Cos(phase));
        // Removing PropPosition and dividing by scale puts the position in the prop's space; this
        // assumes the prop has no rotation.
        return (orb.transform.position - PropPosition) / scale - dance;
    }).ToArray();

    static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");

    [Fact]
    public void LoadLogsTheBanner()
    {
        GameHost.LoadPlugins();
        string source = typeof(DancingLightsRuntime).GetCustomAttribute<BepInPlugin>().Name;
        Assert.Contains("[Info   :" + source + "] V6.12.1 exact colored asset compatibility patch", log.ToString());
    }

    [Fact]
    public void ReadablePropIsReplacedByEightOrbsAtItsSpheres()
    {
        // A frozen clock keeps every orb at its t = 0 dance offset, which Bases relies on.
        Time.timeScale = 0f;
        MeshRenderer prop = Prop(scale: 2f);
        GameHost.LoadPlugins(); Run(.25f);
        Assert.False(prop.enabled);
        Assert.Equal(1, Lines("effects attached"));
        Light[] orbs = Orbs(prop);
        Assert.Equal(8, orbs.Length);
        Vector3[] bases = Bases(prop, 2f, .07021f);
        // The first six orbs sit on the mesh's six sphere centres; the last two straddle their
        // mean and must be more than 0.1 apart.
        for (int i = 0; i < 6; ++i) AssertNear(GameHost.OrbCentre(i, 1f), bases[i]);
        Vector3 middle = Enumerable.Range(0, 6).Aggregate(Vector3.zero, (sum, i) => sum + GameHost.OrbCentre(i, 1f)) / 6f;
        AssertNear(middle, (bases[6] + bases[7]) / 2f);
        Assert.True(Vector3.Distance(bases[6], bases[7]) > .1f);
        Color[] palette = { new Color(1f,.68f,.10f), new Color(1f,.09f,.12f), new Color(.10f,.38f,1f), new Color(.66f,.30f,1f) };
        // i % 3 gives orbs 0 to 5 the first three colours in turn (0,1,2,0,1,2), and orbs 6 and 7
        // both take the fourth.
        for (int i = 0; i < 8; ++i) Assert.Equal(palette[i < 6 ? i % 3 : 3], orbs[i].color);
        Assert.Empty(prop.gameObject.GetComponentsInChildren<Collider>());
        Assert.Equal(8, prop.gameObject.GetComponentsInChildren<MeshRenderer>().Count(r => r.name == "Orb core"));

        // Four frames at normal speed must leave every one of the sixteen systems, two per orb,
        // holding particles; the 180-slot buffer only caps how many are read.
        Time.timeScale = 1f; Run(1f);
        ParticleSystem[] systems = prop.gameObject.GetComponentsInChildren<ParticleSystem>();
        Assert.Equal(16, systems.Length);
        Assert.All(systems, ps => Assert.True(ps.GetParticles(new ParticleSystem.Particle[180]) > 0));
    }

    [Fact]
    public void UnreadablePropGetsItsOrbsAtTheAuthoredCentres()
    {
        Time.timeScale = 0f;
        // With the mesh data uploaded as not readable, centres come from GameHost.Centres scaled
        // into the mesh bounds (b.min + size·centre), and the orb diameter grows with b.size.x.
        Mesh mesh = GameHost.SixOrbMesh(1f); mesh.UploadMeshData(true);
        MeshRenderer prop = Prop(mesh, 1.5f);
        GameHost.LoadPlugins(); Run(.25f);
        Assert.False(prop.enabled);
        Bounds b = mesh.bounds;
        Vector3[] bases = Bases(prop, 1.5f, b.size.x * .07021f);
        for (int i = 0; i < 6; ++i) AssertNear(b.min + Vector3.Scale(b.size, GameHost.Centres[i]), bases[i]);
    }

    [Fact]
    public void NearMissIsReportedOnceAndLeftAlone()
    {
        MeshRenderer miss = Prop(new Mesh { name = "SV_Six_Lights_LOD1" });
        MeshRenderer other = Prop(new Mesh { name = "Rock" });
        // Twenty-eight frames must still give one report line for the near-named empty mesh, and
        // none for "Rock".
        GameHost.LoadPlugins(); Run(7f);
        Assert.Equal(1, Lines("Unmatched candidate: SV_Six_Lights_LOD1 vertices=0"));
        Assert.Equal(1, Lines("Unmatched candidate"));
        Assert.True(miss.enabled && other.enabled);
        Assert.Null(Root());
    }

    [Fact]
    public void OrbsDanceInScaledTimeWhileScansKeepUnscaledTime()
    {
        MeshRenderer prop = Prop();
        GameHost.LoadPlugins(); Run(.5f);
        Vector3[] Positions() => Orbs(prop).Select(o => o.transform.position).ToArray();
        Vector3[] before = Positions();
        Engine.RunFrame(.25f);
        // At normal time every orb must move within one frame.
        Assert.All(before.Zip(Positions()), pair => Assert.True(Vector3.Distance(pair.First, pair.Second) > 1e-4f));

        // With time frozen, the prop added afterward must still be replaced within ten frames
        // while the orbs stay exactly where they were, so scanning does not depend on scaled time.
        Time.timeScale = 0f; Engine.RunFrame(.25f);
        Vector3[] frozen = Positions();
        MeshRenderer late = Prop();
        Run(2.5f);
        Assert.Equal(frozen, Positions());
        Assert.False(late.enabled);
    }

    [Fact]
    public void MistFadesBesideItsOrb()
    {
        MeshRenderer prop = Prop();
        GameHost.LoadPlugins(); Run(3f);
        float d = .07021f;
        var buffer = new ParticleSystem.Particle[180];
        var near = new List<float>(); var far = new List<float>();
        foreach (Light orb in Orbs(prop))
        {
            ParticleSystem mist = orb.gameObject.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "Tapered trail mist");
            int n = mist.GetParticles(buffer);
            for (int j = 0; j < n; ++j)
            {
                // Particle positions are compared straight with the orb's world position, so the
                // mist's particles must be held in world coordinates.
                float distance = Vector3.Distance(buffer[j].position, orb.transform.position);
                if (distance < d * .5f) near.Add(buffer[j].startColor.a);
                if (distance > d * 4f) far.Add(buffer[j].startColor.a);
            }
        }
        Assert.NotEmpty(near); Assert.NotEmpty(far);
        Assert.All(near, a => Assert.Equal(0f, a));
        // Only particles within half a diameter of their orb (alpha 0) or beyond four diameters
        // (alpha 0.86) are sampled; both lists must be non-empty after twelve frames.
        Assert.All(far, a => Assert.Equal(.86f, a, 1e-4f));
    }

    [Fact]
    public void MissingShadersKeepThePropUntilTheyAreThere()
    {
        List<Shader> shipped = Engine.Shaders;
        // The shipped list is kept so it can be put back; while the list is empty, twenty frames
        // must log the warning exactly once and leave the prop shown.
        Engine.Shaders = new List<Shader>();
        MeshRenderer prop = Prop();
        GameHost.LoadPlugins(); Run(5f);
        Assert.True(prop.enabled);
        Assert.Equal(1, Lines("Required effect shaders unavailable; original retained."));
        Engine.Shaders = shipped; Run(2f);
        Assert.False(prop.enabled);
        Assert.NotNull(Root());
    }

    [Fact]
    public void StaleEffectsAreCleanedUp()
    {
        MeshRenderer prop = Prop();
        MeshFilter filter = prop.GetComponent<MeshFilter>();
        GameHost.LoadPlugins(); Run(.25f);
        GameObject root = Root();
        Mesh mesh = filter.sharedMesh;
        // Without its mesh the prop is not rebuilt at once, so the restored renderer shows.
        filter.sharedMesh = null; Object.Destroy(root); Run(2f);
        Assert.True(prop.enabled);
        Assert.Null(Root());
        // Putting the mesh back must rebuild the effects and hide the prop again within eight
        // frames.
        filter.sharedMesh = mesh; Run(2f);
        Assert.False(prop.enabled);
        Assert.NotNull(Root());
        // A destroyed prop renderer takes its surviving effect root with it.
        Object.Destroy(prop); Run(2f);
        Assert.Null(Root());
    }

    [Fact]
    public void SummaryCountsEveryThirtySeconds()
    {
        Prop();
        GameHost.LoadPlugins(); Run(31f);
        // 124 frames give exactly two summaries, the second at scan 16, so fifteen more scans run
        // between them.
        Assert.Equal(2, Lines("V6.12.1 scan:"));
        Assert.Equal(1, Lines("V6.12.1 scan: 1 meshes; 1 new fingerprints; 1 active attachments; scan 1"));
        // After the first scan only the eight orb cores are new meshes.
        Assert.Equal(1, Lines("V6.12.1 scan: 8 meshes; 0 new fingerprints; 1 active attachments; scan 16"));
    }

    [Fact]
    public void UnloadRestoresThePropAndRemovesTheEffects()
    {
        MeshRenderer prop = Prop();
        GameObject manager = GameHost.LoadPlugins(); Run(.25f);
        // One frame after the manager object is destroyed, the prop must be shown again and no
        // orbs or root left.
        Object.Destroy(manager); Engine.RunFrame(.25f);
        Assert.True(prop.enabled);
        Assert.Null(Root());
        Assert.Empty(Orbs(prop));
    }

    [Fact]
    public void FingerprintRejectsMeshesThatOnlyComeClose()
    {
        // Each orb takes a block of this many vertices, so orb k spans k·sphere to (k+1)·sphere.
        const int sphere = 646;
        Mesh Changed(Action<Mesh> change) { Mesh m = GameHost.SixOrbMesh(1f); change(m); return m; }
        Mesh Moved(Action<Vector3[]> move) => Changed(m => { Vector3[] v = m.vertices; move(v); m.vertices = v; });
        // The other cases keep the index count but use line topology, add a single triangle index,
        // zero every UV, or copy orb 4's vertices over orb 5.
        MeshRenderer[] props = new[] {
            Changed(m => m.SetIndices(new int[3552], MeshTopology.Lines, 5)),
            Changed(m => m.SetIndices(new int[3553], MeshTopology.Triangles, 5)),
            // Orb 1 raised: still six round orbs, but the box is too tall.
            Moved(v => { for (int i = sphere; i < 2 * sphere; ++i) v[i] += new Vector3(0f, .1f, 0f); }),
            // Y and Z swapped: the sorted ratios hold, the authored ones of an unreadable mesh don't.
            Changed(m => { m.vertices = m.vertices.Select(p => new Vector3(p.x, p.z, p.y)).ToArray(); m.UploadMeshData(true); }),
            Changed(m => m.uv = new Vector2[m.vertexCount]),
            Moved(v => Array.Copy(v, 4 * sphere, v, 5 * sphere, sphere)),
        }.Select(m => Prop(m)).ToArray();
        GameHost.LoadPlugins(); Run(.25f);
        Assert.All(props, p => Assert.True(p.enabled));
        // Each of the six props must be reported exactly once, and none replaced.
        Assert.Equal(props.Length, Lines("Unmatched candidate"));
        Assert.Null(Root());
    }
}
