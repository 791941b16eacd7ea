/*
 * Registers custom build pieces from asset bundles embedded in this assembly and puts them into
 * the game each time ZNetScene or ObjectDB wakes or ObjectDB copies another database. Each
 * constructor loads or reuses its bundle, adds the piece to a static list and installs the Harmony
 * patches on first use. The RegisterAll postfix binds each piece's config once and calls Apply,
 * which writes the name, category, station and costs and adds the piece to its tools' build
 * tables. Config changes call Apply again. A prefix on PlacePiece stops non-admins from placing
 * AdminOnly pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace PieceManager;

[PublicAPI]
public class BuildPiece
{
	/// <summary>
	/// Every constructed piece, in order. A piece constructed after the patched Awake calls is only
	/// applied at the next one.
	/// </summary>
	internal static readonly List<BuildPiece> registeredPieces = new();
	private static readonly Dictionary<string, AssetBundle> loadedBundles = new();
	/// <summary>
	/// Stays null until the first piece is constructed; PatchOnce uses it as its installed-once
	/// flag.
	/// </summary>
	private static Harmony? harmony;

	/// <summary>Off: no piece gets config entries, whatever its NoConfig says.</summary>
	public static bool ConfigurationEnabled = true;

	public readonly GameObject Prefab;
	public readonly LocalizedText Name = new();
	public readonly LocalizedText Description = new();
	public readonly RequiredItemList RequiredItems = new();
	public readonly PieceCategoryChoice Category = new();
	public readonly PieceToolList Tool = new();
	public readonly CraftingStationChoice Crafting = new();
	/// <summary>
	/// A struct, so flags must be set on this field itself; setting them on a copy changes nothing.
	/// </summary>
	public SpecialProperties SpecialProperties;
	public readonly List<Conversion> Conversions = new();

	private PieceConfig? config;

	public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
	{
		// Prefab is null when the bundle has no asset of that name. The piece stays in the list,
		// and RegisterAll and CheckAdminOnly skip it.
		Prefab = LoadBundle(assetBundleFileName, folderName).LoadAsset<GameObject>(prefabName);
		registeredPieces.Add(this);
		PatchOnce();
	}

	private static AssetBundle LoadBundle(string fileName, string folderName)
	{
		// A bundle can be loaded once only; every piece of the same file shares it.
		if (loadedBundles.TryGetValue(fileName, out AssetBundle bundle)) return bundle;
		Assembly assembly = typeof(BuildPiece).Assembly;
		// With an assembly named MyMod, the default folder and the file "pieces", this gives
		// "MyMod.assets.pieces", so the bundle must be embedded under that folder.
		string resource = assembly.GetName().Name + "." + folderName + "." + fileName;
		// Left open: the bundle reads its assets from this stream for as long as it is loaded.
		Stream stream = assembly.GetManifestResourceStream(resource) ?? throw new FileNotFoundException("Embedded asset bundle not found: " + resource);
		return loadedBundles[fileName] = AssetBundle.LoadFromStream(stream);
	}

	private static void PatchOnce()
	{
		if (harmony != null) return;
		// The Harmony id comes from the assembly name, so each plug-in carrying this library
		// patches under its own id.
		harmony = new Harmony("PieceManager." + typeof(BuildPiece).Assembly.GetName().Name);
		// First among postfixes, so the plug-in's own ZNetScene/ObjectDB postfixes already find the piece.
		HarmonyMethod register = new(AccessTools.Method(typeof(BuildPiece), nameof(RegisterAll))) { priority = Priority.First };
		harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: register);
		harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: register);
		harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: register);
		harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.PlacePiece)), prefix: new HarmonyMethod(AccessTools.Method(typeof(BuildPiece), nameof(CheckAdminOnly))));
	}

	/// <summary>
	/// Matches the placed piece by GameObject name against the registered prefabs. A piece that is
	/// not AdminOnly, or a player who is admin or host, goes on to the original method. Otherwise
	/// the player sees a message, the result is false and the original is skipped, so nothing is
	/// placed. With no ZNet instance, AdminOnly pieces are blocked.
	/// </summary>
	private static bool CheckAdminOnly(Player __instance, Piece piece, ref bool __result)
	{
		bool adminOnly = registeredPieces.Any(registered => registered.SpecialProperties.AdminOnly && registered.Prefab != null && registered.Prefab.name == piece.gameObject.name);
		if (!adminOnly || (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost())) return true;
		__instance.Message(MessageHud.MessageType.Center, "Only an admin can build this");
		__result = false;
		return false;
	}

	/// <summary>
	/// Runs after every patched call, so each piece is applied again and again. The Contains checks
	/// in Apply keep prefabs and tool entries from doubling, and BindConfig returns early once
	/// bound.
	/// </summary>
	private static void RegisterAll()
	{
		foreach (BuildPiece piece in registeredPieces.Where(piece => piece.Prefab != null))
		{
			piece.BindConfig();
			piece.Apply();
		}
	}

	/// <summary>Puts the piece into the running world: its settings, ZNetScene and each tool's build table.</summary>
	internal void Apply()
	{
		Piece piece = Prefab.GetComponent<Piece>();
		if (piece == null) return;
		// A prefab named "MyWall" gets "piece_mywall" and "piece_mywall_description". The game's
		// own name and description stay when neither the selected language nor English has a text.
		string token = "piece_" + Prefab.name.ToLowerInvariant();
		if (Localization.instance != null)
		{
			string language = Localization.instance.GetSelectedLanguage();
			if (Name.For(language) is { } name)
			{
				Localization.instance.AddWord(token, name);
				piece.m_name = "$" + token;
			}
			if (Description.For(language) is { } description)
			{
				Localization.instance.AddWord(token + "_description", description);
				piece.m_description = "$" + token + "_description";
			}
		}
		// The category is mapped by member name, so each BuildPieceCategory name must also exist
		// in Piece.PieceCategory; otherwise Enum.Parse throws.
		piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), (config?.category.Value ?? Category.Category).ToString());
		// A bound config value overrides the code's choice. None gives no station, so none is
		// needed nearby.
		string? stationName = CraftingStationChoice.PrefabName(config?.station.Value ?? Crafting.Table);
		piece.m_craftingStation = stationName == null ? null : ZNetScene.instance?.GetPrefab(stationName)?.GetComponent<CraftingStation>();

		if (ZNetScene.instance != null)
		{
			ZNetScene scene = ZNetScene.instance;
			if (!scene.m_prefabs.Contains(Prefab)) scene.m_prefabs.Add(Prefab);
			// The piece is also registered under the stable hash of its name, replacing any entry
			// with the same hash.
			scene.m_namedPrefabs[Prefab.name.GetStableHashCode()] = Prefab;
		}
		// Costs and tools need ObjectDB. When ZNetScene wakes first, Apply stops here and finishes
		// on ObjectDB's Awake.
		if (ObjectDB.instance == null) return;
		// Once the config is bound, its text is the source of the costs. Item names that ObjectDB
		// does not know are dropped.
		IEnumerable<Requirement> requirements = config == null ? RequiredItems.Requirements : ParseRequirements(config.requirements.Value);
		piece.m_resources = requirements.Select(requirement => new Piece.Requirement
		{
			m_resItem = ObjectDB.instance.GetItemPrefab(requirement.itemName)?.GetComponent<ItemDrop>(),
			m_amount = requirement.amount,
			m_recover = requirement.recover
		}).Where(requirement => requirement.m_resItem != null).ToArray();
		foreach (string tool in Tool.Tools)
		{
			PieceTable? table = ObjectDB.instance.GetItemPrefab(tool)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
			if (table != null && !table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
		}
	}

	private void BindConfig()
	{
		// Skips pieces that are already bound, all pieces when configuration is switched off
		// globally, and pieces marked NoConfig.
		if (config != null || !ConfigurationEnabled || SpecialProperties.NoConfig) return;
		// The plug-in that holds this copy of the library owns the config file.
		BaseUnityPlugin? plugin = Chainloader.PluginInfos.Values.Select(info => info.Instance).FirstOrDefault(instance => instance != null && instance.GetType().Assembly == typeof(BuildPiece).Assembly);
		if (plugin == null) return;
		string section = Prefab.name;
		// The code list Wood 10 recover, Stone 2 no recover gives "Wood:10:True,Stone:2:False",
		// which ParseRequirements reads back.
		string defaultRequirements = string.Join(",", RequiredItems.Requirements.Select(r => r.itemName + ":" + r.amount + ":" + r.recover));
		config = new PieceConfig
		{
			requirements = plugin.Config.Bind(section, "Crafting Costs", defaultRequirements, "Items to build the piece, as Item:Amount:Recover separated by commas."),
			category = plugin.Config.Bind(section, "Build Table Category", Category.Category, "The build menu tab of the piece."),
			station = plugin.Config.Bind(section, "Crafting Station", Crafting.Table, "The crafting station needed nearby to build the piece.")
		};
		// Any of the three settings changing reapplies the whole piece.
		config.requirements.SettingChanged += (_, _) => Apply();
		config.category.SettingChanged += (_, _) => Apply();
		config.station.SettingChanged += (_, _) => Apply();
	}

	/// <summary>
	/// "Wood:5, Stone" gives Wood x5 and Stone x1, both recovered. A missing or non-numeric amount
	/// becomes 1. A missing or unparsable recover flag becomes true.
	/// </summary>
	internal static IEnumerable<Requirement> ParseRequirements(string text)
	{
		foreach (string entry in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string[] parts = entry.Split(':');
			yield return new Requirement
			{
				itemName = parts[0].Trim(),
				amount = parts.Length > 1 && int.TryParse(parts[1], out int amount) ? amount : 1,
				recover = parts.Length <= 2 || !bool.TryParse(parts[2], out bool recover) || recover
			};
		}
	}

	private class PieceConfig
	{
		public ConfigEntry<string> requirements = null!;
		public ConfigEntry<BuildPieceCategory> category = null!;
		public ConfigEntry<CraftingTable> station = null!;
	}
}
