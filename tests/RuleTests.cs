/*
 * Each test starts a fresh solo run through World.NewRun, which restores the settings as first
 * loaded, then sets the plug-in options it needs. It adds teammates at chosen x positions, kills
 * characters with the die RPC, and drives revives with the Y key, the held interact key or the
 * game clock through Host. Results are read from character state, the summed afflictions,
 * inventory slots, the interaction prompt and the message log, so each test checks one revive rule
 * end to end.
 */
using System.Linq;
using ExitGames.Client.Photon;
using HostReviveModFX;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    // The rules around a revive: penalty, protection, limits, costs, the revive log, language, version warning.
    public class RuleTests
    {
        /// <summary>
        /// Reads the total of all afflictions rather than one type, so hunger and poison from these
        /// tests are compared as a single sum.
        /// </summary>
        private static float Status(Character c) => c.refs.afflictions.statusSum;

        /// <summary>
        /// With the penalty on, a Y-key revive leaves Bob at 0.3 status; with it off, at 0,
        /// compared to three decimal places.
        /// </summary>
        [Theory]
        [InlineData(true, 0.3f)]
        [InlineData(false, 0f)]
        public void TheVanillaPenaltyLeavesARevivedPlayerHungry(bool penalty, float hunger)
        {
            World.NewRun();
            Plugin.ApplyPenalty.Value = penalty;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Assert.Equal(hunger, Status(bob), 3);
        }

        /// <summary>
        /// With 3 seconds of protection the first 0.5 poison is blocked (status 0), and after 3.2
        /// seconds the second call adds 0.5. With 0 seconds the first 0.5 lands at once and the
        /// second adds 0, so both cases end at 0.5.
        /// </summary>
        [Theory]
        [InlineData(3f, 0f)]
        [InlineData(0f, 0.5f)]
        public void ARevivedLocalPlayerIsInvincibleForTheProtectionSeconds(float seconds, float poisonAtOnce)
        {
            Character me = World.NewRun();
            // The penalty is off so that any status after the revive comes only from the poison
            // added here.
            Plugin.ApplyPenalty.Value = false;
            Plugin.ProtectionSeconds.Value = seconds;
            Plugin.SelfPlace.Value = SelfRevivePlace.Body;
            World.Teammate("Bob", 10f);
            World.Kill(me);
            World.Key(KeyCode.Y);
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.5f);
            Assert.Equal(poisonAtOnce, Status(me), 3);
            Host.RunSeconds(seconds + 0.2f);
            me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.5f - poisonAtOnce);
            Assert.Equal(0.5f, Status(me), 3);
        }

        /// <summary>
        /// With a limit of 1, Bob's first revive works and his second is refused with a message
        /// naming the limit. The local player's death then sends the run back to the Airport within
        /// 4.5 seconds, and boarding again starts a run where Bob can be revived once more.
        /// </summary>
        [Fact]
        public void ARevivePastTheLimitIsRefusedUntilTheRunIsBackAtTheAirport()
        {
            Character me = World.NewRun();
            Plugin.MaxRevives.Value = 1;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Assert.False(bob.data.dead);
            // Lets 3.1 seconds pass before the second death, as the other tests do between two
            // revives.
            Host.RunSeconds(3.1f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Assert.True(bob.data.dead);
            Assert.True(World.Said("Bob has no revives left this run (1)"));

            World.Kill(me);
            Host.RunSeconds(4.5f);
            Assert.Equal("Airport", SceneManager.GetActiveScene().name);
            Object.FindAnyObjectByType<AirportCheckInKiosk>().StartGame(0);
            Host.RunSeconds(1f);
            // The earlier reference is dropped and Bob is looked up by name among the characters
            // of the new map.
            bob = Character.AllCharacters.Single(c => c.characterName == "Bob");
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Assert.False(bob.data.dead);
        }

        /// <summary>
        /// With a cost of 0.2, the Y-key revive puts the reviver at 0.2 and a second revive by
        /// holding interact for 3.2 seconds puts him at 0.4, so the costs add up.
        /// </summary>
        [Fact]
        public void EachReviveByHoldOrReviveAllCostsTheReviverHunger()
        {
            Character me = World.NewRun();
            Plugin.ReviverHungerCost.Value = 0.2f;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Assert.Equal(0.2f, Status(me), 3);
            // Moves Bob to x = -2 before his second death, so the hold revive takes place at that
            // spot.
            bob.transform.position = new Vector3(-2f, 0f, 0f);
            Host.RunSeconds(3.1f);
            World.Kill(bob);
            Host.Hold(Character.InteractKey);
            Host.RunSeconds(3.2f);
            Host.Release(Character.InteractKey);
            Assert.False(bob.data.dead);
            Assert.Equal(0.4f, Status(me), 3);
        }

        /// <summary>
        /// Without a bandage the Y key fails and the log names the missing item. With a rope and a
        /// bandage, the prompt names the cost, and a held revive empties only the bandage's slot.
        /// </summary>
        [Fact]
        public void AReviveItemCostNeedsTheItemAndUsesOneUp()
        {
            Character me = World.NewRun();
            Plugin.ReviveCost.Value = ReviveCostItem.Bandage;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Assert.True(bob.data.dead);
            Assert.True(World.Said("You need a bandage to revive Bob"));
            // The rope goes in first, so the bandage lands in slot 1 and the test can show the
            // rope in slot 0 is left alone.
            World.Give(me, "Rope");
            World.Give(me, "Bandage");
            Host.Frame();
            Assert.Equal("Revive Bob (uses a bandage)", me.interactionText);
            Host.Hold(Character.InteractKey);
            Host.RunSeconds(3.2f);
            Host.Release(Character.InteractKey);
            Assert.False(bob.data.dead);
            Assert.True(me.player.GetItemSlot(1).IsEmpty());
            Assert.False(me.player.GetItemSlot(0).IsEmpty());
        }

        [Fact]
        public void AutoReviveAndLiftingAPassedOutTeammateCostNothing()
        {
            Character me = World.NewRun();
            Plugin.ReviveCost.Value = ReviveCostItem.AnyMedical;
            World.Give(me, "FirstAidKit");
            Character bob = World.Teammate("Bob", 3f), dan = World.Teammate("Dan", 6f);
            // Poison of 1 passes Dan out, and the following Y press must stand him up, even with a
            // medical cost set.
            dan.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 1f);
            Host.Frame();
            World.Key(KeyCode.Y);
            Assert.False(dan.data.passedOut);
            Plugin.AutoEnabled.Value = true;
            Plugin.AutoDelay.Value = 1f;
            World.Kill(bob);
            Host.RunSeconds(2.5f);
            Assert.False(bob.data.dead);
            // The first aid kit is still in slot 0 after both the lift and the auto revive, so
            // neither used it up.
            Assert.Equal("FirstAidKit", me.player.GetItemSlot(0).GetPrefabName());
        }

        /// <summary>
        /// Bob is revived, Scout revives himself twice 3.1 seconds apart, Bob dies again, and
        /// Scout's last death ends the run: 3 revives, Scout died 3 times against Bob's 2, and only
        /// Bob's revive counts as Scout saving someone.
        /// </summary>
        [Fact]
        public void BackAtTheAirportTheLogSumsUpTheRunWithTheLeaderboard()
        {
            Character me = World.NewRun();
            Plugin.LeaderboardEnabled.Value = true;
            Plugin.SelfPlace.Value = SelfRevivePlace.Body;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            World.Kill(me);
            World.Key(KeyCode.Y);
            Host.RunSeconds(3.1f);
            World.Kill(me);
            World.Key(KeyCode.Y);
            World.Kill(bob);
            Host.Frame();
            // The last death ends the run and counts.
            World.Kill(me);
            Host.RunSeconds(4.5f);
            Assert.True(World.Said("Revives this run: 3; died most: Scout (3); saved most: Scout (1)"));
        }

        /// <summary>
        /// With notifications off, Bob is still revived and the revive is still written to the
        /// console through the plug-in's Info log line, while the message log stays empty.
        /// </summary>
        [Fact]
        public void WithNotificationsOffNothingReachesTheMessageLog()
        {
            World.NewRun();
            Plugin.Notify.Value = false;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            Host.RunSeconds(1.5f);
            Assert.False(bob.data.dead);
            Assert.Empty(World.Messages);
            Assert.Contains("[Info   :HostReviveModFX] Scout<color=#8CF0C0> revived </color>Bob", World.Console.ToString());
        }

        /// <summary>
        /// Chinese or English forces the prompt language; Auto gives Chinese for Traditional
        /// Chinese and English for French.
        /// </summary>
        [Theory]
        [InlineData(TextLanguage.Chinese, LocalizedText.Language.English, "复活 Bob")]
        [InlineData(TextLanguage.English, LocalizedText.Language.SimplifiedChinese, "Revive Bob")]
        [InlineData(TextLanguage.Auto, LocalizedText.Language.TraditionalChinese, "复活 Bob")]
        [InlineData(TextLanguage.Auto, LocalizedText.Language.French, "Revive Bob")]
        public void TextsFollowTheLanguageSetting(TextLanguage setting, LocalizedText.Language game, string prompt)
        {
            Character me = World.NewRun();
            Plugin.Language.Value = setting;
            LocalizedText.CURRENT_LANGUAGE = game;
            World.Kill(World.Teammate("Bob", 3f));
            Host.Frame();
            Assert.Equal(prompt, me.interactionText);
        }

        [Fact]
        public void APlayerWithAnotherVersionIsNamedOnceInTheMessageLog()
        {
            World.NewRun();
            Character bob = World.Teammate("Bob", 3f);
            // Bob's player properties report 1.0.6, while the local version in the expected line
            // is 1.0.7; after 6 seconds exactly one matching warning must exist.
            bob.photonView.Owner.SetCustomProperties(new Hashtable { { "HostReviveModFX", "1.0.6" } });
            Host.RunSeconds(6f);
            Assert.Single(World.Messages, m => m.Contains("Bob<color=#FFB25C> runs HostReviveModFX 1.0.6, you run 1.0.7; please both update to the latest version"));
        }
    }
}
