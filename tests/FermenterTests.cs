/*
 * Tests how the bundle runs fermenters in a simulated world: tapping finished mead into chests and
 * refilling from chests, the speed setting, and the hover text. Each test first calls Start, which
 * resets the world and creates the two item prefabs kept in static fields. The Fermenter helper
 * reads those fields, so it only works after Start. Time moves only through Frames, so each
 * assertion describes the state after a set span of simulated seconds.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FermenterTests
    {
        /// <summary>
        /// Set by Start and read by the Fermenter helper; every test runs Start again, so they
        /// always point at the current world's items.
        /// </summary>
        static GameObject _base, _mead;

        static void Start()
        {
            World.Start();
            _base = World.Item("MeadBaseTasty");
            _mead = World.Item("MeadTasty", 10);
        }

        // A fermenter turning one tasty mead base into 6 tasty meads; set up before it wakes.
        static Fermenter Fermenter(float duration)
        {
            var go = new GameObject("fermenter");
            // AddComponent on an inactive object puts off the component's Awake until
            // SetActive(true), so the duration and conversion below are already in place when it
            // wakes.
            go.SetActive(false);
            var fermenter = go.AddComponent<Fermenter>();
            fermenter.m_fermentationDuration = duration;
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = _base.GetComponent<ItemDrop>(), m_to = _mead.GetComponent<ItemDrop>(), m_producedItems = 6 });
            go.SetActive(true);
            return fermenter;
        }

        /// <summary>
        /// Goes through the network view's RPC rather than a direct call; the int is the stable
        /// hash of the base's prefab name, the same value later read back from the content field.
        /// </summary>
        static void AddBase(Fermenter fermenter) => fermenter.m_nview.InvokeRPC("RPC_AddItem", "MeadBaseTasty".GetStableHashCode(), false);

        [Fact]
        public void FermenterTapsDoneMeadIntoTheChestWithThatMeadAndTakesTheNextBase()
        {
            Start();
            World.Player(new Vector3(0, 0, -3));
            var fermenter = Fermenter(29f);
            var zdo = fermenter.m_nview.GetZDO();
            // The nearest chest holds no mead, so the test shows mead goes to the chest that
            // already holds it (6 m away), not to the closest one (2 m).
            var nearest = World.Chest(new Vector3(2, 0, 0));
            var meadChest = World.Chest(new Vector3(6, 0, 0), (_mead, 1));
            var baseChest = World.Chest(new Vector3(0, 0, 4), (_base, 2));

            Frames.Play();
            Assert.Equal("MeadBaseTasty".GetStableHashCode(), zdo.GetInt(ZDOVars.s_content));
            Assert.Equal(1, baseChest.GetInventory().Count(_base));

            // 31 s in half-second steps passes the 29 s duration; the 6 produced meads join the 1
            // already in meadChest, 1 + 6 = 7, and content and start time drop back to zero.
            Frames.PlayFor(31f, 0.5f);
            Assert.Equal(7, meadChest.GetInventory().Count(_mead));
            Assert.Equal(0, nearest.GetInventory().Count(_mead));
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_content));
            Assert.Equal(0L, zdo.GetLong(ZDOVars.s_startTime));

            // Two more seconds let the empty fermenter take the second base, leaving baseChest at
            // 0.
            Frames.PlayFor(2f, 0.5f);
            Assert.Equal(global::Fermenter.Status.Fermenting, fermenter.GetStatus());
            Assert.Equal(0, baseChest.GetInventory().Count(_base));
            Assert.False(World.Logged("Fermenter at"));
        }

        [Fact]
        public void SpeedSettingShortensFermentationForFermentersThatWakeAfterIt()
        {
            Start();
            var before = Fermenter(2400f);
            // Set after `before` has woken and before `after` wakes, so only `after` picks up the
            // factor 2.
            World.Bundle.Config.Bind("Auto Fermenter - General", "Speed multiplier", 1f).Value = 2f;
            var after = Fermenter(2400f);
            AddBase(before);
            AddBase(after);
            // 1300 s is past 2400 / 2 = 1200 s but short of 2400 s, so only `after` is ready.
            Frames.Play(1300f);
            Assert.Equal(global::Fermenter.Status.Fermenting, before.GetStatus());
            Assert.Equal(global::Fermenter.Status.Ready, after.GetStatus());
        }

        [Fact]
        public void FermenterHoverShowsTheYieldAndTimeLeftOrThatItNeedsARoof()
        {
            Start();
            var fermenter = Fermenter(2400f);
            Assert.Equal("Fermenter ( $piece_fermenter_empty )\n[$KEY_Use] $piece_use", fermenter.GetHoverText());
            AddBase(fermenter);
            // 600.5 s into 2400 s leaves 1799.5 s, which the hover text shows as 30:00.
            Frames.Play(600.5f);
            Assert.Equal("Fermenter ( $piece_fermenter_fermenting )\n6x $item_meadtasty\nReady in <color=yellow>30:00</color>\n[$KEY_Use] $piece_use",
                fermenter.GetHoverText());
            // Exposure changes the status word and replaces the time line with the orange warning,
            // while the yield line stays.
            fermenter.m_exposed = true;
            Frames.Play();
            Assert.Equal("Fermenter ( $piece_fermenter_exposed )\n6x $item_meadtasty\n<color=orange>Not fermenting: needs a roof, timer restarts</color>\n[$KEY_Use] $piece_use",
                fermenter.GetHoverText());
        }
    }
}
