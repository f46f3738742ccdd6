// The plug-in's jobs, loaded once and joined as the example does it.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class AltStonePortalTests
{
    /// <summary>
    /// The live value is stored as Color32 bytes, so 0.900 reads back as 230/255 = 0.902 and the
    /// other channels shift too.
    /// </summary>
    private const string Tinted = "RGBA(0.066, 0.900, 0.658, 1.000)";
    private const string LiveTinted = "RGBA(0.067, 0.902, 0.659, 1.000)";
    private static readonly string LoadLog;

    /// <summary>
    /// The static constructor runs once, so the plug-in is loaded once for all tests and its load
    /// log is kept here.
    /// </summary>
    static AltStonePortalTests() => LoadLog = Logged(() => Host.LoadPlugin());

    private static string Logged(Action action)
    {
        StringWriter log = new StringWriter();
        // Console output stays redirected to this writer after the call, until the next call
        // replaces it.
        Console.SetOut(log);
        action();
        return log.ToString();
    }

    /// <summary>
    /// Each call builds a fresh world and places a new copy of its portal.
    /// </summary>
    private static GameObject Place() => Object.Instantiate(Host.LoadWorld(Host.Names).GetPrefab("portal_stone"));

    /// <summary>
    /// Each requirement is printed as name:amount:amountPerLevel:recover.
    /// </summary>
    private static string Recipe(Piece piece) =>
        string.Join(" ", piece.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_amountPerLevel}:{r.m_recover}"));

    private static string Live(ParticleSystem particles)
    {
        // A one-slot buffer is enough because Host.Particles sets exactly one live particle.
        ParticleSystem.Particle[] live = new ParticleSystem.Particle[1];
        particles.GetParticles(live);
        return ((Color)live[0].startColor).ToString();
    }

    [Fact]
    public void WorldGivesEveryStonePortalItsRecipeUntilItCloses()
    {
        Assert.Contains("[Info   :Alt Stone Portal] Alt Stone Portal loaded; waiting for world prefabs.", LoadLog);
        ZNetScene scene = null;
        Assert.Contains("Applied portal_stone recipe", Logged(() => scene = Host.LoadWorld(Host.Names)));
        Piece piece = Object.Instantiate(scene.GetPrefab("portal_stone")).GetComponent<Piece>();
        Assert.Equal("Stone:30:0:True GreydwarfEye:10:0:True Wishbone:1:0:True", Recipe(piece));
        Assert.Equal("piece_stonecutter", piece.m_craftingStation.name);
        // A bare Piece named portal_stone, never copied from the prefab, gets the same recipe
        // while the world is open.
        Assert.Equal(Recipe(piece), Recipe(new GameObject("portal_stone").AddComponent<Piece>()));

        Object.Destroy(scene.gameObject);
        // Once the scene is destroyed, a new Piece keeps its empty default recipe.
        Assert.Equal("", Recipe(new GameObject("portal_stone").AddComponent<Piece>()));

        Assert.Contains("Unknown item prefab: Wishbone", Logged(() => scene = Host.LoadWorld("Stone", "GreydwarfEye", "piece_stonecutter")));
        // The check reads the prefab itself, since no copy has been made.
        Assert.Empty(scene.GetPrefab("portal_stone").GetComponent<Piece>().m_resources);
    }

    [Fact]
    public void PlacedStonePortalIsRecoloured()
    {
        GameObject portal = Place();
        TeleportWorld world = portal.GetComponent<TeleportWorld>();
        Material material = world.m_model.sharedMaterial;
        Assert.Equal("RGBA(0.037, 0.500, 0.366, 1.000) RGBA(0.074, 1.000, 0.732, 0.800)", $"{world.m_colorUnconnected} {world.m_colorTargetfound}");
        Assert.Equal(LiveTinted, Live(portal.transform.Find("_target_found_red").GetComponent<ParticleSystem>()));
        Assert.Equal("AltStonePortal_Wishbone_Test RGBA(0.147, 2.000, 1.463, 1.000)", $"{material.name} {material.GetColor("_EmissionColor")}");
        Assert.Equal("RGBA(0.800, 0.800, 0.800, 1.000) RGBA(0.400, 0.400, 0.400, 0.500)",
            string.Join(" ", ((Texture2D)material.GetTexture("_EmissiveTex")).GetPixels()));
    }

    [Fact]
    public void ConnectionEffectIsTintedButBlackSuckIsNot()
    {
        // Single also asserts that the connection list holds exactly one effect.
        GameObject effect = Place().GetComponent<TeleportWorld>().m_connected.Create().Single();
        ParticleSystem[] particles = effect.GetComponentsInChildren<ParticleSystem>(true);
        Assert.Equal("RGBA(0.074, 1.000, 0.732, 1.000)", effect.GetComponent<Light>().color.ToString());
        Assert.Equal($"{Tinted} {LiveTinted}", $"{particles[0].main.startColor.color} {Live(particles[0])}");
        // particles[1] is the Black_suck child, because the effect's own components are listed
        // before its children's; it keeps Glow, and its live colour shows the byte rounding.
        Assert.Equal($"{Host.Glow} RGBA(0.902, 0.298, 0.102, 1.000)", $"{particles[1].main.startColor.color} {Live(particles[1])}");
    }
}
