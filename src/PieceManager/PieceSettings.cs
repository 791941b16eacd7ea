/*
 * Defines the option types a BuildPiece is set up with: the build tab and crafting station enums,
 * the flag struct, the requirement list, the tool set and the localized texts. BuildPiece reads
 * them in Apply and uses the two enums as config entry types. It converts the category by member
 * name and the station through PrefabName.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace PieceManager;

[PublicAPI]
public enum BuildPieceCategory
{
	Misc,
	Crafting,
	Building,
	Furniture
}

[PublicAPI]
public enum CraftingTable
{
	None,
	Workbench,
	Forge
}

[PublicAPI]
public struct SpecialProperties
{
	public bool AdminOnly;
	public bool NoConfig;
}

[PublicAPI]
public class RequiredItemList
{
	public readonly List<Requirement> Requirements = new();

	public void Add(string item, int amount, bool recover) => Requirements.Add(new Requirement { itemName = item, amount = amount, recover = recover });
}

[PublicAPI]
public struct Requirement
{
	public string itemName;
	public int amount;
	public bool recover;
}

[PublicAPI]
public class PieceCategoryChoice
{
	public BuildPieceCategory Category = BuildPieceCategory.Misc;

	public void Set(BuildPieceCategory category) => Category = category;
}

[PublicAPI]
public class PieceToolList
{
	/// <summary>
	/// A set, so adding the same tool twice keeps one entry.
	/// </summary>
	public readonly HashSet<string> Tools = new();

	public void Add(string tool) => Tools.Add(tool);
}

[PublicAPI]
public class CraftingStationChoice
{
	/// <summary>
	/// None maps to no station in PrefabName.
	/// </summary>
	public CraftingTable Table = CraftingTable.None;

	public void Set(CraftingTable table) => Table = table;

	/// <summary>The game's prefab name of a station, looked up in ZNetScene.</summary>
	internal static string? PrefabName(CraftingTable table) => table switch
	{
		CraftingTable.Workbench => "piece_workbench",
		CraftingTable.Forge => "forge",
		_ => null
	};
}

/// <summary>One text of a piece in each language the mod supplies; English is the fallback.</summary>
[PublicAPI]
public class LocalizedText
{
	internal readonly Dictionary<string, string> texts = new();

	public void English(string text) => texts["English"] = text;
	public void Spanish(string text) => texts["Spanish"] = text;
	public void Portuguese_Brazilian(string text) => texts["Portuguese_Brazilian"] = text;

	/// <summary>
	/// With Spanish selected and only English given, the English text is returned. With neither,
	/// the result is null and the game's own text stays.
	/// </summary>
	internal string? For(string language) => texts.TryGetValue(language, out string text) ? text : texts.TryGetValue("English", out text) ? text : null;
}
