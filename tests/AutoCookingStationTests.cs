/*
 * Checks an auto cooking station feature in a test world: each test builds stations and chests,
 * plays frames, then reads what each slot holds from the station's ZDO and counts what the chests
 * hold. Start creates the raw, cooked and burnt prefabs in shared static fields, and Station reads
 * those fields, so every test calls Start before building a station. The first test covers output
 * to chests and drops, the second covers filling from chests, and the third covers the speed
 * setting.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AutoCookingStationTests
    {
        /// <summary>
        /// These are assigned by Start and read by Station and the assertions, so they hold the
        /// prefabs of whichever test ran last.
        /// </summary>
        static GameObject raw, cooked, burnt;

        // A wooden cooking station with its slots, cooking raw into cooked in 10 s, burning it to burnt after 20 s;
        // with a fire under it when lit.
        static CookingStation Station(Vector3 at, int slots, bool lit, params GameObject[] more)
        {
            var station = Yard.Place("piece_cookingstation", at, go =>
            {
                var s = go.AddComponent<CookingStation>();
                // SetParent with worldPositionStays false keeps each new slot's zero local
                // position, so every slot sits exactly at the station.
                s.m_slots = new Transform[slots];
                for (int i = 0; i < slots; i++)
                {
                    s.m_slots[i] = new GameObject("slot" + i).transform;
                    s.m_slots[i].SetParent(go.transform, false);
                }
                s.m_overCookedItem = burnt.AsDrop();
                s.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw.AsDrop(), m_to = cooked.AsDrop() });
                // Each extra input also cooks into the cooked prefab; the second test passes
                // NeckTail here so that its item switch decides whether it is used.
                foreach (var item in more) s.m_conversion.Add(new CookingStation.ItemConversion { m_from = item.AsDrop(), m_to = cooked.AsDrop() });
            }).GetComponent<CookingStation>();
            if (lit)
            {
                // The fire is a separate object at the same point, and infinite fuel keeps it lit
                // for the whole test; the cold station in the second test gets none.
                var fire = new GameObject("fire_pit");
                fire.transform.position = at;
                fire.AddComponent<Fireplace>().m_infiniteFuel = true;
            }
            return station;
        }

        static Player Start()
        {
            var player = Yard.Start();
            raw = World.Item("RawMeat", 20, ItemDrop.ItemData.ItemType.Consumable);
            cooked = World.Item("CookedMeat", 20, ItemDrop.ItemData.ItemType.Consumable);
            burnt = World.Item("Coal");
            return player;
        }

        /// <summary>
        /// The ZDO keeps each value type apart, so this string under "slot"+i (the item name, ""
        /// when empty) differs from the float under the same key that the speed test reads.
        /// </summary>
        static string Slot(CookingStation station, int i) => station.ZdoOf().GetString("slot" + i);

        [Fact]
        public void DoneAndBurntItemsGoIntoOutputChestsWithBonusAndSkillAndWithNoRoomDropBeforeBurning()
        {
            var player = Start();
            // Starting at 50 lets the assertion further down prove that emptying the done slot
            // raised the skill.
            player.m_skills.RaiseSkill(Skills.SkillType.Cooking, 50f);
            new GameObject("_GameMain").AddComponent<InventoryGui>().m_craftBonusChance = 2f; // factor 0.5: always a bonus
            var output = World.Chest(new Vector3(5, 0, 0));
            var station = Station(Vector3.zero, 2, true);
            // The alone station is 50 m away with no chest near it, so its cooked meat has nowhere
            // to go and must be dropped.
            var alone = Station(new Vector3(50, 0, 0), 1, true);
            station.m_nview.InvokeRPC("RPC_AddItem", "RawMeat", false);
            station.ZdoOf().Set("slot1", "Coal");                 // a slot the game burnt while nobody was near
            station.ZdoOf().Set("slotstatus1", 2);
            alone.m_nview.InvokeRPC("RPC_AddItem", "RawMeat", false);

            // After 13 s, the 10 s cook time has passed but the 20 s burn has not, so slot 0 is
            // done and not burnt.
            Frames.PlayFor(13f, 0.5f);

            // One raw meat yields two cooked: the cooked meat itself plus the bonus that the craft
            // bonus chance forces. The coal from slot 1 makes the single burnt item.
            Assert.Equal(2, output.GetInventory().Count(cooked));
            Assert.Equal(1, output.GetInventory().Count(burnt));
            Assert.Equal("", Slot(station, 0));
            Assert.Equal("", Slot(station, 1));
            Assert.True(player.m_skills.GetSkillLevel(Skills.SkillType.Cooking) > 50f);
            // At 13 s the alone station still holds its cooked meat; four more seconds (17 s,
            // still short of 20) see it dropped.
            Assert.Equal("CookedMeat", Slot(alone, 0));

            Frames.PlayFor(4f, 0.5f);

            Assert.Equal("", Slot(alone, 0));
            // This counts every live ItemDrop in the scene, so the expected two are the cooked
            // meat and its bonus, both within 2 m of the alone station.
            var drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            Assert.Equal(2, drops.Length); // the bonus one too
            Assert.All(drops, d => Assert.True(d.name == "CookedMeat(Clone)" && Vector3.Distance(d.transform.position, alone.transform.position) < 2f));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void EmptySlotsFillFromInputChestsWithTheItemSwitchesWhileTheFireIsLit()
        {
            var player = Start();
            var neck = World.Item("NeckTail", 20, ItemDrop.ItemData.ItemType.Consumable);
            // With Neck Tail switched off, the five neck tails in the chest beside the station
            // stay there even though the station converts them.
            Yard.Set("Auto Cooking Station - Items", "Neck Tail", false);
            var lit = Station(Vector3.zero, 3, true, neck);
            var beside = World.Chest(new Vector3(0.5f, 0, 0), (neck, 5), (raw, 2));
            // This chest at 4 m is expected to be out of input range, while the one at 0.5 m is in
            // range.
            var outOfInputRange = World.Chest(new Vector3(4, 0, 0), (raw, 5));
            var cold = Station(new Vector3(50, 0, 0), 3, false);
            var besideCold = World.Chest(new Vector3(50.5f, 0, 0), (raw, 5));

            Frames.Play();

            // Only the 2 raw meats from the chest beside the station are used, so the third slot
            // stays empty: the neck tails are off and the 4 m chest is not drawn from.
            Assert.Equal(new[] { "RawMeat", "RawMeat", "" }, new[] { Slot(lit, 0), Slot(lit, 1), Slot(lit, 2) });
            Assert.Equal(5, beside.GetInventory().Count(neck));
            Assert.Equal(0, beside.GetInventory().Count(raw));
            Assert.Equal(5, outOfInputRange.GetInventory().Count(raw));
            // The cold station has a full chest 0.5 m away but no fire, so it is expected to stay
            // empty.
            Assert.Equal("", Slot(cold, 0));
            Assert.Equal(5, besideCold.GetInventory().Count(raw));
            Assert.True(player.m_skills.GetSkillLevel(Skills.SkillType.Cooking) > 0f);
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void TheSpeedSettingScalesCookingAndALongGapCountsAsOneSecond()
        {
            Start();
            Yard.Set("Auto Cooking Station - General", "Speed multiplier", 2f);
            var station = Station(Vector3.zero, 1, true);
            station.m_nview.InvokeRPC("RPC_AddItem", "RawMeat", false);

            Frames.Play();
            Frames.PlayFor(3f, 0.5f);
            // With speed 2, three seconds of play give 3 × 2 = 6 s of cook time.
            Assert.Equal(6f, station.ZdoOf().GetFloat("slot0"), 3);
            // A single 3600 s step adds only 2: it counts as one second times speed 2, so 6 + 2 =
            // 8. That is still under the 10 s cook time, so the slot holds raw meat with status 0.
            Frames.Play(3600f);

            Assert.Equal(8f, station.ZdoOf().GetFloat("slot0"), 3);
            Assert.Equal(("RawMeat", 0), (Slot(station, 0), station.ZdoOf().GetInt("slotstatus0")));
        }
    }
}
