/*
 * Checks how and where the plugin brings players back, using teammates placed at known distances
 * from the local player Scout. Each test starts from World.NewRun, sets config values directly,
 * and kills, zombifies or poisons players. It then holds or presses keys and advances simulated
 * time. Results are read from death flags, from positions compared within radii of 2 or 3, and
 * from the messages the plugin said.
 */
using System.Linq;
using HostReviveModFX;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;
using Zorro.Core;

namespace Tests
{
    // Reviving in a room: hold revive, revive all, reviving yourself, auto revive, placement, solo test mode.
    public class ReviveTests
    {
        /// <summary>
        /// Where the body lies: the hip of the skeleton the plugin finds for him.
        /// </summary>
        private static Vector3 Hip(Character c) => Plugin.FindSkeleton(c).hip.position;

        /// <summary>
        /// Hold Seconds is 3 in the config. After 2.8 s of holding Bob is still dead; by 3.2 s he
        /// is up within 3 of his skeleton's hip, and the message names the reviver.
        /// </summary>
        [Fact]
        public void HoldingInteractOnASkeletonRevivesHimThereAfterHoldSeconds()
        {
            Character me = World.NewRun();
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            Vector3 hip = Hip(bob);
            Host.Frame();
            Assert.Equal("Revive Bob", me.interactionText);
            Host.Hold(Character.InteractKey);
            Host.RunSeconds(2.8f);
            Assert.True(bob.data.dead);
            Host.RunSeconds(0.4f);
            Host.Release(Character.InteractKey);
            Assert.False(bob.data.dead);
            Assert.True(Vector3.Distance(bob.transform.position, hip) < 3f);
            Assert.True(World.Said("Scout revived Bob"));
        }

        /// <summary>
        /// Only the place setting changes here. The same 3.2 s hold brings Bob up within 3 of the
        /// local player's centre or of the campfire.
        /// </summary>
        [Theory]
        [InlineData(RevivePlace.Reviver)]
        [InlineData(RevivePlace.Campfire)]
        public void HoldRevivePlaceBesideTheReviverOrByTheCampfire(RevivePlace place)
        {
            Character me = World.NewRun();
            Plugin.HoldPlace.Value = place;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            Host.Hold(Character.InteractKey);
            Host.RunSeconds(3.2f);
            Host.Release(Character.InteractKey);
            Vector3 near = place == RevivePlace.Reviver ? me.Center : Object.FindAnyObjectByType<Campfire>().transform.position;
            Assert.True(Vector3.Distance(bob.Center, near) < 3f);
        }

        /// <summary>
        /// Holding the Book of Bones turns the plugin's hold revive off, so 3.2 s of holding does
        /// nothing. Only after 5.2 s in all does the game's own revive bring Bob up, using up the
        /// book in slot 0.
        /// </summary>
        [Fact]
        public void TheBookOfBonesKeepsTheGamesOwnReviveAndAnOlderSkeletonStaysInert()
        {
            Character me = World.NewRun();
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            World.Give(me, "BookOfBones");
            me.refs.items.EquipSlot(Optionable<byte>.Some(0));
            Host.Hold(Character.InteractKey);
            Host.RunSeconds(3.2f);
            Assert.True(bob.data.dead);
            Assert.Equal("Use the Book of Bones", me.interactionText);
            Host.RunSeconds(2f);
            Host.Release(Character.InteractKey);
            Assert.False(bob.data.dead);
            Assert.True(me.player.GetItemSlot(0).IsEmpty());
            Host.RunSeconds(1.5f);
            Assert.True(World.Said("Bob was revived"));

            // He dies again away from his first skeleton: that one stays inert.
            bob.transform.position = new Vector3(-20f, 0f, 0f);
            Host.Frame();
            World.Kill(bob);
            Host.Hold(Character.InteractKey);
            Host.RunSeconds(3.5f);
            Host.Release(Character.InteractKey);
            Assert.True(bob.data.dead);
            Assert.Equal("Use the Book of Bones", me.interactionText);
        }

        /// <summary>
        /// One unit of poison puts Dan fully down. The same Y press that revives the two dead also
        /// gets him up.
        /// </summary>
        [Fact]
        public void ReviveAllRevivesTheDeadAndTheFullyPassedOut()
        {
            World.NewRun();
            Character bob = World.Teammate("Bob", 3f), carl = World.Teammate("Carl", 6f), dan = World.Teammate("Dan", 9f);
            World.Kill(bob);
            World.Kill(carl);
            dan.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 1f);
            Host.Frame();
            Assert.True(dan.data.fullyPassedOut);
            World.Key(KeyCode.Y);
            Assert.False(bob.data.dead || carl.data.dead || dan.data.passedOut);
            Assert.True(World.Said("Scout got Dan back up"));
        }

