using System.Linq;
using HostReviveModFX;
using Photon.Pun;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    // The revive panel and the on-screen overlay.
    public class PanelTests
    {
        private static TextMeshProUGUI[] Texts() => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None);
        private static string[] Shown() => Texts().Select(t => t.text).ToArray();
        /// <summary>
        /// Takes the first TextMeshProUGUI under the button, inactive ones included. A button with
        /// none would throw here.
        /// </summary>
        private static string Label(Button b) => b.GetComponentInChildren<TextMeshProUGUI>(true).text;
        private static float Y(Component c) => ((RectTransform)c.transform).anchoredPosition.y;

        /// <summary>
        /// The frame after the click lets the panel rebuild before the next read.
        /// </summary>
        private static void Click(Button b)
        {
            b.onClick.Invoke();
            Host.Frame();
        }

        /// <summary>
        /// Reads Scout's death count, which is the number right after his name at the 46% column.
        /// If no such row is shown, int.Parse gets an empty string and throws.
        /// </summary>
        private static int ScoutsDeaths() =>
            int.Parse(System.Text.RegularExpressions.Regex.Match(string.Join("\n", Shown()), "Scout<pos=46%>(\\d+)").Groups[1].Value);

        /// <summary>
        /// Looks at every button on screen and takes the first with that label, so it is only used
        /// where the label is unique.
        /// </summary>
        private static Button Banner(string label) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(b => Label(b) == label);

        // The button labelled so on the row that shows this text.
        private static Button OnRow(string rowText, string label)
        {
            // Takes the first text equal to rowText. It then searches that text's parent for
            // active buttons with the label and the same anchored y, so rows are told apart only
            // by height.
            TextMeshProUGUI row = Texts().First(t => t.text == rowText);
            return row.transform.parent.GetComponentsInChildren<Button>(false).First(b => Label(b) == label && Y(b) == Y(row));
        }

        private static Character Spawn(string name, Vector3 at)
        {
            Character c = Host.AddTeammate(name, at);
            Host.Frame();
            return c;
        }

        /// <summary>
        /// While the panel is open, the cursor is free, the game's input is blocked and the
        /// interaction prompt is blank. Closing it locks the cursor again, and the prompt for the
        /// dead teammate 3 away comes back.
        /// </summary>
        [Fact]
        public void TheRevivePanelKeyOpensAndClosesIt()
        {
            Character me = World.NewRun();
            World.Kill(World.Teammate("Bob", 3f));
            World.Key(KeyCode.U);
            Host.Frame();
            Assert.True(Plugin.Instance.PanelOpen);
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None && PanelInputPatch.Blocking());
            Assert.Equal("", me.interactionText);
            World.Key(KeyCode.U);
            Host.Frame();
            Assert.False(Plugin.Instance.PanelOpen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Equal("Revive Bob", me.interactionText);
        }

        /// <summary>
        /// The pause menu closes the panel on the next frame, and so does the item wheel. The pause
        /// menu is hidden again before the second open.
        /// </summary>
        [Fact]
        public void ThePauseMenuOrTheItemWheelClosesThePanel()
        {
            World.NewRun();
            World.Key(KeyCode.U);
            Host.ShowPauseMenu(true);
            Host.Frame();
            Assert.False(Plugin.Instance.PanelOpen);
            Host.ShowPauseMenu(false);
            World.Key(KeyCode.U);
            GUIManager.instance.wheelActive = true;
            Host.Frame();
            Assert.False(Plugin.Instance.PanelOpen);
        }

        /// <summary>
        /// With the only font asset destroyed, U leaves the panel shut and says why. The finally
        /// block creates a font asset with the game's name again, even if an assertion fails,
        /// because the asset was destroyed outright.
        /// </summary>
        [Fact]
        public void WithoutTheGameFontThePanelSaysItCantOpenYet()
        {
            World.NewRun();
            TMP_FontAsset font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Single();
            Object.DestroyImmediate(font);
            try
            {
                World.Key(KeyCode.U);
                Assert.False(Plugin.Instance.PanelOpen);
                Assert.True(World.Said("The revive panel can't open yet (the game UI isn't loaded)"));
            }
            finally { new TMP_FontAsset { name = "DarumaDropOne-Regular SDF" }; }
        }

        /// <summary>
        /// With MaxRevives at 2 and no revive used yet, each row reads 2 left. Distances are those
        /// the teammates were placed at. Carl shows as zombie, and Dan, whose skeleton was
        /// destroyed, shows as no body. The 3.5 s wait lets Carl's zombification complete before
        /// the panel opens.
        /// </summary>
        [Fact]
        public void TheReviveTabListsTheDeadAndRevivesThemFromTheirRowsOrAllAtOnce()
        {
            World.NewRun();
            Plugin.MaxRevives.Value = 2;
            Character bob = World.Teammate("Bob", 3f), carl = World.Teammate("Carl", 6f), dan = World.Teammate("Dan", 9f);
            World.Kill(bob);
            carl.photonView.RPC("RPCA_Zombify", RpcTarget.All);
            World.Kill(dan);
            Object.Destroy(Plugin.FindSkeleton(dan).gameObject);
            Host.RunSeconds(3.5f);
            World.Key(KeyCode.U);
            Assert.Contains("bones  3m  2 left", Shown());
            Assert.Contains("zombie  6m  2 left", Shown());
            Assert.Contains("no body  2 left", Shown());
            Click(OnRow("Bob", "Revive"));
            Assert.False(bob.data.dead);
            Click(Banner("Revive everyone  (Y)"));
            Assert.False(carl.data.dead || dan.data.dead);
            Host.RunSeconds(0.5f);
            Assert.Contains("Nobody is dead", Shown());
            Click(Banner("Close"));
            Assert.False(Plugin.Instance.PanelOpen);
        }

        /// <summary>
        /// With teammates alive, Y for a dead local player opens a choice instead of reviving him
        /// at once. The label list leaves out unlabelled buttons and the three tab buttons, which
        /// leaves one Go there for each living teammate.
        /// </summary>
        [Fact]
        public void AskingWhereToComeBackOffersHereTheNearestOrAnyLivingTeammate()
        {
            Character me = World.NewRun();
            World.Teammate("Bob", 10f);
            Character carl = World.Teammate("Carl", 20f);
            World.Kill(me);
            World.Key(KeyCode.Y);
            Assert.True(Plugin.Instance.PanelOpen);
            Assert.Contains("Where do you want to come back?", Shown());
            Assert.Contains("Bob  ·  10m", Shown());
            Assert.Equal(new[] { "Right here", "Next to the nearest", "Go there", "Go there", "Back" },
                Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Select(Label).Where(l => l.Length > 0 && l != "Revive" && l != "Leaderboard" && l != "Settings"));
            Click(Banner("Back"));
            Assert.Contains("Revive everyone  (Y)", Shown());
            World.Key(KeyCode.Y);
            Click(OnRow("Carl", "Go there"));
            Assert.False(me.data.dead);
            Assert.True(Vector3.Distance(me.Center, carl.Center) < 2f);
            Assert.False(Plugin.Instance.PanelOpen);

            // Worked case: after coming back beside Carl he is about 1m from Carl and 10 from Bob.
            // So Next to the nearest puts him beside Carl again.
            Host.RunSeconds(3.5f);
            World.Kill(me);
            World.Key(KeyCode.Y);
            Assert.Contains("Carl  ·  1m", Shown());
            Click(Banner("Next to the nearest"));
            Assert.True(Vector3.Distance(me.Center, carl.Center) < 2f);
        }

        /// <summary>
        /// Bob dies, is revived, is put down by poison and got up after 3.1 s, then dies again.
        /// That gives him two deaths and Scout one save. The 46% column holds deaths, as both Died
        /// most and ScoutsDeaths show.
        /// </summary>
        [Fact]
        public void TheLeaderboardTabShowsThisRunAndAllTime()
        {
            Character me = World.NewRun();
            Plugin.SoloTestMode.Value = true;
            Character bob = World.Teammate("Bob", 3f);
            World.Kill(bob);
            World.Key(KeyCode.Y);
            bob.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 1f);
            Host.RunSeconds(3.1f);
            World.Key(KeyCode.Y);
            World.Kill(bob);
            World.Key(KeyCode.U);
            Click(Banner("Leaderboard"));
            Assert.Contains("Died most: Bob<color=#9E9A88> (2)</color>        Saved most: Scout<color=#9E9A88> (1)</color>", Shown());
            Assert.Contains("<line-height=56>Bob<pos=46%>2<pos=60%>1<pos=75%>0<pos=90%>1\nScout<pos=46%>0<pos=60%>0<pos=75%>1<pos=90%>0\n", Shown());

            // Scout dies last, so the run ends and the game goes back to the Airport; that death counts too.
            Click(Banner("All time"));
            // All-time counts outlive the run, so the test checks only a rise by one, not a fixed
            // number.
            int deaths = ScoutsDeaths();
            Plugin.SoloTestMode.Value = false;
            World.Kill(me);
            Host.RunSeconds(4.5f);
            // Starting a game from the kiosk opens a new run, after which This run shows Nothing
            // yet.
            Object.FindAnyObjectByType<AirportCheckInKiosk>().StartGame(0);
            Host.RunSeconds(0.5f);
            Assert.Equal(deaths + 1, ScoutsDeaths());
            Click(Banner("This run"));
            Assert.Contains("<line-height=56><color=#9E9A88>Nothing yet</color>", Shown());
        }

        /// <summary>
        /// Each click on a setting button steps that setting. Hold revive flips to Off, the place
        /// moves to Next to the reviver, max revives becomes 1, and four minus clicks take
        /// protection to 0, which is shown as Off. With hold revive off, the prompt over a dead
        /// teammate is the game's Book of Bones one rather than Revive.
        /// </summary>
        [Fact]
        public void TheSettingsTabFlipsStepsAndChangesWhatThePluginUses()
        {
            Character me = World.NewRun();
            World.Key(KeyCode.U);
            Click(Banner("Settings"));
            Click(GameUI.Instance.settingButtons[Plugin.HoldEnabled]);
            Assert.False(Plugin.HoldEnabled.Value);
            Assert.Equal("Off", Label(GameUI.Instance.settingButtons[Plugin.HoldEnabled]));
            Click(GameUI.Instance.settingButtons[Plugin.HoldPlace]);
            Assert.Equal(RevivePlace.Reviver, Plugin.HoldPlace.Value);
            Assert.Equal("Next to the reviver", Label(GameUI.Instance.settingButtons[Plugin.HoldPlace]));
            Click(GameUI.Instance.settingButtons[Plugin.MaxRevives]);
            Assert.Equal(1, Plugin.MaxRevives.Value);
            Click(OnRow("Revive protection (s)", "−"));
            Click(OnRow("Revive protection (s)", "−"));
            Click(OnRow("Revive protection (s)", "−"));
            Click(OnRow("Revive protection (s)", "−"));
            Assert.Equal(0f, Plugin.ProtectionSeconds.Value);
            Assert.Contains("Off", Shown());
            World.Key(KeyCode.U);
            World.Kill(World.Teammate("Bob", 3f));
            Host.Frame();
            Assert.Equal("Use the Book of Bones", me.interactionText);
        }

        /// <summary>
        /// Worked number: a 5 s delay with 1.5 s gone since death leaves 3.5 s, which is shown
        /// rounded up as 4s. The line then turns to Reviving..., the revive follows within 0.1 s,
        /// and the countdown line is removed.
        /// </summary>
        [Fact]
        public void ADeadLocalPlayerSeesTheAutoReviveCountdown()
        {
            Character me = World.NewRun();
            Plugin.AutoEnabled.Value = true;
            Plugin.AutoDelay.Value = 5f;
            World.Teammate("Bob", 10f);
            Host.RunSeconds(2.1f);
            World.Kill(me);
            Host.RunSeconds(1.5f);
            Assert.Contains("Auto revive in 4s", Shown());
            Assert.True(Host.RunUntil(() => Shown().Contains("Reviving..."), 4f));
            Assert.True(Host.RunUntil(() => !me.data.dead, 0.1f));
            Assert.DoesNotContain(Shown(), t => t.StartsWith("Auto revive"));
        }

        /// <summary>
        /// Rows align at pos 175 under Died and pos 240 under Saved. Each 1.1 s wait gives the
        /// board time to refresh.
        /// </summary>
        [Fact]
        public void TheCornerLeaderboardListsThisRunsPlayers()
        {
            World.NewRun();
            Plugin.LeaderboardEnabled.Value = true;
            World.Kill(World.Teammate("Bob", 3f));
            World.Key(KeyCode.Y);
            Host.RunSeconds(1.1f);
            Assert.Contains("<color=#F1C100>This run<pos=165>Died<pos=230>Saved</color>\nBob<pos=175>1<pos=240>0\nScout<pos=175>0<pos=240>1", Shown());
            // An emoji is two columns wide and is never cut in half.
            World.Kill(World.Teammate("Bob🎮🎮🎮🎮🎮🎮", 6f));
            Host.RunSeconds(1.1f);
            // Worked case: Bob plus six emoji takes 3 + 12 = 15 columns. The board keeps Bob and
            // five emoji, 13 columns, then adds an ellipsis instead of half an emoji.
            Assert.Contains(Shown(), t => t.Contains("\nBob🎮🎮🎮🎮🎮…<pos=175>1"));
            Plugin.LeaderboardEnabled.Value = false;
            Host.Frame();
            Assert.DoesNotContain(Shown(), t => t.Contains("This run"));
        }

        /// <summary>
        /// Bob lies 10 ahead on z and Carl 20 behind. Bob's marker sits near mid-screen. Carl's
        /// marker, being behind, is pinned to the bottom edge at y -492 with a v after the
        /// distance. Lowering the range to 15 drops Carl at 20, and opening the panel hides every
        /// marker.
        /// </summary>
        [Fact]
        public void SkeletonMarkersShowNameAndDistanceOnScreenOrAtTheEdge()
        {
            World.NewRun();
            World.Kill(Spawn("Bob", new Vector3(0f, 0f, 10f)));
            World.Kill(Spawn("Carl", new Vector3(0f, 0f, -20f)));
            Host.RunSeconds(0.6f);
            TextMeshProUGUI bob = Texts().Single(t => t.text.StartsWith("Bones Bob"));
            Assert.Equal("Bones Bob  <color=#DFDAC2>10m</color>", bob.text);
            Assert.True(Mathf.Abs(((RectTransform)bob.transform).anchoredPosition.y) < 200f);
            TextMeshProUGUI carl = Texts().Single(t => t.text.StartsWith("Bones Carl"));
            Assert.Equal("Bones Carl  <color=#DFDAC2>20m</color> v", carl.text);
            // Compared to one decimal place.
            Assert.Equal(-492f, ((RectTransform)carl.transform).anchoredPosition.y, 1);

            Plugin.MarkersMaxDistance.Value = 15f;
            Host.Frame();
            // The first nine characters are just Bones Bob, which leaves out the distance tag.
            Assert.Equal(new[] { "Bones Bob" }, Texts().Where(t => t.text.StartsWith("Bones")).Select(t => t.text.Substring(0, 9)));
            World.Key(KeyCode.U);
            Assert.DoesNotContain(Shown(), t => t.StartsWith("Bones"));
        }
    }
}
