/*
 * Runs xUnit checks on what the plugin does to a player's inventory inside the StandIn world. Each
 * test builds a fresh run through Equipped, changes plugin config values directly, and then causes
 * a death, a pass-out or a zombification. It then advances simulated time with Host.RunSeconds and
 * reads back slot names, items lying in the scene, messages the plugin said, and markers from
 * CollectMarks. Waits such as 1.6 s and 3.5 s are the points by which the tests expect delayed
 * effects to have happened.
 */
using System.Linq;
using HostReviveModFX;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Keeping items: on death, on pass out, the backpack's return, mushroom deaths.
    public class ItemTests
    {
        /// <summary>
        /// These are the slot names expected after a death with items kept. The four items stay,
        /// and the last slot is empty because the backpack is dropped where he died.
        /// </summary>
        private static readonly string[] Kept = { "Rope", "Compass", "Banana", "Apple", "" };
        /// <summary>
        /// The tests compare HeldSlot with only two values: -1 straight after a revive or a
        /// pass-out, and 250 once the delayed restore has run.
        /// </summary>
        private static int Held(Character c) => KeepItemsPatches.HeldSlot(c.refs.items);
        /// <summary>
        /// Lists every Item object in the scene. Items sitting in slots are not counted, as the
        /// empty result in the pass-out test shows.
        /// </summary>
        private static Item[] OnGround() => Object.FindObjectsByType<Item>(FindObjectsSortMode.None);

        /// <summary>
        /// Makes a new run in which the local player self-revives at his body and carries the test
        /// kit. Bob is kept alive 10 away so that the local player's death does not end the run;
        /// the solo test mode test shows that a run with everyone dead goes back to the Airport.
        /// </summary>
        private static Character Equipped()
        {
            Character me = World.NewRun();
            Plugin.SelfPlace.Value = SelfRevivePlace.Body;
            World.Teammate("Bob", 10f);
            World.Equip(me);
            return me;
        }

        /// <summary>
        /// Right after revive all (Y) he holds nothing. The held slot comes back only within the
        /// next 1.6 s, and the Apple is still in slot 3.
        /// </summary>
        [Fact]
        public void ItemsAreKeptThroughDeathAndTheHandItemComesBackAfterTheRevive()
        {
            Character me = Equipped();
            Vector3 died = me.Center;
            World.Kill(me);
            Assert.Equal(Kept, World.Slots(me));
            Backpack pack = Assert.Single(Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None));
            Assert.True(Vector3.Distance(pack.transform.position, died) < 1f);
            World.Key(KeyCode.Y);
            Assert.Equal(-1, Held(me));
            Host.RunSeconds(1.6f);
            Assert.Equal(250, Held(me));
            Assert.Equal("Apple", World.Slots(me)[3]);
        }

        /// <summary>
        /// With keep items off, the four items and the backpack all fall, so five Item objects lie
        /// in the scene.
        /// </summary>
        [Fact]
        public void WithKeepItemsOffEverythingFallsAtDeath()
        {
            Character me = Equipped();
            Plugin.KeepItems.Value = false;
            World.Kill(me);
            Assert.All(World.Slots(me), Assert.Empty);
            Assert.Equal(5, OnGround().Length);
        }

        /// <summary>
        /// A pass-out keeps all five slots, backpack included, and leaves nothing in the scene. He
        /// is awake 3.5 s later, and the held slot returns within a further 1.6 s.
        /// </summary>
        [Fact]
        public void NothingFallsOnPassOutAndTheHandItemIsBackAfterWaking()
        {
            Character me = Equipped();
            me.PassOutInstantly();
            Host.Frame();
            Assert.True(me.data.fullyPassedOut);
            Assert.Equal(new[] { "Rope", "Compass", "Banana", "Apple", "Backpack" }, World.Slots(me));
            Assert.Equal(-1, Held(me));
            Assert.Empty(OnGround());
            Host.RunSeconds(3.5f);
            Assert.False(me.data.passedOut);
            Host.RunSeconds(1.6f);
            Assert.Equal(250, Held(me));
        }

        /// <summary>
        /// One unit of poison passes him out fully in a single frame. With keep-on-pass-out off,
        /// the four items fall and only the backpack stays.
        /// </summary>
        [Fact]
        public void WithKeepItemsOnPassOutOffAPoisonPassOutDropsAllButTheBackpack()
        {
            Character me = Equipped();
            Plugin.KeepItemsOnPassOut.Value = false;
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 1f);
            Host.Frame();
            Assert.True(me.data.fullyPassedOut);
            Assert.Equal(new[] { "", "", "", "", "Backpack" }, World.Slots(me));
            Assert.Equal(4, OnGround().Length);
        }

        /// <summary>
        /// He is revived 1 s after death. 3.5 s later the backpack is back in slot 4 and no
        /// Backpack object is left in the scene.
        /// </summary>
        [Fact]
        public void TheDroppedBackpackGoesBackOnHisBackAfterTheRevive()
        {
            Character me = Equipped();
            World.Kill(me);
            Host.RunSeconds(1f);
            World.Key(KeyCode.Y);
            Host.RunSeconds(3.5f);
            Assert.Equal("Backpack", World.Slots(me)[4]);
            Assert.Empty(Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None));
            Assert.True(World.Said("Your backpack is back on your back"));
        }

        /// <summary>
        /// Once Bob wears the dropped backpack, the return leaves slot 4 empty and tells the owner
        /// that someone else has it.
        /// </summary>
        [Fact]
        public void ABackpackThatATeammateTookStaysWithHim()
        {
            Character me = Equipped();
            Character bob = Character.AllCharacters.Single(c => c.characterName == "Bob");
            World.Kill(me);
            Host.RunSeconds(1f);
            Object.FindAnyObjectByType<Backpack>().Wear(bob);
            World.Key(KeyCode.Y);
            Host.RunSeconds(3.5f);
            Assert.Equal("", World.Slots(me)[4]);
            Assert.True(World.Said("Someone else has your backpack"));
        }

        /// <summary>
        /// First runs a full death, revive and return. It then drops the item in slot 3 at his
        /// feet, dies again and waits 3.1 s before the second revive press. The second round must
        /// not say that someone else has the backpack.
        /// </summary>
        [Fact]
        public void ADeathWithoutABackpackBringsNoWordOfOne()
        {
            Character me = Equipped();
            World.Kill(me);
            Host.RunSeconds(1f);
            World.Key(KeyCode.Y);
            Host.RunSeconds(3.5f);
            me.refs.items.DropItemFromSlotRPC(3, me.Center);
            Host.RunSeconds(1f);
            World.Kill(me);
            Host.RunSeconds(3.1f);
            World.Key(KeyCode.Y);
            Host.RunSeconds(3.5f);
            Assert.False(World.Said("Someone else has your backpack"));
        }

        /// <summary>
        /// With returns off, the backpack is not put back. Instead it is the single mark that
        /// CollectMarks gives, with the prefix Your backpack.
        /// </summary>
        [Fact]
        public void WithBackpackReturnsOffTheBackpackStaysAndIsMarked()
        {
            Character me = Equipped();
            Plugin.BackpackReturns.Value = false;
            World.Kill(me);
            Host.RunSeconds(1f);
            World.Key(KeyCode.Y);
            Host.RunSeconds(3.5f);
            Assert.Equal("", World.Slots(me)[4]);
            Plugin.Mark mark = Assert.Single(Plugin.Instance.CollectMarks());
            Assert.Equal("Your backpack", mark.prefix);
        }

        /// <summary>
        /// Zombification comes through the RPC the game sends. After 3.5 s he counts as both dead
        /// and zombified with his items kept, and one revive all clears both flags.
        /// </summary>
        [Fact]
        public void AZombifiedPlayerKeepsHisItemsAndIsRevivedByAnyRevive()
        {
            Character me = Equipped();
            me.photonView.RPC("RPCA_Zombify", RpcTarget.All);
            Host.RunSeconds(3.5f);
            Assert.True(me.data.dead && me.data.zombified);
            Assert.Equal(Kept, World.Slots(me));
            World.Key(KeyCode.Y);
            Assert.False(me.data.dead || me.data.zombified);
            Host.RunSeconds(1.6f);
            Assert.Equal(250, Held(me));
        }

        /// <summary>
        /// Worked numbers: Bob turns at x 3, then his body is moved to x 9 and the zombie to x 5.
        /// The marker then sits 1.2 above the zombie, at (5, 1.2, 0). With the zombie destroyed,
        /// the marker falls back to 2.2 above where he turned, (3, 2.2, 0), not to his body at x 9.
        /// Each check first waits 0.6 s for the markers to update.
        /// </summary>
        [Fact]
        public void AZombifiedTeammatesMarkerPointsAtHisZombieOrWhereHeTurned()
        {
            World.NewRun();
            Character bob = World.Teammate("Bob", 3f);
            bob.photonView.RPC("RPCA_Zombify", RpcTarget.All);
            Host.RunSeconds(4f);
            bob.transform.position = new Vector3(9f, 0f, 0f);
            MushroomZombie zombie = Object.FindAnyObjectByType<MushroomZombie>();
            zombie.transform.position = new Vector3(5f, 0f, 0f);
            Host.RunSeconds(0.6f);
            Plugin.Mark mark = Assert.Single(Plugin.Instance.CollectMarks());
            Assert.Equal(("Zombie ", bob), (mark.prefix, mark.who));
            Assert.Equal(new Vector3(5f, 1.2f, 0f), mark.world);
            Object.Destroy(zombie.gameObject);
            Host.RunSeconds(0.6f);
            Assert.Equal(new Vector3(3f, 2.2f, 0f), Assert.Single(Plugin.Instance.CollectMarks()).world);
        }
    }
}
