// The start, doing the host's part: loads the plug-in and a world of the prefabs named, places and connects a
// stone portal, closes the world, and prints what the plug-in did.
using System;
using System.Linq;
using AltStonePortal;
using UnityEngine;
using Object = UnityEngine.Object;

// The plug-in is loaded before the world, as in the tests, where the recipe is logged as applied
// while LoadWorld runs.
Host.LoadPlugin();
// Names given on the command line replace the defaults. Leaving one out, as in "Stone GreydwarfEye
// piece_stonecutter", makes the plug-in log that Wishbone is unknown and leaves the portal's
// recipe empty.
ZNetScene scene = Host.LoadWorld(args.Length > 0 ? args : Host.Names);

// Instantiate copies the inactive prefab and activates the copy, which wakes its components; the
// prefab itself stays asleep.
GameObject portal = Object.Instantiate(scene.GetPrefab("portal_stone"));
Piece piece = portal.GetComponent<Piece>();
TeleportWorld world = portal.GetComponent<TeleportWorld>();
// Instantiate remaps m_model to the copy's own MeshRenderer, but the Material is not part of the
// copied hierarchy, so copy and prefab share one material.
Material material = world.m_model.sharedMaterial;
// With no crafting station the name prints as blank, and an empty recipe prints as [].
Console.WriteLine($"Placed {portal.name}: recipe [{string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))}] at {piece.m_craftingStation?.name}");
Console.WriteLine($"  colours {world.m_colorUnconnected} {world.m_colorTargetfound}; material {material.name}, emission {material.GetColor("_EmissionColor")}");
Console.WriteLine($"  mask {string.Join(" ", ((Texture2D)material.GetTexture("_EmissiveTex")).GetPixels())}");
// Create copies each effect prefab. Here there is one, fx_portal_stone_connected, and
// GetComponentsInChildren lists its own particle system before Black_suck's.
foreach (GameObject effect in world.m_connected.Create())
{
    Console.WriteLine($"Created {effect.name}: light {effect.GetComponent<Light>().color}");
    foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
        Console.WriteLine($"  particles {particles.name}: start {particles.main.startColor.color}");
}

// Only OnDestroy reaches the scene's woken components, which clears ZNetScene's name map; the
// tests show new Pieces then get an empty recipe.
Object.Destroy(scene.gameObject);

// The host's part, which the tests share.
public static class Host
{
    /// <summary>
    /// The "piece_" prefix decides the component: piece_stonecutter becomes a CraftingStation, the
    /// other three become ItemDrops.
    /// </summary>
    public static readonly string[] Names = { "Stone", "GreydwarfEye", "Wishbone", "piece_stonecutter" };
    /// <summary>
    /// Lights and particles in Portal get this colour, and the tests compare against it.
    /// </summary>
    public static readonly Color Glow = new Color(0.9f, 0.3f, 0.1f, 1f);

    /// <summary>
    /// A new GameObject is active, so the Plugin's Awake and Start are sent inside AddComponent.
    /// </summary>
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // A ZNetScene woken with these item and station prefabs and portal_stone.
    public static ZNetScene LoadWorld(params string[] names)
    {
        GameObject root = new GameObject("_NetScene");
        // The root starts inactive so ZNetScene's Awake waits for the prefab list; awake at
        // AddComponent, it would map an empty list and GetPrefab would find nothing.
        root.SetActive(false);
        ZNetScene scene = root.AddComponent<ZNetScene>();
        foreach (string name in names)
        {
            GameObject prefab = Prefab(name);
            if (name.StartsWith("piece_"))
                prefab.AddComponent<CraftingStation>();
            else
                prefab.AddComponent<ItemDrop>();
            scene.m_prefabs.Add(prefab);
        }
        // portal_stone is always added last, whatever names were passed.
        scene.m_prefabs.Add(Portal());
        // Only the scene component wakes here; the prefabs are not children of the root and stay
        // asleep.
        root.SetActive(true);
        return scene;
    }

    // An inactive prefab: its components wake in its copies.
    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        // Components added while inactive are not woken until a copy is activated by Instantiate.
        prefab.SetActive(false);
        return prefab;
    }

    private static GameObject Portal()
    {
        GameObject portal = Prefab("portal_stone");
        portal.AddComponent<Piece>();
        TeleportWorld world = portal.AddComponent<TeleportWorld>();
        world.m_colorUnconnected = new Color(0.5f, 0.2f, 0.1f, 1f);
        world.m_colorTargetfound = new Color(1f, 0.4f, 0.2f, 0.8f);
        // The renderer sits on the portal itself, so Instantiate remaps m_model to the copy's
        // renderer.
        world.m_model = portal.AddComponent<MeshRenderer>();

        // The texture is 2 by 1, matching the two pixels set below.
        Texture2D emission = new Texture2D(2, 1, TextureFormat.RGBA32, false, false);
        emission.SetPixels(new[] { new Color(0.8f, 0.2f, 0.1f, 1f), new Color(0.1f, 0.3f, 0.4f, 0.5f) });
        Material material = new Material(Shader.Find("Custom/Creature"));
        material.SetTexture("_EmissiveTex", emission);
        material.SetColor("_EmissionColor", new Color(2f, 0.6f, 0.2f, 1f));
        world.m_model.sharedMaterial = material;

        // The test finds this child by name under the placed portal.
        Effects(Child(portal, "_target_found_red"));
        // The connection effect is a separate prefab, not a child of the portal, reached only
        // through m_connected.
        GameObject connected = Prefab("fx_portal_stone_connected");
        Effects(connected);
        // Black_suck gets particles but no light.
        Particles(Child(connected, "Black_suck"));
        world.m_connected.m_effectPrefabs = new[] { connected };
        return portal;
    }

    private static void Effects(GameObject owner)
    {
        owner.AddComponent<Light>().color = Glow;
        Particles(owner);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    // A particle system whose start colour and one live particle have the glow colour.
    private static void Particles(GameObject owner)
    {
        ParticleSystem particles = owner.AddComponent<ParticleSystem>();
        // MainModule is a struct whose setter writes through to the system, so assigning via this
        // local copy still changes the system.
        ParticleSystem.MainModule main = particles.main;
        main.startColor = Glow;
        // Particle.startColor is a Color32, so Glow is stored as bytes. The products 229.5, 76.5
        // and 25.5 round to the even 230, 76 and 26, and come back as RGBA(0.902, 0.298, 0.102,
        // 1.000).
        particles.SetParticles(new[] { new ParticleSystem.Particle { startColor = Glow } }, 1);
    }
}
