// Stands in for the game's world start: the scene's prefabs (items, a workbench, the player), ObjectDB, ZNetScene,
// the network, and on a client the local player with its map, messages, inventory screen, camera and console.
using System.Collections.Generic;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    private string m_playerName;
    private long m_playerID;

    private void Awake() => instance = this;

    /// <summary>The local player appears once the server has accepted the connection.</summary>
    public Player SpawnPlayer()
    {
        // Always at the world origin here; the game picks a spawn point, such as the start area or
        // the player's bed.
        Player player = Instantiate(m_playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer(m_playerID, m_playerName);
        player.OnSpawned();
        return player;
    }

    /// <summary>Builds the scene and joins the network; a client's player spawns once connected.</summary>
    public static void StartWorld(bool server, string language, string playerName, long playerID)
    {
        new Localization(language);
        GameObject prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        GameObject hammerTable = Prefab(prefabs, "_HammerPieceTable");
        PieceTable table = hammerTable.AddComponent<PieceTable>();
        List<GameObject> items = new List<GameObject>
        {
            Item(prefabs, "Coins", "$item_coins", 999, 1, 0f, null),
            Item(prefabs, "Wood", "$item_wood", 50, 1, 0f, null),
            Item(prefabs, "FineWood", "$item_finewood", 50, 1, 0f, null),
            Item(prefabs, "Bronze", "$item_bronze", 50, 1, 0f, null),
            Item(prefabs, "Hammer", "$item_hammer", 1, 1, 100f, table),
            Item(prefabs, "SwordBronze", "$item_sword_bronze", 1, 4, 200f, null),
            Item(prefabs, "DragonEgg", "$item_dragonegg", 1, 1, 0f, null)
        };

        GameObject workbench = Prefab(prefabs, "piece_workbench");
        workbench.AddComponent<ZNetView>();
        Piece workbenchPiece = workbench.AddComponent<Piece>();
        workbenchPiece.m_name = "$piece_workbench";
        workbenchPiece.m_category = Piece.PieceCategory.Crafting;
        workbenchPiece.m_resources = new[] { new Piece.Requirement { m_resItem = items[1].GetComponent<ItemDrop>(), m_amount = 10 } };
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        workbench.AddComponent<WearNTear>();
        table.m_pieces.Add(workbench);

        GameObject playerPrefab = Prefab(prefabs, "Player");
        playerPrefab.AddComponent<ZNetView>();
        playerPrefab.AddComponent<Player>();

        ObjectDB startDB = prefabs.AddComponent<ObjectDB>();
        startDB.m_items.AddRange(items);

        GameObject sceneObject = new GameObject("_ZNetScene");
        sceneObject.SetActive(false);
        ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items);
        scene.m_prefabs.Add(workbench);
        scene.m_prefabs.Add(playerPrefab);
        sceneObject.SetActive(true);

        GameObject dbObject = new GameObject("_ObjectDB");
        dbObject.SetActive(false);
        dbObject.AddComponent<ObjectDB>().m_items.AddRange(items);
        dbObject.SetActive(true);
        ObjectDB.instance.CopyOtherDB(startDB);

        Game game = new GameObject("_Game").AddComponent<Game>();
        game.m_playerPrefab = playerPrefab;
        game.m_playerName = playerName;
        game.m_playerID = playerID;
        ZNet.m_startAsServer = server;
        new GameObject("_ZNet").AddComponent<ZNet>();
        if (server) return;

        GameObject hud = new GameObject("_Hud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Minimap>();
        hud.AddComponent<InventoryGui>();
        hud.AddComponent<Console>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
    }

    private static GameObject Prefab(GameObject container, string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(container.transform, false);
        return prefab;
    }

    private static GameObject Item(GameObject container, string name, string token, int maxStack, int maxQuality, float durability, PieceTable pieces)
    {
        GameObject prefab = Prefab(container, name);
        ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = token;
        data.m_shared.m_maxStackSize = maxStack;
        data.m_shared.m_maxQuality = maxQuality;
        data.m_shared.m_maxDurability = durability;
        data.m_shared.m_buildPieces = pieces;
        data.m_durability = durability;
        data.m_dropPrefab = prefab;
        return prefab;
    }
}