        /// <summary>
        /// Worked sequence: the first Y revives Bob. The second Y comes right after his next death
        /// and is refused. With MaxRevives at 1 and one revive used, the third is refused. With a
        /// first-aid kit required, the fourth is refused.
        /// </summary>
        [Fact]
        public void ReviveAllLeavesThePassedOutWithoutIncludeDownedAndSaysWhenNobodyNeedsIt()
        {
            World.NewRun();
            Character bob = World.Teammate("Bob", 6f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            // Dead again within the cooldown, then past the limit, then without the item it costs:
            // each press is refused and says no more than why.
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Plugin.MaxRevives.Value = 1;
            Host.RunSeconds(3.1f);
            World.Key(KeyCode.Y);
            Plugin.MaxRevives.Value = 0;
            Plugin.ReviveCost.Value = ReviveCostItem.FirstAidKit;
            Host.RunSeconds(3.1f);
            World.Key(KeyCode.Y);
            Assert.True(bob.data.dead);
            Assert.True(World.Said("Bob has no revives left this run (1)"));
            Assert.True(World.Said("You need a first-aid kit to revive Bob"));
            Assert.False(World.Said("Nobody needs reviving"));

            // Once the cost is removed, this press goes through. Then, with downed players left
            // out, a poisoned Dan does not count and the key reports that nobody needs reviving.
            Plugin.ReviveCost.Value = ReviveCostItem.None;
            Host.RunSeconds(3.1f);
            World.Key(KeyCode.Y);
            Plugin.ReviveAllIncludesDowned.Value = false;
            Character dan = World.Teammate("Dan", 3f);
            dan.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 1f);
            Host.Press(KeyCode.Y);
            Host.RunSeconds(0.2f);
            Assert.True(dan.data.passedOut);
            Assert.True(World.Said("Nobody needs reviving"));
        }

        /// <summary>
        /// Y is ignored while the selected object carries a TMP_InputField. Clearing the selection
        /// lets the same key revive Bob.
        /// </summary>
        [Fact]
        public void TheReviveAllKeyDoesNothingWhileAnInputFieldHasFocus()
        {
            World.NewRun();
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            GameObject field = new GameObject("Chat", typeof(TMP_InputField));
            // The stub EventSystem makes itself current in Awake, so EventSystem.current can be
            // used below.
            new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>().currentSelectedGameObject = field;
            World.Key(KeyCode.Y);
            Assert.True(bob.data.dead);
            EventSystem.current.currentSelectedGameObject = null;
            World.Key(KeyCode.Y);
            Assert.False(bob.data.dead);
        }

        /// <summary>
        /// With SelfPlace Body and Bob alive, Y revives the dead local player within 3 of his
        /// skeleton's hip and reports that he revived himself.
        /// </summary>
        [Fact]
        public void ReviveAllBringsADeadLocalPlayerBackWhereHeDied()
        {
            Character me = World.NewRun();
            Plugin.SelfPlace.Value = SelfRevivePlace.Body;
            World.Teammate("Bob", 10f);
            World.Kill(me);
            Vector3 hip = Hip(me);
            World.Key(KeyCode.Y);
            Assert.False(me.data.dead);
            Assert.True(Vector3.Distance(me.transform.position, hip) < 3f);
            Assert.True(World.Said("Scout revived themselves"));
        }

        /// <summary>
        /// Worked case: Bob is 30 away and Carl 12, so he comes back beside Carl. In the second
        /// round everyone else is dead, so he comes back where he stood. Solo test mode keeps the
        /// run going with all dead, and the 4 s wait lets a fresh revive go through.
        /// </summary>
        [Fact]
        public void SelfReviveNearestTeammateStandsBesideTheNearestOrInPlaceWhenNobodyLives()
        {
            Character me = World.NewRun();
            Plugin.SelfPlace.Value = SelfRevivePlace.NearestTeammate;
            Plugin.SoloTestMode.Value = true;
            Character bob = World.Teammate("Bob", 30f), carl = World.Teammate("Carl", 12f);
            World.Kill(me);
            World.Key(KeyCode.Y);
            Assert.True(Vector3.Distance(me.Center, carl.Center) < 2f);

            Host.RunSeconds(4f);
            World.Kill(bob);
            World.Kill(carl);
            Vector3 spot = me.transform.position;
            World.Kill(me);
            World.Key(KeyCode.Y);
            Assert.False(me.data.dead);
            Assert.True(Vector3.Distance(me.transform.position, spot) < 3f);
        }

        /// <summary>
        /// With a 5 s delay, Bob is still dead at 4.8 s and up by 5.2 s, within 3 of his skeleton's
        /// hip or of the campfire.
        /// </summary>
        [Theory]
        [InlineData(RevivePlace.Body)]
        [InlineData(RevivePlace.Campfire)]
        public void AutoReviveRevivesADeadTeammateAfterTheDelay(RevivePlace place)
        {
            World.NewRun();
            Plugin.AutoEnabled.Value = true;
            Plugin.AutoDelay.Value = 5f;
            Plugin.AutoPlace.Value = place;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            Vector3 near = place == RevivePlace.Body ? Hip(bob) : Object.FindAnyObjectByType<Campfire>().transform.position;
            Host.RunSeconds(4.8f);
            Assert.True(bob.data.dead);
            Host.RunSeconds(0.4f);
            Assert.False(bob.data.dead);
            Assert.True(Vector3.Distance(bob.transform.position, near) < 3f);
            Assert.True(World.Said("Bob was auto revived"));
        }

