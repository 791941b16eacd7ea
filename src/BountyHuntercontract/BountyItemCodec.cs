/*
 * Converts inventory stacks into reward records and back, and checks, takes and pays out those
 * rewards. FromItemData records a stack's full signature, and Matches compares inventory stacks
 * against it, so counting, removing and paying all agree on what counts as the same item.
 * TryRemoveRewardAndBond counts first and only then calls RemoveUnits, while GiveReward rebuilds
 * items from the world's prefab and drops whatever does not fit. The server side only checks the
 * record against ObjectDB and the configured limits. Name, icon and tooltip helpers use the
 * world's item data when the prefab is known here and fall back to the record otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BountyHuntercontract
{
    /// <summary>
    /// Turns inventory items into rewards and back. A reward keeps every property that makes a
    /// stack unique, so what the creator deposits is exactly what the winner receives.
    /// </summary>
    internal static class BountyItemCodec
    {
        /// <summary>
        /// Both coin rewards and the bond are recognised by this prefab name, compared with ordinal
        /// equality.
        /// </summary>
        private const string CoinsPrefab = "Coins";
        /// <summary>
        /// Lets the prohibited-prefab setting separate names with commas, semicolons or line
        /// breaks; "A; B" splits into "A" and " B", and IsProhibited trims the second.
        /// </summary>
        private static readonly char[] ProhibitedSeparators = { ',', ';', '\r', '\n' };

        /// <summary>
        /// Stack comes from amount rather than item.m_stack, so a caller can offer part of a stack.
        /// </summary>
        internal static BountyRewardItem FromItemData(ItemDrop.ItemData item, int amount)
        {
            var reward = new BountyRewardItem
            {
                PrefabName = PrefabName(item),
                DisplayName = GetLocalizedItemName(item),
                Stack = amount,
                Quality = item.m_quality,
                Variant = item.m_variant,
                Durability = item.m_durability,
                CrafterId = item.m_crafterID,
                CrafterName = item.m_crafterName ?? string.Empty,
                WorldLevel = item.m_worldLevel,
            };
            // An item without custom data leaves the reward's CustomData as it is.
            if (item.m_customData != null)
            {
                foreach (KeyValuePair<string, string> entry in item.m_customData) reward.CustomData[entry.Key] = entry.Value;
            }

            return reward;
        }

        /// <summary>
        /// Checks run in order (unusable item, equipped, prohibited), and only the first failure's
        /// localized reason is returned.
        /// </summary>
        internal static bool CanUseAsReward(Player player, ItemDrop.ItemData item, out string reason)
        {
            reason = string.Empty;
            // Without a drop prefab PrefabName would be empty, so nothing could later find or
            // recreate the item.
            if (item == null || item.m_dropPrefab == null || item.m_stack <= 0)
            {
                reason = BountyLocalization.Text("Ese objeto no se puede depositar como recompensa.", "That item cannot be deposited as a reward.");
                return false;
            }
            if (IsEquipped(player, item))
            {
                reason = BountyLocalization.Text("Desequipa ese objeto antes de depositarlo como recompensa.", "Unequip that item before depositing it as a reward.");
                return false;
            }
            if (IsProhibited(PrefabName(item)))
            {
                reason = BountyLocalization.Text("El servidor prohíbe usar ese objeto como recompensa.", "The server does not allow that item as a reward.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The item carries its own equipped flag; the player is part of the call so callers can
        /// ask about the local player's item without holding it.
        /// </summary>
        internal static bool IsEquipped(Player player, ItemDrop.ItemData item)
        {
            return item != null && item.m_equipped;
        }

        /// <summary>
        /// The signature is built with amount 1 only to compare against, since Matches ignores
        /// Stack; unequipped identical stacks of 20 and 30 count as 50.
        /// </summary>
        internal static int CountEligibleMatching(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || item.m_dropPrefab == null) return 0;
            BountyRewardItem signature = FromItemData(item, 1);
            return EligibleMatching(player, signature).Sum(candidate => candidate.m_stack);
        }

        /// <summary>
        /// A missing inventory counts as zero coins.
        /// </summary>
        internal static int CountCoins(Inventory inventory)
        {
            return inventory == null ? 0 : CoinStacks(inventory).Sum(item => item.m_stack);
        }

        /// <summary>
        /// Checks both amounts before touching the inventory, so a short reward or a short bond
        /// leaves everything in place.
        /// </summary>
        internal static bool TryRemoveRewardAndBond(Player player, BountyRewardItem reward, int bondCoins, out string error)
        {
            error = string.Empty;
            Inventory inventory = player?.GetInventory();
            if (inventory == null || reward == null || !reward.IsValid())
            {
                error = "No fue posible leer la recompensa o el inventario del jugador.";
                return false;
            }

            // A negative bond is treated as no bond.
            bondCoins = Math.Max(0, bondCoins);
            int coins = CountCoins(inventory);
            if (reward.PrefabName == CoinsPrefab)
            {
                // Reward and bond come out of the same purse, so they must be covered together.
                int needed = reward.Stack + bondCoins;
                if (coins < needed)
                {
                    error = "No tienes suficientes Coins para la recompensa y la fianza: necesitas " + needed + " y tienes " + coins + ".";
                    return false;
                }

                // Coin stacks are emptied in inventory order; with stacks of 50 and 80 and 100
                // needed, the first loses 50 and the second 50.
                RemoveUnits(inventory, CoinStacks(inventory), needed);
                return true;
            }

            // Only unequipped stacks with the exact signature count toward a non-coin reward.
            List<ItemDrop.ItemData> matching = EligibleMatching(player, reward);
            int available = matching.Sum(item => item.m_stack);
            if (available < reward.Stack)
            {
                error = "No tienes suficientes unidades exactamente iguales del objeto seleccionado: necesitas " + reward.Stack + " y tienes " + available + ".";
                return false;
            }
            // Checked before any removal, so a short bond leaves the item stacks in place as well.
            if (coins < bondCoins)
            {
                error = "No tienes suficientes Coins para la fianza: necesitas " + bondCoins + " y tienes " + coins + ".";
                return false;
            }

            // Items go first and coins second; the coin list is rebuilt here because it was never
            // gathered on this path.
            RemoveUnits(inventory, matching, reward.Stack);
            RemoveUnits(inventory, CoinStacks(inventory), bondCoins);
            return true;
        }

        /// <summary>
        /// Throws when the prefab is unknown here, so the caller records a failed delivery instead
        /// of announcing items that were never made.
        /// </summary>
        internal static void GiveReward(Player player, BountyRewardItem reward)
        {
            // A missing ObjectDB also yields a null prefab and so ends in the throw below.
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(reward.PrefabName);
            ItemDrop itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (itemDrop == null) throw new InvalidOperationException("Unknown reward prefab '" + reward.PrefabName + "'.");

            Inventory inventory = player.GetInventory();
            // The floor of 1 keeps a zero max stack size from making the loop below spin forever.
            int maximumStack = Math.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            int remaining = reward.Stack;
            // One max stack at a time, so anything dropped lies as normal stacks and the room
            // search below stays short.
            while (remaining > 0)
            {
                // A reward of 250 with a max stack of 100 is handled as chunks of 100, 100 and 50.
                int amount = Math.Min(remaining, maximumStack);
                remaining -= amount;
                // Cloning the prefab's item data gives a fresh item, whose per-item properties are
                // then overwritten from the record.
                ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = amount;
                item.m_quality = reward.Quality;
                item.m_variant = reward.Variant;
                item.m_durability = reward.Durability;
                item.m_crafterID = reward.CrafterId;
                item.m_crafterName = reward.CrafterName;
                item.m_worldLevel = reward.WorldLevel;
                // A new dictionary per chunk keeps paid items from sharing the record's dictionary
                // or each other's.
                item.m_customData = new Dictionary<string, string>(reward.CustomData);
                // A full inventory must not eat the reward: what does not fit lands in front of
                // the player, like any item the game cannot store.
                int fits = amount;
                while (fits > 0 && !inventory.CanAddItem(item, fits)) fits--;
                // The count-down above finds the largest part CanAddItem accepts; with room for 30
                // of a 100 chunk, 30 are stored and 70 dropped.
                if (fits > 0)
                {
                    // The stored part is a clone so the remainder dropped below stays a separate
                    // item.
                    ItemDrop.ItemData stored = item.Clone();
                    stored.m_stack = fits;
                    inventory.AddItem(stored);
                }
                if (fits < amount)
                {
                    Transform transform = player.transform;
                    // The remainder appears one unit ahead of the player and one unit up, facing
                    // the player's way.
                    ItemDrop.DropItem(item, amount - fits, transform.position + transform.forward + Vector3.up, transform.rotation);
                }
            }
        }

        /// <summary>
        /// The server cannot see the creator's inventory, so it checks what it can: the reward is
        /// well formed, names an item this world knows, is allowed and stays within the limits.
        /// </summary>
        internal static bool ValidateForServer(BountyRewardItem reward, out string error)
        {
            // Checks run in order: well formed, known prefab, allowed, item amount cap, then coin
            // cap.
            error = string.Empty;
            if (reward == null || !reward.IsValid())
            {
                error = "La recompensa enviada no es válida.";
                return false;
            }
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(reward.PrefabName);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                error = "El servidor no reconoce el objeto " + reward.PrefabName + ".";
                return false;
            }
            if (IsProhibited(reward.PrefabName))
            {
                error = "El servidor no permite usar " + reward.PrefabName + " como recompensa.";
                return false;
            }
            // The floor of 1 stops a zero or negative setting from rejecting every reward; a
            // setting of 0 allows one unit.
            int maximumAmount = Math.Max(1, BountyHuntercontractPlugin.MaximumRewardItemAmount.Value);
            if (reward.Stack > maximumAmount)
            {
                error = "La cantidad supera el máximo configurado por el servidor: " + maximumAmount + ".";
                return false;
            }
            // Coin rewards must pass both this cap and the general amount cap above.
            int maximumCoins = Math.Max(1, BountyHuntercontractPlugin.MaximumReward.Value);
            if (reward.PrefabName == CoinsPrefab && reward.Stack > maximumCoins)
            {
                error = "La recompensa en Coins supera el máximo configurado por el servidor: " + maximumCoins + ".";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Log lines name the prefab so they read the same on every machine; people get the name
        /// in their own language.
        /// </summary>
        internal static string Describe(BountyRewardItem reward, bool localized)
        {
            if (reward == null) return "<null>";
            // Yields for example "Coins x50", with " (quality 3)" appended for a stack of quality
            // 3.
            string text = (localized ? GetLocalizedRewardName(reward) : reward.PrefabName) + " x" + reward.Stack;
            // Quality 1 or below is left out.
            if (reward.Quality > 1)
                text += (localized ? BountyLocalization.Text(" (calidad ", " (quality ") : " (quality ") + reward.Quality + ")";
            return text;
        }

        internal static string GetLocalizedItemName(ItemDrop.ItemData item)
        {
            if (item == null) return string.Empty;
            // An item without shared data, or with a blank name token, shows its prefab name
            // instead.
            return Localize(item.m_shared?.m_name, PrefabName(item));
        }

        /// <summary>
        /// The world's own item token is preferred over the one sent with the reward, since coin
        /// rewards made by the plug-in carry a plain name instead of a token.
        /// </summary>
        internal static string GetLocalizedRewardName(BountyRewardItem reward)
        {
            // KnownItem is null when this world lacks the prefab, and then the DisplayName sent
            // with the reward is used.
            string token = KnownItem(reward.PrefabName)?.m_shared.m_name;
            return Localize(string.IsNullOrWhiteSpace(token) ? reward.DisplayName : token, reward.PrefabName);
        }

        internal static Sprite GetItemIcon(ItemDrop.ItemData item)
        {
            return item == null ? null : Icon(item.m_shared, item.m_variant);
        }

        internal static Sprite GetRewardIcon(BountyRewardItem reward)
        {
            // An unknown prefab gives no shared data and therefore no icon.
            return reward == null ? null : Icon(KnownItem(reward.PrefabName)?.m_shared, reward.Variant);
        }

        internal static string BuildItemTooltip(ItemDrop.ItemData item)
        {
            if (item == null) return string.Empty;
            return Tooltip(GetLocalizedItemName(item), item.m_stack, item.m_quality, item.m_shared, item.m_durability, item.m_crafterName);
        }

        internal static string BuildRewardTooltip(BountyRewardItem reward)
        {
            if (reward == null) return string.Empty;
            // Durability appears only when the prefab is known here and wears out, since the
            // shared data comes from the local ObjectDB.
            return Tooltip(GetLocalizedRewardName(reward), reward.Stack, reward.Quality, KnownItem(reward.PrefabName)?.m_shared, reward.Durability, reward.CrafterName);
        }

        private static string Tooltip(string name, int stack, int quality, ItemDrop.ItemData.SharedData shared, float durability, string crafterName)
        {
            var text = new StringBuilder(name);
            text.Append('\n').Append(BountyLocalization.Text("Cantidad: ", "Amount: ")).Append(stack);
            // Quality 1 is the base level, so only higher levels are listed.
            if (quality > 1) text.Append('\n').Append(BountyLocalization.Text("Calidad: ", "Quality: ")).Append(quality);
            // Stackable materials carry no meaningful durability, so it is shown only for items
            // that wear out.
            if (shared != null && shared.m_maxDurability > 0f)
                text.Append('\n').Append(BountyLocalization.Text("Durabilidad: ", "Durability: ")).Append(Mathf.RoundToInt(durability));
            // Stacks nobody crafted carry no crafter name and get no line.
            if (!string.IsNullOrWhiteSpace(crafterName))
                text.Append('\n').Append(BountyLocalization.Text("Fabricado por: ", "Crafted by: ")).Append(crafterName);
            return text.ToString();
        }

        private static Sprite Icon(ItemDrop.ItemData.SharedData shared, int variant)
        {
            // Items without icons yield null, which the callers receive unchanged.
            if (shared?.m_icons == null || shared.m_icons.Length == 0) return null;
            // The variant is clamped to the icon range; with 3 icons variant 5 uses index 2 and -1
            // uses index 0.
            return shared.m_icons[Mathf.Clamp(variant, 0, shared.m_icons.Length - 1)];
        }

        private static string Localize(string token, string fallback)
        {
            // A blank token falls back to the given name, and a null fallback becomes an empty
            // string.
            if (string.IsNullOrWhiteSpace(token)) return fallback ?? string.Empty;
            // Before Localization exists the raw token is shown.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        private static ItemDrop.ItemData KnownItem(string prefabName)
        {
            // Blank names skip the ObjectDB lookup and count as unknown.
            if (string.IsNullOrWhiteSpace(prefabName)) return null;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            return prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData;
        }

        private static string PrefabName(ItemDrop.ItemData item)
        {
            // A missing drop prefab gives an empty name, which no prohibited entry or coin check
            // will match.
            return item.m_dropPrefab == null ? string.Empty : Utils.GetPrefabName(item.m_dropPrefab);
        }

        private static bool IsProhibited(string prefabName)
        {
            // The setting is read on every call, so a changed list takes effect on the next check;
            // entries must match exactly, with case.
            string list = BountyHuntercontractPlugin.ProhibitedRewardPrefabs.Value ?? string.Empty;
            return list.Split(ProhibitedSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Any(entry => string.Equals(entry.Trim(), prefabName, StringComparison.Ordinal));
        }

        private static List<ItemDrop.ItemData> CoinStacks(Inventory inventory)
        {
            // Only positive stacks count, so an empty coin stack is never passed to RemoveItem.
            return inventory.GetAllItems().Where(item => item != null && item.m_stack > 0 && PrefabName(item) == CoinsPrefab).ToList();
        }

        private static List<ItemDrop.ItemData> EligibleMatching(Player player, BountyRewardItem signature)
        {
            // Equipped stacks are left out, matching the rule in CanUseAsReward.
            return player.GetInventory().GetAllItems()
                .Where(item => item != null && item.m_stack > 0 && !IsEquipped(player, item) && Matches(item, signature))
                .ToList();
        }

        /// <summary>
        /// One exact signature: stacks that differ in anything the game keeps per item are
        /// different rewards, even under the same prefab.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, BountyRewardItem signature)
        {
            // Durability is compared as an exact float, so a stack worn by any amount no longer
            // matches the signature.
            if (item.m_dropPrefab == null || PrefabName(item) != signature.PrefabName ||
                item.m_quality != signature.Quality ||
                item.m_variant != signature.Variant ||
                item.m_durability != signature.Durability ||
                item.m_crafterID != signature.CrafterId ||
                (item.m_crafterName ?? string.Empty) != signature.CrafterName ||
                item.m_worldLevel != signature.WorldLevel) return false;
            // Null custom data counts as zero entries and so matches an empty dictionary; with
            // equal counts, finding every item entry with the same value proves both sets are the
            // same.
            int count = item.m_customData?.Count ?? 0;
            return count == signature.CustomData.Count && (count == 0 ||
                item.m_customData.All(entry => signature.CustomData.TryGetValue(entry.Key, out string value) && value == entry.Value));
        }

        /// <summary>
        /// Takes from the stacks in list order until amount is used up; an amount of zero removes
        /// nothing, and stacks holding less than amount are simply emptied, so callers check totals
        /// first.
        /// </summary>
        private static void RemoveUnits(Inventory inventory, List<ItemDrop.ItemData> stacks, int amount)
        {
            foreach (ItemDrop.ItemData item in stacks)
            {
                if (amount <= 0) break;
                int taken = Math.Min(amount, item.m_stack);
                inventory.RemoveItem(item, taken);
                amount -= taken;
            }
        }
    }
}
