// Stand-in for Valheim's game code (assembly_valheim.dll, global namespace as in the game): the members
// that the plug-in and the example use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new();

    private void Awake()
    {
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    private void OnDestroy()
    {
        m_namedPrefabs.Clear();
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    private void Awake()
    {
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour
{
    public Color m_colorUnconnected;
    public Color m_colorTargetfound;
    public MeshRenderer m_model;
    public EffectList m_connected = new();

    private void Awake()
    {
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// Takes no position, rotation or parent here, unlike the game's Create; each prefab is only
    /// copied and activated.
    /// </summary>
    public GameObject[] Create() => Array.ConvertAll(m_effectPrefabs, UnityEngine.Object.Instantiate);
}
