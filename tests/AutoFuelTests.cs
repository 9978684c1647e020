/*
 * Checks automatic refuelling of fires: it builds fireplaces of several prefab kinds near a chest
 * of wood and coal, plays one frame, and compares each fire's ZDO fuel, the chest's counts and the
 * chest's ZDO revision. Fires left alone keep 3 fuel, which is the baseline the assertions compare
 * against.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AutoFuelTests
    {
        /// <summary>
        /// Every prefab except fire_pit_world gets a creator, so only the wild fire counts as not
        /// built by a player. The piece name "$piece_"+prefab matches the key format of the
        /// per-fire config switches.
        /// </summary>
        static Fireplace Fire(string prefab, Vector3 at, GameObject fuel) =>
            Yard.Place(prefab, at, go =>
            {
                var piece = go.AddComponent<Piece>();
                piece.m_name = "$piece_" + prefab;
                if (prefab != "fire_pit_world") piece.SetCreator(1L);
                go.AddComponent<Fireplace>().m_fuelItem = fuel.AsDrop();
            }).GetComponent<Fireplace>();

        [Fact]
        public void FiresOfEnabledKindsAreToppedUpFromChestsWithTheirOwnFuelInOneRpc()
        {
            Yard.Start();
            GameObject wood = World.Item("Wood"), coal = World.Item("Coal");
            // The hearth's kind is switched off, so it keeps its 3 fuel even though the chest
            // holds wood.
            Yard.Set("Auto Fuel - Fires", "$piece_hearth (hearth)", false);
            var chest = World.Chest(new Vector3(20, 0, 0), (wood, 30), (coal, 4));
            var pit = Fire("fire_pit", Vector3.zero, wood);
            var brazier = Fire("piece_brazierceiling01", new Vector3(5, 0, 0), coal);
            var hearth = Fire("hearth", new Vector3(-5, 0, 0), wood);
            uint revision = chest.m_nview.GetZDO().DataRevision;
            var amounts = new List<float>();
            // Wrapping the RPC records each amount sent and still applies it, so the test can
            // check that the pit was filled in a single call.
            pit.m_nview.Register<float>("RPC_AddFuelAmount", (sender, amount) => { amounts.Add(amount); pit.RPC_AddFuelAmount(sender, amount); });

            Frames.Play();

            // The pit goes from 3 to 10 with one RPC of 7, which takes the chest's wood from 30 to
            // 23. The brazier's chest has only 4 coal, so it reaches 3 + 4 = 7 and the coal runs
            // out.
            Assert.Equal(new[] { 7f }, amounts);
            Assert.Equal(10f, pit.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel), 1);
            Assert.Equal(7f, brazier.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel), 1);
            Assert.Equal(3f, hearth.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel), 1);
            Assert.Equal(23, chest.GetInventory().Count(wood));
            Assert.Equal(0, chest.GetInventory().Count(coal));
            // One revision step for the whole sweep means the chest's ZDO was written once, not
            // once per fire.
            Assert.Equal(revision + 1, chest.m_nview.GetZDO().DataRevision); // saved once, after the sweep
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void FiresAboveTheRefillShareNotBuiltByAPlayerOrWithoutAChestInRangeAreLeftAlone()
        {
            Yard.Start();
            GameObject wood = World.Item("Wood");
            var chest = World.Chest(Vector3.zero, (wood, 50));
            var half = Fire("fire_pit", new Vector3(3, 0, 0), wood);
            // Set to 5.5, this fire has enough fuel that it is expected to get none, and no wood
            // leaves the chest.
            half.m_nview.GetZDO().Set(ZDOVars.s_fuel, 5.5f);
            var wild = Fire("fire_pit_world", new Vector3(-3, 0, 0), wood);
            // At 150 m no chest is in range, so the fire stays at 3.
            var far = Fire("fire_pit", new Vector3(150, 0, 0), wood);

            Frames.Play();

            Assert.Equal(5.5f, half.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel), 1);
            Assert.Equal(3f, wild.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel), 1);
            Assert.Equal(3f, far.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel), 1);
            Assert.Equal(50, chest.GetInventory().Count(wood));
        }
    }
}
