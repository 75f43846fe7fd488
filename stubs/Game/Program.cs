// Stand-in for the game and BepInEx's chainloader: builds in code the scene that the plugin looks for,
// loads the plugin as BepInEx does, runs a little over 30 s of frames of the stand-in engine and prints,
// in place of a screen, what a player would see; then quits as the game does.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

const float FrameTime = 1f / 30f;
Mesh imported = GameHost.SixOrbMesh(2f); imported.UploadMeshData(true);
MeshRenderer[] props = {
    GameHost.AddProp("Six-orb prop (readable)", GameHost.SixOrbMesh(2f), new Vector3(0f, 0f, 0f), 1f),
    GameHost.AddProp("Six-orb prop (imported without Read/Write)", imported, new Vector3(6f, 0f, 0f), 1.5f) };
GameObject manager = GameHost.LoadPlugins();
while (Time.unscaledTime < 31f) Engine.RunFrame(FrameTime);
Report("after " + Time.unscaledTime.ToString("0.0") + " s");
UnityEngine.Object.Destroy(manager);
Engine.RunFrame(FrameTime);
Report("after quitting");

void Report(string when)
{
    var buffer = new ParticleSystem.Particle[180];
    foreach (MeshRenderer prop in props)
    {
        Console.WriteLine(prop.name + " " + when + ": own renderer " + (prop.enabled ? "enabled" : "disabled"));
        foreach (Light light in prop.gameObject.GetComponentsInChildren<Light>())
        {
            ParticleSystem[] systems = light.gameObject.GetComponentsInChildren<ParticleSystem>();
            int sparks = systems.Single(p => p.name == "Spark trail").GetParticles(buffer);
            int mist = systems.Single(p => p.name == "Tapered trail mist").GetParticles(buffer);
            float[] alphas = buffer.Take(mist).Select(p => p.startColor.a).DefaultIfEmpty().ToArray();
            Console.WriteLine($"  {light.name} at {light.transform.position}: light {light.color}, {sparks} sparks, {mist} mist puffs, mist alpha {alphas.Min():0.00}..{alphas.Max():0.00}");
        }
    }
}

/// <summary>The game's side of the scene, for this program and the tests.</summary>
public static class GameHost
{
    const int Segments = 16, Bands = 37, SphereVertices = (Segments + 1) * (Bands + 1);

    /// <summary>Where the orbs sit, as fractions of the box (X, 0.58344 X, 0.71413 X).</summary>
    public static readonly Vector3[] Centres = {
        new Vector3(0.035103f,0.554926f,0.501153f), new Vector3(0.276033f,0.921862f,0.950844f),
        new Vector3(0.730555f,0.583151f,0.950844f), new Vector3(0.964897f,0.385570f,0.501153f),
        new Vector3(0.714086f,0.075086f,0.049156f), new Vector3(0.274386f,0.385570f,0.051463f)
    };

    public static Vector3 OrbCentre(int orb, float x) => Vector3.Scale(new Vector3(x, .58344f * x, .71413f * x), Centres[orb]);

    /// <summary>
    /// The six-orb mesh: six UV spheres of diameter 0.07021 X, one submesh each, each sphere's UVs laid
    /// into its own atlas cell, a quarter wide, orbs 0-3 in the upper half and 4-5 in the lower.
    /// </summary>
    public static Mesh SixOrbMesh(float x)
    {
        var vertices = new Vector3[6 * SphereVertices];
        var uv = new Vector2[vertices.Length];
        float radius = .07021f * x / 2f;
        for (int orb = 0; orb < 6; ++orb)
        {
            float u0 = orb % 4 * .25f + .0078125f, v0 = orb < 4 ? .515625f : .015625f;
            for (int band = 0; band <= Bands; ++band) for (int seg = 0; seg <= Segments; ++seg)
            {
                float lat = Mathf.PI * band / Bands, lon = 2f * Mathf.PI * seg / Segments;
                int i = orb * SphereVertices + band * (Segments + 1) + seg;
                vertices[i] = OrbCentre(orb, x) + radius * new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), -Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                uv[i] = new Vector2(u0 + .203125f * seg / Segments, v0 + .46875f * band / Bands);
            }
        }
        var mesh = new Mesh { name = "SV_SixOrbs", vertices = vertices, uv = uv, subMeshCount = 6 };
        for (int orb = 0; orb < 6; ++orb)
        {
            var indices = new int[Segments * Bands * 6];
            for (int band = 0, k = 0; band < Bands; ++band) for (int seg = 0; seg < Segments; ++seg)
            {
                int a = orb * SphereVertices + band * (Segments + 1) + seg, b = a + Segments + 1;
                foreach (int i in new[] { a, b, a + 1, a + 1, b, b + 1 }) indices[k++] = i;
            }
            mesh.SetIndices(indices, MeshTopology.Triangles, orb);
        }
        return mesh;
    }

    public static MeshRenderer AddProp(string name, Mesh mesh, Vector3 position, float scale)
    {
        var go = new GameObject(name);
        go.transform.localPosition = position; go.transform.localScale = Vector3.one * scale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        return go.AddComponent<MeshRenderer>();
    }

    /// <summary>As BepInEx's chainloader: each [BepInPlugin] class of the plugin's assembly goes onto one manager.</summary>
    public static GameObject LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        foreach (Type type in Assembly.Load("DancingLightsRuntime").GetTypes())
            if (type.IsDefined(typeof(BepInPlugin), false)) manager.AddComponent(type);
        return manager;
    }
}
