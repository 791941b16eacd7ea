/*
 * Two checks of the bounty board build piece. The first starts a world inside the test process and
 * inspects the Hammer's piece table, the ZNetScene prefabs, localization and the live binding of
 * the crafting-cost setting. The second runs a server and two client processes, with only Alice on
 * the admin list, and reads their output to confirm that the admin places the board and pays its
 * cost while the other player is refused and keeps his materials.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BountyHuntercontract.Tests
{
    public class PieceTests
    {
        [Fact]
        public void WorldStartPutsTheBoardInTheHammerTableAndZNetScene()
        {
            // Points Unity's data path and BepInEx's paths at a fresh root, and skips loading the
            // plug-in if an earlier test in this process already did.
            string root = HostRun.NewRoot();
            Application.persistentDataPath = root;
            Paths.SetRoot(root);
            if (!Chainloader.PluginInfos.ContainsKey(BountyHuntercontractPlugin.ModGUID))
                Chainloader.LoadPlugins(typeof(BountyHuntercontractPlugin).Assembly);
            // A free port keeps the in-process server from colliding with other runs.
            ZNet.m_port = HostRun.FreePort();
            Game.StartWorld(true, "English", "Server", 1);

            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece piece = table.m_pieces.Single(prefab => prefab.name == "BH_BOARDBOUNTY").GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
            Assert.Equal("piece_workbench", piece.m_craftingStation.gameObject.name);
            Assert.Equal(new[] { "FineWood x10", "Bronze x2" }, piece.m_resources.Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount));
            Assert.Equal("Bounty Board", Localization.instance.Localize(piece.m_name));
            Assert.Same(piece.gameObject, ZNetScene.instance.GetPrefab("BH_BOARDBOUNTY"));
            // A second prefab, BHC_BountyBoard, is registered and found by the stable hash of its
            // name.
            Assert.Equal("BHC_BountyBoard", ZNetScene.instance.GetPrefab("BHC_BountyBoard".GetStableHashCode()).name);
            Assert.True(piece.transform.Cast<Transform>().Count(child => child.name == "_snappoint") >= 4);

            // An edited config entry reaches the piece at once.
            ConfigEntry<string> costs = BountyHuntercontractPlugin.Instance.Config.Bind("BH_BOARDBOUNTY", "Crafting Costs", string.Empty);
            // Costs are stored as Prefab:Amount:Recover entries separated by commas. Setting
            // "Wood:3:False" replaces both requirements with one Wood x3 that is not recovered.
            Assert.Equal("FineWood:10:True,Bronze:2:True", costs.Value);
            costs.Value = "Wood:3:False";
            Assert.Equal("Wood x3 False", string.Join(",", piece.m_resources.Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount + " " + r.m_recover)));
            // Restores the default cost and destroys ZNet, so later tests in the same process do
            // not see this world's state.
            costs.Value = (string)costs.DefaultValue;
            Object.DestroyImmediate(ZNet.instance.gameObject);
        }

        [Fact]
        public void AnAdminPlacesTheBoardPayingItsCostAndOthersAreRefused()
        {
            int port = HostRun.FreePort();
            // The admin list holds id 1001, which is Alice's. Both clients run the same build
            // script, followed by an inventory printout.
            HostRun server = HostRun.Server(port, "wait 60\nquit", files: new Dictionary<string, string> { ["adminlist.txt"] = "1001" });
            const string script = "waitfor Connected to server\n" + HostRun.BuildBoard + "inv\nquit";
            // Alice plays in Brazilian Portuguese, which is why her checks look for Portuguese
            // text.
            HostRun admin = HostRun.Client(port, "Alice", 1001, script, "Portuguese_Brazilian");
            HostRun player = HostRun.Client(port, "Bob", 1002, script);

            string adminOutput = admin.Finish().Output;
            string playerOutput = player.Finish().Output;
            // The server only serves the clients; it is stopped once they are done.
            server.Finish(0);
            Assert.DoesNotContain("ZNetScene Awake completed before PieceManager", adminOutput);
            Assert.Contains("Placed Quadro de recompensas", adminOutput);
            // Only the inventory printout is searched, and it must show no fine wood or bronze
            // left after paying.
            string adminInventory = adminOutput.Substring(adminOutput.IndexOf("Inventory of Alice"));
            Assert.DoesNotContain("Madeira nobre x", adminInventory);
            Assert.DoesNotContain("Bronze x", adminInventory);
            // Bob is refused and still holds the ten fine wood the cost would have taken.
            Assert.Contains("Only an admin can build this", playerOutput);
            Assert.Contains("Could not place BH_BOARDBOUNTY", playerOutput);
            Assert.Contains("Fine wood x10", playerOutput);
        }
    }
}