        /// <summary>
        /// Bob's player sets the HRFX_Auto property, yet Carl is still dead after 3 s. Once the
        /// host turns auto revive on with a 1 s delay, Carl is up within 2.5 s.
        /// </summary>
        [Fact]
        public void AutoReviveIsSentByTheHostWhenItHasItOnElseByTheLowestActorThatHasIt()
        {
            World.NewRun();
            Character bob = World.Teammate("Bob", 3f), carl = World.Teammate("Carl", 6f);
            bob.photonView.Owner.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "HRFX_Auto", 1f } });
            World.Kill(carl);
            Host.RunSeconds(3f);
            Assert.True(carl.data.dead);
            Plugin.AutoEnabled.Value = true;
            Plugin.AutoDelay.Value = 1f;
            Host.RunSeconds(2.5f);
            Assert.False(carl.data.dead);
        }

        /// <summary>
        /// Bob dies 300 out, and the first revive puts him beside the reviver. With the local
        /// player dead too, RequestRevive with no reviver falls back to the lit campfire. With the
        /// campfire unlit, it falls back to the host's skeleton. Each 4 s wait comes before the
        /// next death.
        /// </summary>
        [Fact]
        public void ABodyWithNoGroundIsRevivedBesideTheReviverElseByTheCampfireElseAtTheHostsSkeleton()
        {
            Character me = World.NewRun();
            Plugin.SoloTestMode.Value = true;
            Character bob = World.Teammate("Bob", 300f);
            Host.RunSeconds(1f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Assert.True(Vector3.Distance(bob.Center, me.Center) < 2f);

            bob.transform.position = new Vector3(300f, 0f, 0f);
            Host.RunSeconds(4f);
            World.Kill(bob);
            World.Kill(me);
            Plugin.Instance.RequestRevive(bob, RevivePlace.Body, null, null);
            Assert.True(Vector3.Distance(bob.transform.position, Object.FindAnyObjectByType<Campfire>().transform.position) < 3f);

            bob.transform.position = new Vector3(300f, 0f, 0f);
            Host.RunSeconds(4f);
            World.Kill(bob);
            Object.FindAnyObjectByType<Campfire>().Lit = false;
            Plugin.Instance.RequestRevive(bob, RevivePlace.Body, null, null);
            Assert.True(Vector3.Distance(bob.transform.position, Hip(me)) < 3f);
        }

        /// <summary>
        /// Bob stands at x 5 for 1 s before dying. His skeleton is then moved to (300, -20, 0), the
        /// campfire is out and the local player is poisoned down. So the 1 s auto revive brings Bob
        /// back near (5, 0, 0), where he last stood.
        /// </summary>
        [Fact]
        public void ABodyThatFellOffWithNobodyStandingAndNoCampfireComesBackWhereHeLastStood()
        {
            Character me = World.NewRun();
            Plugin.AutoEnabled.Value = true;
            Plugin.AutoDelay.Value = 1f;
            Object.FindAnyObjectByType<Campfire>().Lit = false;
            Character bob = World.Teammate("Bob", 5f);
            Host.RunSeconds(1f);
            World.Kill(bob);
            Plugin.FindSkeleton(bob).transform.position = new Vector3(300f, -20f, 0f);
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 1f);
            Host.RunSeconds(1.5f);
            Assert.False(bob.data.dead);
            Assert.True(Vector3.Distance(bob.transform.position, new Vector3(5f, 0f, 0f)) < 2f);
        }

        /// <summary>
        /// Carl dies at 3.5 and Bob at 3, half a unit apart. After revive all, no non-trigger
        /// collider on any layer that belongs to a skeleton may lie within 0.9 of the last
        /// placement point.
        /// </summary>
        [Fact]
        public void ASpotTakenByAnotherSkeletonIsMovedClear()
        {
            World.NewRun();
            Character bob = World.Teammate("Bob", 3f), carl = World.Teammate("Carl", 3.5f);
            World.Kill(carl);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Assert.DoesNotContain(Physics.OverlapSphere(Plugin.lastPlacementPos, 0.9f, ~0, QueryTriggerInteraction.Ignore),
                c => c.GetComponentInParent<Skelleton>() != null);
        }

        /// <summary>
        /// Only the local player is in this run, so his death leaves everyone dead. With solo test
        /// mode on, the scene is still Shore after 4.5 s; with it off, the game has gone back to
        /// the Airport.
        /// </summary>
        [Theory]
        [InlineData(true, "Shore")]
        [InlineData(false, "Airport")]
        public void SoloTestModeKeepsTheRunGoingWhenEveryoneIsDead(bool solo, string scene)
        {
            Character me = World.NewRun();
            Plugin.SoloTestMode.Value = solo;
            World.Kill(me);
            Host.RunSeconds(4.5f);
            Assert.Equal(scene, SceneManager.GetActiveScene().name);
        }
    }
}
