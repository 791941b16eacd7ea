/*
 * Builds a small ObjectDB with four item prefabs, binds the plug-in's contract settings to a
 * throwaway config file, and gives items to a real Player so BountyItemCodec can be exercised
 * against a live inventory. The cases cover matching items by their full signature, all-or-nothing
 * removal of a reward plus its coin bond, refusal of equipped items, parsing of the
 * prohibited-prefab list, giving rewards with stack splitting and ground drops, and the server's
 * amount limits. xUnit builds a new instance for every test, so the constructor gives each case a
 * fresh ObjectDB, player and drop list. The config file is static and shared by all of them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BountyHuntercontract.Tests
{
    public class ItemCodecTests
    {
        /// <summary>
        /// NewConfig writes this to a new temp folder, so no test reads a config left behind by an
        /// earlier run.
        /// </summary>
        private static readonly ConfigFile Config = NewConfig();
        private readonly Player _player;

        public ItemCodecTests()
        {
            BountyHuntercontractPlugin.ProhibitedRewardPrefabs = Config.Bind("2 - Contracts", "Prohibited Reward Prefabs", string.Empty, string.Empty);
            BountyHuntercontractPlugin.MaximumRewardItemAmount = Config.Bind("2 - Contracts", "Maximum Reward Item Amount", 1000000, string.Empty);
            BountyHuntercontractPlugin.MaximumReward = Config.Bind("2 - Contracts", "Maximum Coin Reward", 1000000, string.Empty);
            // Bind returns the existing entry when the key is already bound, so a list set by an
            // earlier prohibited-list case is cleared here.
            BountyHuntercontractPlugin.ProhibitedRewardPrefabs.Value = string.Empty;
            new Localization("English");
            // Keeping the container inactive is what keeps the prefabs' own DropSpy from recording
            // them.
            GameObject prefabs = new GameObject("_Prefabs");
            prefabs.SetActive(false);
            ObjectDB db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            // The stack limits drive the expected numbers below: Wood stacks to 50 and the sword
            // to 1, and only the sword has durability (200).
            db.m_items.AddRange(new[]
            {
                Prefab(prefabs, "Coins", "$item_coins", 999, 0f),
                Prefab(prefabs, "Wood", "$item_wood", 50, 0f),
                Prefab(prefabs, "SwordBronze", "$item_sword_bronze", 1, 200f),
                Prefab(prefabs, "DragonEgg", "$item_dragonegg", 1, 0f),
            });
            // Rebuilds the hash lookup after m_items is filled, so lookups by name see the new
            // prefabs.
            db.UpdateItemHashes();
            ObjectDB.instance = db;
            _player = new GameObject("Player").AddComponent<Player>();
            // Drops is static, so it has to be emptied for each test.
            DropSpy.Drops.Clear();
        }

        private Inventory Inventory => _player.GetInventory();

        [Theory]
        [InlineData("quality")]
        [InlineData("variant")]
        [InlineData("durability")]
        [InlineData("crafterId")]
        [InlineData("crafterName")]
        [InlineData("worldLevel")]
        [InlineData("customData")]
        public void OnlyTheExactSignatureMatchesAndIsRemoved(string difference)
        {
            // Two swords get identical properties, and a third differs from them in the one field
            // the case names. The first sword therefore matches 2 and the odd one matches only
            // itself. Removing a 2-item reward with bond 0 must take both signed swords and leave
            // the odd one in place.
            Action<ItemDrop.ItemData> signed = item =>
            {
                item.m_quality = 2;
                item.m_crafterID = 7;
                item.m_crafterName = "Ann";
                item.m_customData["rune"] = "fire";
            };
            Give("SwordBronze", 1, signed);
            Give("SwordBronze", 1, signed);
            Give("SwordBronze", 1, item =>
            {
                signed(item);
                if (difference == "quality") item.m_quality = 3;
                if (difference == "variant") item.m_variant = 1;
                if (difference == "durability") item.m_durability = 150f;
                if (difference == "crafterId") item.m_crafterID = 8;
                if (difference == "crafterName") item.m_crafterName = "Bo";
                if (difference == "worldLevel") item.m_worldLevel = 1;
                if (difference == "customData") item.m_customData["rune"] = "frost";
            });
            ItemDrop.ItemData other = Inventory.GetAllItems()[2];

            Assert.Equal(2, BountyItemCodec.CountEligibleMatching(_player, Inventory.GetAllItems()[0]));
            Assert.Equal(1, BountyItemCodec.CountEligibleMatching(_player, other));
            BountyRewardItem reward = BountyItemCodec.FromItemData(Inventory.GetAllItems()[0], 2);
            // A bond of 0 needs no coins, and this test never gives any.
            Assert.True(BountyItemCodec.TryRemoveRewardAndBond(_player, reward, 0, out _));
            Assert.Same(other, Assert.Single(Inventory.GetAllItems()));
        }

        [Theory]
        [InlineData("Wood", 6, 100, false)]
        [InlineData("Wood", 5, 151, false)]
        [InlineData("Wood", 5, 150, true)]
        [InlineData("Coins", 51, 100, false)]
        [InlineData("Coins", 50, 100, true)]
        public void RemovalTakesRewardAndBondOrNothing(string prefab, int amount, int bond, bool removed)
        {
            // The inventory holds 5 wood and 150 coins. Wood 6 fails for lack of wood, and Wood 5
            // with bond 151 fails for lack of coins. Wood 5 with bond 150 takes everything. For a
            // Coins reward, the reward and the bond draw on the same 150 coins: 50+100 = 150
            // passes, while 51+100 = 151 fails.
            Give("Wood", 5);
            Give("Coins", 150);
            BountyRewardItem reward = BountyItemCodec.FromItemData(Inventory.GetAllItems().First(item => item.m_dropPrefab.name == prefab), amount);

            Assert.Equal(removed, BountyItemCodec.TryRemoveRewardAndBond(_player, reward, bond, out string error));

            // The error string is empty exactly when removal succeeds, and on failure neither
            // count changes.
            Assert.Equal(removed, error.Length == 0);
            Assert.Equal(removed && prefab == "Wood" ? 5 - amount : 5, Count("Wood"));
            // With a Coins reward of 50 and bond 100, 150-100-50 = 0 coins remain.
            Assert.Equal(removed ? 150 - bond - (prefab == "Coins" ? amount : 0) : 150, Count("Coins"));
        }

        [Fact]
        public void EquippedItemIsNeitherUsableNorRemoved()
        {
            // m_equipped is set on the item data itself, so the sword sits in the inventory yet
            // counts as equipped.
            Give("SwordBronze", 1, item => item.m_equipped = true);
            Give("Coins", 100);
            ItemDrop.ItemData sword = Inventory.GetAllItems()[0];

            Assert.False(BountyItemCodec.CanUseAsReward(_player, sword, out string reason));
            Assert.NotEmpty(reason);
            Assert.True(BountyItemCodec.IsEquipped(_player, sword));
            Assert.Equal(0, BountyItemCodec.CountEligibleMatching(_player, sword));
            // Although 100 coins would cover the 10-coin bond, removal fails and nothing is taken.
            Assert.False(BountyItemCodec.TryRemoveRewardAndBond(_player, BountyItemCodec.FromItemData(sword, 1), 10, out _));
            Assert.Equal(1, Count("SwordBronze"));
            Assert.Equal(100, Count("Coins"));
        }

        /// <summary>
        /// Entries are split on commas, semicolons and line breaks, with spaces trimmed and empty
        /// entries ignored. Matching is by exact, case-sensitive whole name, so "dragonegg",
        /// "DragonEggs" and "Dragon Egg" leave DragonEgg allowed, and an unknown name such as
        /// Bronze has no effect.
        /// </summary>
        [Theory]
        [InlineData("DragonEgg", true)]
        [InlineData("Wood, DragonEgg", true)]
        [InlineData("Wood;DragonEgg;", true)]
        [InlineData("Wood\r\nDragonEgg", true)]
        [InlineData("Wood\n  DragonEgg  \nBronze", true)]
        [InlineData("dragonegg", false)]
        [InlineData("DragonEggs, Dragon Egg", false)]
        public void ProhibitedListHoldsExactNamesBetweenSeparators(string list, bool prohibited)
        {
            BountyHuntercontractPlugin.ProhibitedRewardPrefabs.Value = list;
            Give("DragonEgg", 1);
            ItemDrop.ItemData egg = Inventory.GetAllItems()[0];

            Assert.Equal(!prohibited, BountyItemCodec.CanUseAsReward(_player, egg, out string reason));
            Assert.Equal(prohibited, reason.Length > 0);
            // The server-side check applies the same list to the encoded reward.
            Assert.Equal(!prohibited, BountyItemCodec.ValidateForServer(BountyItemCodec.FromItemData(egg, 1), out _));
        }

        [Fact]
        public void GiveStacksUpToMaximumWithEveryProperty()
        {
            // Wood stacks to 50, so 120 becomes stacks of 50, 50 and 20. Each stack must carry the
            // world level, crafter and custom data, and nothing may fall to the ground.
            BountyRewardItem reward = new BountyRewardItem { PrefabName = "Wood", Stack = 120, WorldLevel = 2, CrafterId = 7, CrafterName = "Ann" };
            reward.CustomData["mark"] = "x";

            BountyItemCodec.GiveReward(_player, reward);

            Assert.Equal(new[] { 50, 50, 20 }, Inventory.GetAllItems().Select(item => item.m_stack));
            Assert.All(Inventory.GetAllItems(), item =>
            {
                Assert.Equal("Wood", Utils.GetPrefabName(item.m_dropPrefab));
                Assert.Equal((2, 7L, "Ann", "x"), (item.m_worldLevel, item.m_crafterID, item.m_crafterName, item.m_customData["mark"]));
            });
            Assert.Empty(DropSpy.Drops);
        }

        [Fact]
        public void GiveDropsWhatDoesNotFitAtThePlayersFeet()
        {
            // 31 single swords plus the wood stack fill 32 slots, leaving room only for 5 more
            // wood in that stack. So 45+5 = 50 wood is kept and 60-5 = 55 is dropped.
            for (int slot = 0; slot < 31; slot++) Give("SwordBronze", 1);
            Give("Wood", 45);

            BountyItemCodec.GiveReward(_player, new BountyRewardItem { PrefabName = "Wood", Stack = 60 });

            Assert.Equal(50, Count("Wood"));
            Assert.Equal(55, DropSpy.Drops.Sum(drop => drop.m_itemData.m_stack));
        }

        /// <summary>
        /// Item rewards are capped at 100 and coin rewards at 50 by the two settings. A zero amount
        /// and a prefab missing from the ObjectDB, such as Stone, are refused.
        /// </summary>
        [Theory]
        [InlineData("Wood", 100, true)]
        [InlineData("Wood", 101, false)]
        [InlineData("Coins", 50, true)]
        [InlineData("Coins", 51, false)]
        [InlineData("Wood", 0, false)]
        [InlineData("Stone", 1, false)]
        public void ServerHoldsRewardsToItsLimits(string prefab, int amount, bool valid)
        {
            BountyHuntercontractPlugin.MaximumRewardItemAmount.Value = 100;
            BountyHuntercontractPlugin.MaximumReward.Value = 50;

            bool accepted = BountyItemCodec.ValidateForServer(new BountyRewardItem { PrefabName = prefab, Stack = amount }, out string error);

            Assert.Equal(valid, accepted);
            Assert.Equal(valid, error.Length == 0);
        }

        /// <summary>
        /// Clones the prefab's item data so each inventory entry is separate from the prefab. The
        /// edit runs before AddItem, letting a case set the equipped flag or signature fields, and
        /// the add itself must succeed.
        /// </summary>
        private void Give(string prefab, int amount, Action<ItemDrop.ItemData> edit = null)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            edit?.Invoke(item);
            Assert.True(Inventory.AddItem(item));
        }

        /// <summary>
        /// Sums stacks across all slots by drop prefab name.
        /// </summary>
        private int Count(string prefab) =>
            Inventory.GetAllItems().Where(item => item.m_dropPrefab.name == prefab).Sum(item => item.m_stack);

        /// <summary>
        /// Builds an item prefab under the inactive container with its name token, maximum stack
        /// and durability. Its drop prefab points back at itself so item data can name its prefab.
        /// </summary>
        private static GameObject Prefab(GameObject container, string name, string token, int maximumStack, float durability)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(container.transform, false);
            ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = token;
            data.m_shared.m_maxStackSize = maximumStack;
            data.m_shared.m_maxDurability = durability;
            data.m_durability = durability;
            data.m_dropPrefab = prefab;
            prefab.AddComponent<DropSpy>();
            return prefab;
        }

        /// <summary>
        /// A GUID-named folder gives the run its own .cfg, and the false argument skips writing the
        /// file when it is created.
        /// </summary>
        private static ConfigFile NewConfig()
        {
            string folder = Path.Combine(Path.GetTempPath(), "codec-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return new ConfigFile(Path.Combine(folder, "codec.cfg"), false);
        }

        // Counts the copies the game puts on the ground; the prefabs themselves never wake.
        public class DropSpy : MonoBehaviour
        {
            internal static readonly List<ItemDrop> Drops = new List<ItemDrop>();

            /// <summary>
            /// Only instantiated copies wake, so summing their stacks gives the amount dropped.
            /// </summary>
            private void Awake() => Drops.Add(GetComponent<ItemDrop>());
        }
    }
}
