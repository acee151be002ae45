/*
 * Lets players bring dead or fully passed-out teammates back through a hold on the skeleton, a
 * revive-all hotkey, a panel, a self revive or a timed auto revive, and keeps per-run death and
 * revive tallies. Awake binds the settings, applies each Harmony patch class on its own and
 * subscribes to Photon events. Update then advertises this client's version and auto delay through
 * player custom properties, tracks deaths, remembers grounded positions, refreshes markers and
 * reads hotkeys. Every revive goes through RequestRevive, which checks cooldown, cap and item
 * cost, picks a spot in ResolvePosition, sends RPCA_ReviveAtPosition to everyone and raises an
 * event that every client uses to log and count it. A scripted self test drives deaths and revives
 * and writes PASS and FAIL lines to the log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace HostReviveModFX
{
    /// <summary>
    /// Guid also serves as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin(Guid, "HostReviveModFX", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.hostrevivemodfx";
        public const string Version = "1.0.7";
        /// <summary>
        /// Player custom property that holds this client's mod version; AdvertiseMod writes it and
        /// WarnOtherVersions compares it against Version.
        /// </summary>
        private const string PropKey = "HostReviveModFX";
        /// <summary>
        /// Player custom property that holds this client's auto-revive delay in seconds, or -1 when
        /// auto revive is off; AutoReviveSender picks the sending client from these values.
        /// </summary>
        private const string AutoKey = "HRFX_Auto";
        /// <summary>
        /// Per-target window in seconds: a second request for the same ViewID within it is refused
        /// without a message.
        /// </summary>
        private const float RequestCooldown = 3f;
        /// <summary>
        /// Extra slot index passed to GetItemSlot next to slots 0 to 2; CostSlot, TakeCostItem and
        /// the self test all compare held-slot results against this same value.
        /// </summary>
        private const byte TempSlot = 250;
        /// <summary>
        /// Read only by Inventory, so test logs can show what is on the player's back.
        /// </summary>
        private const byte BackpackSlot = 3;
        /// <summary>
        /// ViewID to the Time.time at which TrackDeaths first saw that character dead; auto revive
        /// and the countdown both measure from this stamp, and it is cleared whenever the local
        /// player is out of a room.
        /// </summary>
        private readonly Dictionary<int, float> deadSince = new Dictionary<int, float>();
        /// <summary>
        /// ViewID to the time of the last request. It is stamped before the cap and cost checks, so
        /// a refused request also starts the cooldown.
        /// </summary>
        private readonly Dictionary<int, float> lastRequest = new Dictionary<int, float>();
        /// <summary>
        /// Starts far in the past so the first Update in a room advertises at once instead of
        /// waiting two seconds.
        /// </summary>
        private float lastAdvertise = -999f;
        /// <summary>
        /// Holds "actorNumber:version" keys, so each player and version pair is warned about only
        /// once per session.
        /// </summary>
        private readonly HashSet<string> versionWarned = new HashSet<string>();
        /// <summary>
        /// Custom property on the revived player's owner that counts revives this run; every client
        /// reads the same value, and the master client zeroes it at the airport.
        /// </summary>
        private const string CountKey = "HRFX_Revives";
        /// <summary>
        /// Photon event code raised by AnnounceRevive and filtered for in OnPhotonEvent.
        /// </summary>
        private const byte ReviveEventCode = 177;
        /// <summary>
        /// ViewID to the time its revive event arrived; FlushRevivedMessages uses it to avoid a
        /// second message for the same revive.
        /// </summary>
        private readonly Dictionary<int, float> loggedRevive = new Dictionary<int, float>();
        /// <summary>
        /// ViewID to the time TrackDeaths saw that character leave the dead state; drained by
        /// FlushRevivedMessages after a one-second wait.
        /// </summary>
        private readonly Dictionary<int, float> revivedAt = new Dictionary<int, float>();
        /// <summary>
        /// Per-run tallies keyed by owner actor number. ResetCountsAtAirport clears only this
        /// table, so allStats keeps counting across runs.
        /// </summary>
        internal readonly Dictionary<int, Stat> runStats = new Dictionary<int, Stat>();
        internal readonly Dictionary<int, Stat> allStats = new Dictionary<int, Stat>();
        /// <summary>
        /// Counters for one player; name is overwritten with the latest character name on every
        /// count.
        /// </summary>
        internal class Stat
        {
            public string name;
            /// <summary>
            /// deaths and passOuts come from TrackDeaths; revived and given come only from revives
            /// of dead players, and helped only from getting a passed-out player back up.
            /// </summary>
            public int deaths, passOuts, revived, given, helped;
        }
        /// <summary>
        /// Reflected private members of the game's types. Any of them is null when the member is
        /// not found, and Awake skips the skeleton patches if either of the first two is null.
        /// </summary>
        private static readonly FieldInfo SpawnedFromField = AccessTools.Field(typeof(Skelleton), "spawnedFromCharacter");
        private static readonly MethodInfo HasBookMethod = AccessTools.Method(typeof(Skelleton), "CharacterHasBook");
        private static readonly MethodInfo AddMessageMethod = AccessTools.Method(typeof(PlayerConnectionLog), "AddMessage");

        /// <summary>
        /// Set in Awake so that static code and patch classes can reach the running plugin.
        /// </summary>
        internal static Plugin Instance;
        internal static ConfigEntry<bool> HoldEnabled;
        internal static ConfigEntry<float> HoldSeconds;
        internal static ConfigEntry<RevivePlace> HoldPlace;
        internal static ConfigEntry<bool> ReviveAllEnabled;
        internal static ConfigEntry<KeyCode> ReviveAllKey;
        internal static ConfigEntry<bool> KeepItems;
        internal static ConfigEntry<bool> KeepItemsOnPassOut;
        /// <summary>
        /// Label of the branch ResolvePosition last took; it goes into logs, and the self test
        /// asserts on it.
        /// </summary>
        internal static string lastPlacement = "";
        /// <summary>
        /// ViewID to skeleton. FindSkeleton checks this first, and a present key whose value is
        /// null or destroyed makes it report no skeleton without scanning the scene; the self test
        /// uses that to fake a missing body.
        /// </summary>
        internal static readonly Dictionary<int, Skelleton> latestSkeleton =
            new Dictionary<int, Skelleton>();
        /// <summary>
        /// ViewID to the last position where that teammate stood grounded and alive; cleared on
        /// every scene change.
        /// </summary>
        private static readonly Dictionary<int, Vector3> lastAlive = new Dictionary<int, Vector3>();
        internal static Vector3 lastPlacementPos;
        /// <summary>
        /// Self-test switches read inside ResolvePosition: testIgnoreBody makes the body count as
        /// unusable, and testIgnoreCampfire skips only the later campfire fallback, not the
        /// Campfire place branch.
        /// </summary>
        internal static bool testIgnoreBody, testIgnoreCampfire;
        internal static ConfigEntry<bool> ReviveAllIncludesDowned;
        internal static ConfigEntry<RevivePlace> ReviveAllPlace;
        internal static ConfigEntry<bool> AutoEnabled;
        internal static ConfigEntry<float> AutoDelay;
        internal static ConfigEntry<RevivePlace> AutoPlace;
        internal static ConfigEntry<bool> ApplyPenalty;
        internal static ConfigEntry<bool> Notify;
        internal static ConfigEntry<TextLanguage> Language;
        internal static string lastLog = "";
        internal static ConfigEntry<bool> SoloTestMode;
        internal static ConfigEntry<float> ProtectionSeconds;
        internal static ConfigEntry<KeyCode> SelfTestKey;
        internal static ConfigEntry<bool> AutoSelfTest;
        /// <summary>
        /// Real-time stamps for the auto self test, with -1 meaning the wait has not started.
        /// </summary>
        private float autoMenuSeen = -1f;
        private float autoAliveSince = -1f;
        internal static ConfigEntry<int> MaxRevives;
        internal static ConfigEntry<float> ReviverHungerCost;
        internal static ConfigEntry<bool> MarkersEnabled;
        internal static ConfigEntry<float> MarkersMaxDistance;
        internal static ConfigEntry<bool> PanelEnabled;
        internal static ConfigEntry<KeyCode> PanelKey;
        internal static ConfigEntry<SelfRevivePlace> SelfPlace;
        internal static ConfigEntry<bool> LeaderboardEnabled;
        internal static ConfigEntry<bool> BackpackReturns;
        internal static ConfigEntry<bool> ReviveLog;
        internal static ConfigEntry<ReviveCostItem> ReviveCost;
        /// <summary>
        /// Found lazily by Message and cached for later calls.
        /// </summary>
        private PlayerConnectionLog messageLog;
        /// <summary>
        /// Last scene name seen by ResetCountsAtAirport, so its work runs once per scene change.
        /// </summary>
        private string lastScene;
        /// <summary>
        /// Ray mask built lazily by OnGround; zero means not yet built.
        /// </summary>
        private static int groundMask;
        private string lastAliveScene;
        /// <summary>
        /// Counted revives received through events since the last airport visit.
        /// </summary>
        private int runRevives;
        /// <summary>
        /// One-way progress flags for DriveAutoSelfTest: game started, test launched, plane
        /// boarded.
        /// </summary>
        private bool autoStarted;
        private bool autoTested;
        private bool autoBoarded;
        /// <summary>
        /// Set at the start of each self test, based on whether a marker file exists in the temp
        /// folder; Record does nothing while it is false.
        /// </summary>
        private static bool recordFootage;
        private bool selfTestRunning;
        private int testFails;
        /// <summary>
        /// ViewIDs currently fully passed out, so each pass-out episode is counted once rather than
        /// once per frame.
        /// </summary>
        private readonly HashSet<int> passedOutSeen = new HashSet<int>();
        /// <summary>
        /// Skeletons worth marking, rebuilt at most twice a second by RefreshMarkers.
        /// </summary>
        private readonly List<Skelleton> markers = new List<Skelleton>();
        /// <summary>
        /// One on-screen marker: a world point, a label prefix and the dead teammate, or a null who
        /// for the player's own backpack.
        /// </summary>
        internal class Mark
        {
            public Vector3 world;
            public string prefix;
            public Character who;
        }
        /// <summary>
        /// Binds every setting before patching, because the patches and Update read these static
        /// entries. BepInEx identifies each entry by its section and key, so renaming either one
        /// starts a new entry at its default value.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            HoldEnabled = Config.Bind(
                "1. 长按复活 / Hold Revive", "启用 / Enabled", true,
                "对着队友的骸骨按住交互键即可复活他，不需要亡灵之书。\n" +
                "Hold the interact key on a dead teammate's skeleton to revive them, no Book of Bones needed.");
            // AcceptableValueRange makes BepInEx keep the value between 0.5 and 30 seconds.
            HoldSeconds = Config.Bind(
                "1. 长按复活 / Hold Revive", "按住秒数 / Hold Seconds", 3f,
                new ConfigDescription("需要按住多久。\nHow long to hold.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            // Only the hold path reads this; revive all, the panel and auto revive each have their
            // own place setting.
            HoldPlace = Config.Bind(
                "1. 长按复活 / Hold Revive", "复活位置 / Revive Place", RevivePlace.Body,
                "Body = 骸骨所在处；Reviver = 救人者身边；Campfire = 最近的已点燃营火。\n" +
                "Body = at the skeleton; Reviver = next to you; Campfire = nearest lit campfire.");
            ReviveAllEnabled = Config.Bind(
                "2. 一键全体复活 / Revive All", "启用 / Enabled", true,
                "按快捷键复活所有死亡的队友。\nPress the hotkey to revive every dead teammate.");
            ReviveAllKey = Config.Bind(
                "2. 一键全体复活 / Revive All", "快捷键 / Hotkey", KeyCode.Y,
                "全体复活快捷键，可在 Mod 设置里直接改。长按复活用的是游戏的交互键，在游戏自己的按键设置里改。\n" +
                "Revive-all hotkey, editable in the Mod Settings menu. Hold revive uses the game's Interact key; rebind it in the game's own controls.");
            // When on, ReviveAll also targets fully passed-out teammates. Those revives don't
            // count toward the cap, the item cost or the revived stat.
            ReviveAllIncludesDowned = Config.Bind(
                "2. 一键全体复活 / Revive All", "包括昏迷的人 / Include Downed", true,
                "同时救起还没死、但已彻底昏迷倒地的队友（和原版复活雕像一致）。\n" +
                "Also revive teammates who are fully passed out but not yet dead (same as the vanilla statue).");
            // The panel's single-target revives use this same place.
            ReviveAllPlace = Config.Bind(
                "2. 一键全体复活 / Revive All", "复活位置 / Revive Place", RevivePlace.Body,
                "Body = 各自倒下的地方；Reviver = 按键人身边；Campfire = 最近的已点燃营火。\n" +
                "Body = where each one fell; Reviver = next to you; Campfire = nearest lit campfire.");
            PanelEnabled = Config.Bind("2. 一键全体复活 / Revive All", "复活面板 / Revive Panel", true,
                "按面板快捷键打开复活面板：列出所有死亡的队友，点谁复活谁，不用走过去；也能一键全体复活。开着面板时鼠标可以点，人物不会动。复活位置和全体复活相同。\n" +
                "Press the panel key to open the revive panel: it lists every dead teammate, click one to revive just them from anywhere, or revive everyone. The mouse is free and your character stays put while it is open. Uses the Revive All place.");
            PanelKey = Config.Bind(
                "2. 一键全体复活 / Revive All", "面板快捷键 / Panel Hotkey", KeyCode.U,
                "打开/关闭复活面板的按键，可在 Mod 设置里直接改。\nKey that opens and closes the revive panel, editable in the Mod Settings menu.");
            // Read by StartSelfRevive; Ask needs the panel enabled and at least one living
            // teammate, otherwise it acts like Body.
            SelfPlace = Config.Bind(
                "2. 一键全体复活 / Revive All", "自救复活位置 / Self Revive Place", SelfRevivePlace.Ask,
                "自己死了、用全体复活键或复活面板复活自己时出现在哪：Ask = 每次在面板里选（原地 / 最近的队友旁 / 列出所有活着的队友任选一个）；Body = 原地；NearestTeammate = 最近的活着的队友旁边（没人活着就原地）。\n" +
                "Where you come back when you revive yourself with the revive-all key or the panel: Ask = choose in the panel each time (in place / next to the nearest teammate / next to any living teammate); Body = where you died; NearestTeammate = next to the closest living teammate (in place if nobody is alive).");
            // Auto revive needs at least one client to advertise a non-negative delay;
            // AutoReviveSender then picks one client to send every revive.
            AutoEnabled = Config.Bind(
                "3. 自动复活 / Auto Revive", "启用 / Enabled", false,
                "队友死亡后等待一段时间自动复活，死者屏幕上显示倒计时。房间里只要有一个装了本 mod 的人打开它就生效（多人打开时由房主负责，按房主的秒数）。\n" +
                "Automatically revive dead teammates after a delay, with a countdown on the dead player's screen. Works as long as one player with this mod turns it on (if several do, the host's setting wins).");
            AutoDelay = Config.Bind(
                "3. 自动复活 / Auto Revive", "等待秒数 / Delay Seconds", 20f,
                new ConfigDescription("死亡后多少秒自动复活。\nSeconds after death before reviving.",
                    new AcceptableValueRange<float>(1f, 600f)));
            AutoPlace = Config.Bind(
                "3. 自动复活 / Auto Revive", "复活位置 / Revive Place", RevivePlace.Body,
                "Body = 骸骨所在处；Campfire = 最近的已点燃营火（Reviver 在这里等同于 Body）。\n" +
                "Body = at the skeleton; Campfire = nearest lit campfire (Reviver behaves like Body here).");
            // Passed as the second argument of RPCA_ReviveAtPosition on every revive.
            ApplyPenalty = Config.Bind(
                "4. 通用 / General", "原版复活惩罚 / Vanilla Penalty", true,
                "开启后复活带原版惩罚（按难度的诅咒 + 30% 饥饿，和复活雕像一样），关闭则满状态复活。\n" +
                "On: revive with the vanilla penalty (ascent curse + 30% hunger, same as the statue). Off: revive at full health.");
            // The self test also waits this many seconds plus one between deaths, so the
            // protection has run out before the next kill.
            ProtectionSeconds = Config.Bind(
                "4. 通用 / General", "复活保护秒数 / Revive Protection", 3f,
                new ConfigDescription("复活后几秒内无敌（游戏自带的无敌效果，带金光），避免刚复活就被毒雾、摔落再次秒杀。0 = 关闭。需要被复活的人也装了本 mod。\n" +
                    "Seconds of the game's own invincibility (gold glow) after a revive, so you aren't killed again instantly. 0 = off. Needs the mod on the revived player's side.",
                    new AcceptableValueRange<float>(0f, 15f)));
            // The self test reads this to decide whether it expects the inventory to survive
            // death.
            KeepItems = Config.Bind(
                "4. 通用 / General", "死亡保留物品 / Keep Items On Death", true,
                "死亡时物品栏 3 格和手上拿着的东西留在身上，复活后还在；背包照原版掉在死亡的地方。需要死者本人也装了本 mod。\n" +
                "On death, keep the 3 inventory slots and the held item so they come back on revive; the backpack still drops where you died. Needs the mod on the dying player's side.");
            KeepItemsOnPassOut = Config.Bind(
                "4. 通用 / General", "昏迷不掉落 / Keep Items On Pass Out", true,
                "昏迷倒地时物品栏 3 格和手上的东西不掉出来（原版会全部掉在地上），醒来或被救起后还在，手上那件会放回手里。关闭则照原版掉落。需要昏迷的人本人也装了本 mod。\n" +
                "When you pass out, your 3 inventory slots and the item in your hands stay with you instead of spilling on the ground as in vanilla; the held item goes back into your hands when you get up. Off = vanilla drop. Needs the mod on the passed-out player's side.");
            BackpackReturns = Config.Bind(
                "4. 通用 / General", "复活时背包回到背上 / Backpack Returns On Revive", true,
                "死亡时掉在原地的背包，复活后自动回到背上（已被队友拿走或背上就不会）。关闭则只在屏幕上标出你的背包在哪。需要被复活的人装了本 mod。\n" +
                "The backpack you dropped when you died goes back on your back when you are revived (unless a teammate took it). Off: your backpack is only marked on screen. Needs the mod on the revived player's side.");
            ReviveLog = Config.Bind(
                "4. 通用 / General", "复活记录 / Revive Log", true,
                "消息栏写明谁救了谁，回到机场时汇总本局一共复活了几次。\n" +
                "Show who revived whom in the message log, and a summary of the run's revives back at the airport.");
            Notify = Config.Bind(
                "4. 通用 / General", "复活提示 / Notifications", true,
                "在左下角消息栏显示复活信息。\nShow revive messages in the bottom-left message log.");
            Language = Config.Bind(
                "4. 通用 / General", "提示语言 / Language", TextLanguage.Auto,
                "Auto = 跟随游戏语言（简体/繁体中文显示中文，其余显示英文）；Chinese = 中文；English = 英文。\n" +
                "Auto = follow the game language; Chinese; English.");
            // Read by the patch classes and by Update, where it lets the self-test key work.
            SoloTestMode = Config.Bind(
                "5. 调试 / Debug", "单人测试模式 / Solo Test Mode", false,
                "开启后，所有人都死了也不会结束本局，方便一个人测试：自己死掉后按全体复活键，或等自动复活。只在房主身上生效，测试完请关闭。\n" +
                "When on, the run does not end when everyone is dead, so you can test alone: die, then press the revive-all key or wait for auto revive. Host only; turn it off after testing.");
            SelfTestKey = Config.Bind(
                "5. 调试 / Debug", "自检快捷键 / Self Test Key", KeyCode.None,
                "开启单人测试模式后按这个键，自动跑一遍：拿 3 件物品 → 死亡 → 复活 → 骸骨不在时再复活，结果写进 Player.log（搜 [HRFX-TEST]）。None = 关闭。\n" +
                "With Solo Test Mode on, press to run: take 3 items, die, revive, revive again without a skeleton. Results go to Player.log ([HRFX-TEST]). None = off.");
            AutoSelfTest = Config.Bind(
                "5. 调试 / Debug", "启动后自动自检 / Auto Self Test", false,
                "给开发者用：游戏进主菜单后自动开一局单人游戏，登机进入第一张地图跑一遍自检，跑完自动退出游戏。平时请保持关闭。\n" +
                "For development: start a solo game from the main menu, board to the first map, run the self test there, then quit the game. Keep it off normally.");
            // The value 0 switches the cap off, because every check tests MaxRevives.Value > 0
            // first.
            MaxRevives = Config.Bind(
                "6. 限制与代价 / Limits & Costs", "每人每局复活次数 / Max Revives Per Player", 0,
                new ConfigDescription("每个玩家每局最多被复活几次，0 = 不限。次数全房间共用，回到机场重新计数。\n" +
                    "How many times each player can be revived per run; 0 = unlimited. Shared by the whole room, reset at the airport.",
                    new AcceptableValueRange<int>(0, 99)));
            // RequestRevive adds this hunger to a local reviver on every accepted revive,
            // including a passed-out teammate.
            ReviverHungerCost = Config.Bind(
                "6. 限制与代价 / Limits & Costs", "救人饥饿代价 / Reviver Hunger Cost", 0f,
                new ConfigDescription("每救起一个人，救人者增加多少饥饿（0.1 = 一成饥饿条），0 = 无代价。只对长按复活和全体复活生效。\n" +
                    "Hunger added to the reviver per revive (0.1 = a tenth of the bar); 0 = free. Applies to hold revive and revive all.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The numeric value of this enum indexes CostKeys.
            ReviveCost = Config.Bind(
                "6. 限制与代价 / Limits & Costs", "救人消耗物品 / Revive Item Cost", ReviveCostItem.None,
                "长按复活、全体复活、单人远程复活每救起一个死亡的队友，从救人者的物品栏（3 格或手上）消耗一件：Bandage = 绷带；FirstAidKit = 急救包；AnyMedical = 任一医疗品（绷带、急救包、万灵药等）；None = 不消耗。自动复活和扶起昏迷的人不消耗。\n" +
                "Each dead teammate revived by hold revive, revive all or revive one uses up one item from the reviver's slots or hands: Bandage, FirstAidKit, AnyMedical (bandage, first-aid kit, cure-all...) or None. Auto revive and picking up passed-out teammates are free.");
            LeaderboardEnabled = Config.Bind(
                "8. 排行榜 / Leaderboard", "左上角排行榜 / Corner Leaderboard", false,
                "在屏幕左上角常驻一个半透明的小排行榜（本局谁死得最多、谁救人最多），像游戏的实时信息一样。完整的排行榜随时可以在复活面板（U）里看。\n" +
                "Keep a small translucent leaderboard (this run: who died most, who saved most) in the top-left corner, like the game's live info. The full leaderboard is always in the revive panel (U).");
            MarkersEnabled = Config.Bind(
                "7. 骸骨指引 / Skeleton Markers", "启用 / Enabled", true,
                "在屏幕上标出队友骸骨的名字和距离，不在视野里时贴着屏幕边缘指方向。被蘑菇感染死的队友没有骸骨，标的是他变成的僵尸（僵尸消失后标他倒下的地方）。\n" +
                "Show each dead teammate's skeleton with name and distance; off-screen ones point from the screen edge. Mushroom deaths leave no skeleton: their zombie is marked instead (or where they turned, once it is gone).");
            // The value 0 means no limit.
            MarkersMaxDistance = Config.Bind(
                "7. 骸骨指引 / Skeleton Markers", "最大显示距离 / Max Distance", 0f,
                new ConfigDescription("超过这个距离（米）就不显示，0 = 不限。\n" +
                    "Hide markers farther than this (metres); 0 = no limit.",
                    new AcceptableValueRange<float>(0f, 5000f)));

            // PatchAll registers the patches under the plugin's Guid as the Harmony id.
            var harmony = new Harmony(Guid);
            // SpawnedFrom and HasBook call these reflected members, so the hold-revive patches are
            // applied only when both lookups succeeded.
            if (SpawnedFromField == null || HasBookMethod == null)
                Logger.LogError("Skelleton members not found; hold revive disabled (game update?)");
            else
                Patch(harmony, typeof(SkeletonPatches), "hold revive");
            // Each patch class is applied on its own, so an exception in one only turns off that
            // feature and the rest still load.
            Patch(harmony, typeof(EndGamePatch), "solo test mode");
            Patch(harmony, typeof(KeepItemsPatches), "keep items on death");
            Patch(harmony, typeof(PassOutDropPatch), "keep items on pass out");
            Patch(harmony, typeof(BackpackPatches), "backpack returns on revive");
            Patch(harmony, typeof(PanelInputPatch), "revive panel");
            Patch(harmony, typeof(ProtectionPatch), "revive protection");
            Patch(harmony, typeof(SkeletonTrackPatch), "skeleton tracking");
            // Every client listens, so each one logs and counts the revive events that any client
            // raises.
            PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
            GameUI.Ensure();
            Logger.LogInfo("HostReviveModFX " + Version + " loaded");
        }

        /// <summary>
        /// Applies every Harmony patch in one class and logs, instead of throwing, when that fails.
        /// </summary>
        private void Patch(Harmony harmony, Type patches, string feature)
        {
            try
            {
                harmony.PatchAll(patches);
            }
            catch (Exception e)
            {
                Logger.LogError("Could not enable " + feature + ": " + e.Message);
            }
        }

        /// <summary>
        /// Runs every frame. The auto self test is driven even outside a room, because it starts
        /// from the main menu.
        /// </summary>
        private void Update()
        {
            if (AutoSelfTest.Value)
                DriveAutoSelfTest();
            // With no room or no local character, the death stamps, pass-out set and marker lists
            // are dropped and the panel closes, so stale timers can't start auto revives in the
            // next session.
            if (!PhotonNetwork.InRoom || Character.localCharacter == null)
            {
                deadSince.Clear();
                passedOutSeen.Clear();
                markers.Clear();
                zombieMarkers.Clear();
                if (panelOpen) SetPanel(false);
                return;
            }
            // TrackDeaths runs before AutoRevive further down, so deadSince already holds this
            // frame's deaths when the delay is checked.
            AdvertiseMod();
            ResetCountsAtAirport();
            TrackDeaths();
            RememberAlivePositions();
            // The self-test key works only in solo test or auto self test mode, and not while a
            // test is already running.
            if ((SoloTestMode.Value || AutoSelfTest.Value) && SelfTestKey.Value != KeyCode.None
                && Input.GetKeyDown(SelfTestKey.Value) && !selfTestRunning)
            {
                StartCoroutine(SelfTest());
            }
            RefreshMarkers();
            // IsTyping stops the hotkey from firing while the key is typed into a text field.
            if (ReviveAllEnabled.Value && Input.GetKeyDown(ReviveAllKey.Value) && !IsTyping())
                ReviveAll();
            if (PanelEnabled.Value && Input.GetKeyDown(PanelKey.Value) && !IsTyping())
                SetPanel(!panelOpen);
            // The panel closes itself if the option is turned off or the game's wheel or pause
            // menu opens.
            if (panelOpen && (!PanelEnabled.Value || PanelBlockedByGame()))
                SetPanel(false);
            // Input blocking is applied again on every frame the panel stays open.
            if (panelOpen) PanelInputPatch.Apply();
            FlushRevivedMessages();
            // Only the client that AutoReviveSender picks sends auto revives, so one client in the
            // room acts on each death.
            if (AutoEnabled.Value && IsAutoReviveSender())
                AutoRevive();

        }

        /// <summary>
        /// Overload without a teammate to stand beside.
        /// </summary>
        internal bool RequestRevive(Character target, RevivePlace place, Skelleton skeleton, Character reviver)
        {
            return RequestRevive(target, place, skeleton, reviver, null);
        }

        /// <summary>
        /// Returns true once the revive RPC has been sent. It returns false for a missing target, a
        /// target still in cooldown, a target at its revive cap, or a local reviver who lacks the
        /// cost item.
        /// </summary>
        internal bool RequestRevive(Character target, RevivePlace place, Skelleton skeleton, Character reviver, Character beside)
        {
            if (target == null || target.photonView == null)
                return false;
            int viewId = target.photonView.ViewID;
            float now;
            // Example: a request at t=10.0 stamps 10.0; one at t=12.5 is refused (2.5 < 3); one at
            // t=13.0 goes through.
            if (lastRequest.TryGetValue(viewId, out now) && Time.time - now < RequestCooldown)
                return false;
            lastRequest[viewId] = Time.time;

            // Only a dead target counts; passed-out targets skip the cap and the item cost, and
            // their event is logged as being helped up.
            bool counts = target.data.dead;
            int done = ReviveCount(target);
            // Example: with MaxRevives 2 and a stored count of 2, the request is refused. The
            // warning appears only when someone revives by hand, so auto revive refuses silently.
            if (counts && MaxRevives.Value > 0 && done >= MaxRevives.Value)
            {
                if (reviver != null)
                    Message(target.characterName + Warn(T(" 本局的复活次数已用完（" + MaxRevives.Value + " 次）", " has no revives left this run (" + MaxRevives.Value + ")")));
                return false;
            }

            // The item cost applies only when the local player is the reviver; auto revive and
            // scripted revives pass a null reviver and are free.
            bool costs = counts && reviver != null && reviver.IsLocal && ReviveCost.Value != ReviveCostItem.None;
            // CostSlot returns 0 to 2, TempSlot, or -1 when nothing in the slots or hands matches.
            int slot = costs ? CostSlot(reviver) : -1;
            if (costs && slot < 0)
            {
                Message(Warn(T("需要" + CostName() + "才能复活 ", "You need " + CostName() + " to revive ")) + target.characterName);
                return false;
            }

            // The position is resolved only after every refusal check, so a refused request leaves
            // lastPlacement and lastPlacementPos unchanged.
            Vector3 pos = ResolvePosition(target, place, skeleton, reviver, beside);
            lastPlacementPos = pos;
            try
            {
                // An exception from the RPC is caught and logged, so the count, the costs and the
                // announcement below still run.
                target.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, pos, ApplyPenalty.Value, -1);
            }
            catch (Exception e)
            {
                Exception inner = e.InnerException ?? e;
                Logger.LogWarning("Revive RPC threw locally after reviving: " + inner.GetType().Name + ": " + inner.Message);
            }
            Logger.LogInfo("Revive " + target.characterName + " at " + pos + " (" + place + ", placed by " + lastPlacement + ")");
            // done was read before the RPC. Example: a stored count of 1 becomes 2 on the owner's
            // properties, which every client's cap check then sees.
            if (counts && target.photonView.Owner != null)
                target.photonView.Owner.SetCustomProperties(
                    new Hashtable { { CountKey, done + 1 } });
            // This hunger cost, unlike the item cost, does not test counts, so helping up a
            // passed-out teammate also costs hunger.
            if (reviver != null && reviver.IsLocal && ReviverHungerCost.Value > 0f)
                reviver.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, ReviverHungerCost.Value);
            // The item is taken only after the revive has been sent, so a refused request never
            // uses it up.
            if (costs)
                TakeCostItem(reviver, slot);
            AnnounceRevive(target, reviver, counts);
            return true;
        }

        /// <summary>
        /// Returns the stored count, or 0 when the owner is missing or the property is absent or
        /// not an int.
        /// </summary>
        private static int ReviveCount(Character target)
        {
            Photon.Realtime.Player owner = target.photonView != null ? target.photonView.Owner : null;
            object value;
            return owner != null && owner.CustomProperties.TryGetValue(CountKey, out value) && value is int
                ? (int)value : 0;
        }

        /// <summary>
        /// Runs its body once per scene change. On entering the Airport scene it shows the run
        /// summary, if any revives happened and the log is on, and clears the run tallies; only the
        /// master client then zeroes the shared counts.
        /// </summary>
        private void ResetCountsAtAirport()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (scene == lastScene) return;
            lastScene = scene;
            if (scene != "Airport") return;
            if (runRevives > 0 && ReviveLog.Value)
                Message(RunSummary());
            runRevives = 0;
            runStats.Clear();
            if (!PhotonNetwork.IsMasterClient) return;
            // Only players that already have the property are written, which avoids sending
            // property updates for players who were never revived.
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
                if (p.CustomProperties.ContainsKey(CountKey))
                    p.SetCustomProperties(new Hashtable { { CountKey, 0 } });
        }
        
        /// <summary>
        /// Sends a revive to every teammate that qualifies, then handles the local player's own
        /// revive last through StartSelfRevive.
        /// </summary>
        internal void ReviveAll()
        {
            Character me = Character.localCharacter;
            int done = 0;
            // A refused request says why itself, so only a press that finds nobody to revive says so.
            bool found = me != null && me.data.dead;
            // Walks a copy of the character list, so the loop is unaffected if the list changes
            // while revives are being sent.
            foreach (Character c in Character.AllCharacters.ToArray())
            {
                if (!IsTeammate(c)) continue;
                // A dead local player is left out here because StartSelfRevive may need to ask
                // where to appear.
                if (c == me && me.data.dead) continue;
                bool active = c.data.dead || (ReviveAllIncludesDowned.Value && c.data.fullyPassedOut);
                if (!active) continue;
                found = true;
                // done counts only accepted requests. A request refused by the cooldown returns
                // false without any message.
                if (RequestRevive(c, ReviveAllPlace.Value, null, me))
                    done++;
            }
            // StartSelfRevive is reached only for a dead local player, which is also why found
            // starts true in that case.
            if (me != null && me.data.dead) StartSelfRevive();
            if (!found)
                Message(Dim(T("没有需要复活的队友", "Nobody needs reviving")));
            else if (!ReviveLog.Value && done > 0)
                Message(Good(T("已复活 " + done + " 名队友", "Revived " + done + " teammate(s)")));
        }

        /// <summary>
        /// Sends a revive with no reviver for each dead teammate whose death stamp is at least
        /// AutoDelay seconds old. Example: died at t=100 with delay 20; the first request goes at
        /// t=120, and while the teammate stays dead the cooldown allows a retry every three
        /// seconds.
        /// </summary>
        private void AutoRevive()
        {
            float now;
            foreach (Character c in Character.AllCharacters)
            {
                if (!IsTeammate(c) || !c.data.dead) continue;
                // Characters without a death stamp are skipped, so the countdown always starts
                // from the moment TrackDeaths saw the death.
                if (!deadSince.TryGetValue(c.photonView.ViewID, out now)) continue;
                if (Time.time - now < AutoDelay.Value) continue;
                RequestRevive(c, AutoPlace.Value, null, null);
            }
        }

        /// <summary>
        /// Turns per-frame state into edge events: the first frame of a pass-out or a death is
        /// counted once, and leaving the dead state queues a message.
        /// </summary>
        private void TrackDeaths()
        {
            foreach (Character c in Character.AllCharacters)
            {
                if (!IsTeammate(c)) continue;
                int id = c.photonView.ViewID;
                // A character counts as passed out only while not dead; once dead, or back up, its
                // ID leaves the set, so a later pass-out counts again.
                if (c.data.fullyPassedOut && !c.data.dead)
                {
                    if (passedOutSeen.Add(id))
                        CountStat(c, delegate (Stat st) { st.passOuts++; });
                }
                else passedOutSeen.Remove(id);
                if (c.data.dead)
                {
                    // Only the first dead frame stamps the time and counts the death; later frames
                    // keep the original stamp.
                    if (!deadSince.ContainsKey(id))
                    {
                        deadSince[id] = Time.time;
                        CountStat(c, delegate (Stat st) { st.deaths++; });
                    }
                }
                else if (deadSince.Remove(id))
                    revivedAt[id] = Time.time;
            }
        }

        /// <summary>
        /// Picks the revive point through a fallback chain: a chosen teammate, the reviver, a lit
        /// campfire (for the Campfire place), the body, any living local player or reviver, a
        /// campfire, the host's skeleton, last grounded positions, and finally the local player's
        /// last position or the origin.
        /// </summary>
        private Vector3 ResolvePosition(Character target, RevivePlace place, Skelleton skeleton, Character reviver, Character beside)
        {
            Vector3 beside1;
            // A self revive next to a chosen teammate wins whenever that teammate is still alive
            // and is not the target.
            if (beside != null && beside != target && TryBeside(beside, out beside1))
            {
                lastPlacement = "beside " + beside.characterName;
                return beside1;
            }
            // With a null reviver, as in auto revive, this fails and falls through to the body,
            // which is why Reviver acts like Body there.
            if (place == RevivePlace.Reviver && TryBeside(reviver, out beside1))
            {
                lastPlacement = "reviver";
                return beside1;
            }

            Vector3 body = BodyPosition(target, skeleton);
            // A body counts as usable only when its position is valid and ground lies within 40
            // units below it.
            bool bodyUsable = !testIgnoreBody && OnGround(body);
            if (!bodyUsable && IsValid(body))
                Logger.LogInfo("Body of " + target.characterName + " at " + body + " has no ground under it" + GroundDebug(body));

            // The campfire nearest the body is used when the body is usable; otherwise the one
            // nearest the target's last known standing point.
            if (place == RevivePlace.Campfire)
            {
                Vector3 camp;
                if (TryCampfirePosition(bodyUsable ? body : ReferencePoint(target), out camp))
                {
                    lastPlacement = "campfire";
                    return camp;
                }
            }
            // ClearSpot moves the point away from skeletons lying right there, so the revived
            // player doesn't land inside a body.
            if (bodyUsable)
            {
                lastPlacement = "body";
                return ClearSpot(body);
            }
            // The target isn't standing, so the next best spot is beside whoever revives or,
            // failing that, beside the local player if alive.
            if (TryBeside(reviver, out beside1) || TryBeside(Character.localCharacter, out beside1))
            {
                lastPlacement = "beside";
                return beside1;
            }
            if (!testIgnoreCampfire && TryCampfirePosition(ReferencePoint(target), out beside1))
            {
                lastPlacement = "campfire";
                return beside1;
            }
            // The host's own skeleton is a last resort, since it is a known spot on the map;
            // ClearSpot moves the point off that skeleton.
            if (TryHostDeathPosition(out beside1))
            {
                lastPlacement = "host death";
                return ClearSpot(beside1);
            }
            if (TryLastAlive(target, out beside1) || TryLastAlive(Character.localCharacter, out beside1))
            {
                lastPlacement = "last alive";
                return ClearSpot(beside1);
            }
            lastPlacement = "fallback";
            // With nothing recorded this returns (0, 0.5, 0), so the chain above is what normally
            // supplies a real spot.
            return LastAliveOrZero(Character.localCharacter) + Vector3.up * 0.5f;
        }

        /// <summary>
        /// Reference point for the campfire search: the target's last grounded spot, then the local
        /// player's, then the host's skeleton, else the origin.
        /// </summary>
        private static Vector3 ReferencePoint(Character target)
        {
            Vector3 p;
            if (TryLastAlive(target, out p) || TryLastAlive(Character.localCharacter, out p)
                || TryHostDeathPosition(out p))
                return p;
            return Vector3.zero;
        }

        /// <summary>
        /// Uses the first dead teammate owned by the master client. If that one has no skeleton
        /// with a hip, it returns false at once instead of looking further.
        /// </summary>
        private static bool TryHostDeathPosition(out Vector3 pos)
        {
            pos = Vector3.zero;
            foreach (Character c in Character.AllCharacters)
            {
                if (!IsTeammate(c) || c.photonView.Owner == null || !c.photonView.Owner.IsMasterClient
                    || !c.data.dead)
                    continue;
                Skelleton s = FindSkeleton(c);
                if (s == null || s.hip == null) return false;
                pos = s.hip.position + Vector3.up * 1f;
                return OnGround(pos);
            }
            return false;
        }

        /// <summary>
        /// Tries the point itself, then three rings of eight candidates, each ring rotated half a
        /// step from the last. Example: ring 1 sits 0.9 units out at 22.5°, 67.5° and so on, ring 2
        /// is 1.8 out at 45°, 90° and so on. A candidate needs ground within 3 units below and no
        /// skeleton near; if all 24 fail, the original point is returned.
        /// </summary>
        private static Vector3 ClearSpot(Vector3 p)
        {
            if (IsClear(p)) return p;
            for (int ring = 1; ring <= 3; ring++)
            {
                for (int i = 0; i < 8; i++)
                {
                    float a = (i + ring * 0.5f) * Mathf.PI / 4f;
                    Vector3 c = p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.9f * ring);
                    if (GroundWithin(c, 3f) && IsClear(c)) return c;
                }
            }
            return p;
        }

        /// <summary>
        /// Only a skeleton within 0.9 units blocks a point; terrain and other colliders don't, and
        /// trigger colliders are ignored.
        /// </summary>
        private static bool IsClear(Vector3 p)
        {
            foreach (Collider col in Physics.OverlapSphere(p, 0.9f, ~0, QueryTriggerInteraction.Ignore))
                if (col != null && col.GetComponentInParent<Skelleton>() != null)
                    return false;
            return true;
        }

        /// <summary>
        /// The OnGround call is made for its side effect of building groundMask before the ray
        /// below uses it. The ray starts one unit above p and is maxDrop+1 long, so it finds ground
        /// down to maxDrop below p.
        /// </summary>
        private static bool GroundWithin(Vector3 p, float maxDrop)
        {
            if (!IsValid(p)) return false;
            OnGround(p);
            RaycastHit hit;
            return Physics.Raycast(p + Vector3.up, Vector3.down, out hit, maxDrop + 1f,
                groundMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Passed-out characters are not alive here, so nobody is ever placed beside a downed
        /// teammate.
        /// </summary>
        private static bool Alive(Character c)
        {
            return c != null && c.data != null && !c.data.dead && !c.data.fullyPassedOut;
        }

        /// <summary>
        /// Aims 1.2 units to the character's right and half a unit up; with no ground there it
        /// falls back to half a unit above the center. It returns true for any living character,
        /// even where neither point has ground.
        /// </summary>
        private static bool TryBeside(Character c, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (!Alive(c)) return false;
            pos = c.Center + c.transform.right * 1.2f + Vector3.up * 0.5f;
            if (!OnGround(pos)) pos = c.Center + Vector3.up * 0.5f;
            return true;
        }

        /// <summary>
        /// Diagnostic only: casts against every layer to log what, if anything, lies below a point
        /// that groundMask missed.
        /// </summary>
        private static string GroundDebug(Vector3 p)
        {
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up, Vector3.down, out hit, 40f, ~0, QueryTriggerInteraction.Ignore))
                return " (any layer: hit " + hit.collider.name + " on layer "
                    + LayerMask.LayerToName(hit.collider.gameObject.layer) + " at " + hit.distance.ToString("F1") + " m)";
            return " (nothing below on any layer)";
        }

        /// <summary>
        /// A zero vector means no position anywhere in this class, and points at a height of 4000
        /// or more are also rejected.
        /// </summary>
        internal static bool IsValid(Vector3 p)
        {
            return p != Vector3.zero && p.y < 4000f;
        }

        /// <summary>
        /// The mask is built once from the Terrain, Map and Default layers. If none of those exist,
        /// it becomes every layer except layer 2, Unity's built-in Ignore Raycast layer. The ray
        /// starts one unit up and reaches 39 units below the point.
        /// </summary>
        private static bool OnGround(Vector3 p)
        {
            if (!IsValid(p)) return false;
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Terrain", "Map", "Default");
                if (groundMask == 0) groundMask = ~(1 << 2);
            }
            RaycastHit hit;
            return Physics.Raycast(p + Vector3.up, Vector3.down, out hit, 40f,
                groundMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// A target that isn't dead, such as a passed-out one, is placed at its own center; a dead
        /// one at its skeleton's hip plus one unit; with no skeleton, zero.
        /// </summary>
        private static Vector3 BodyPosition(Character target, Skelleton skeleton)
        {
            if (!target.data.dead)
                return target.Center + Vector3.up * 0.5f;
            if (skeleton == null)
                skeleton = FindSkeleton(target);
            if (skeleton != null && skeleton.hip != null)
                return skeleton.hip.position + Vector3.up * 1f;
            return Vector3.zero;
        }

        /// <summary>
        /// The cache wins whenever it has the key. The conditional turns a destroyed Unity object,
        /// which compares equal to null, into a real null. Without a cache entry, every Skelleton
        /// in the scene is scanned for one spawned from the target.
        /// </summary>
        internal static Skelleton FindSkeleton(Character target)
        {
            if (target == null || target.photonView == null) return null;
            Skelleton cached;
            if (latestSkeleton.TryGetValue(target.photonView.ViewID, out cached))
                return cached != null ? cached : null;
            foreach (Skelleton s in UnityEngine.Object.FindObjectsByType<Skelleton>(FindObjectsSortMode.None))
            {
                if (SpawnedFrom(s) == target)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Chooses the nearest lit, active campfire and stands 2.5 units from it horizontally
        /// toward the reference point and 1.5 up. Example: fire at (10,0,0) and reference (20,5,0)
        /// gives (12.5,1.5,0). A reference within 0.1 units of the fire uses world forward instead.
        /// </summary>
        private static bool TryCampfirePosition(Vector3 near, out Vector3 pos)
        {
            pos = Vector3.zero;
            Campfire best = null;
            float bestDist = float.MaxValue;
            foreach (Campfire c in UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None))
            {
                if (c == null || !c.Lit || !c.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(near, c.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }
            if (best == null) return false;
            Vector3 away = near - best.transform.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            pos = best.transform.position + away.normalized * 2.5f + Vector3.up * 1.5f;
            return true;
        }

        /// <summary>
        /// Positions are kept only after 0.3 seconds grounded, so points in mid-jump or mid-fall
        /// never become revive spots, and a new scene clears them so no earlier map's points are
        /// reused.
        /// </summary>
        private void RememberAlivePositions()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (scene != lastAliveScene)
            {
                lastAlive.Clear();
                lastAliveScene = scene;
            }
            foreach (Character c in Character.AllCharacters)
                if (IsTeammate(c) && Alive(c) && c.data.isGrounded && c.data.groundedFor > 0.3f && IsValid(c.Center))
                    lastAlive[c.photonView.ViewID] = c.Center;
        }

        /// <summary>
        /// Returns the stored spot half a unit higher, leaving pos at zero when nothing is stored.
        /// </summary>
        private static bool TryLastAlive(Character c, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (c == null || c.photonView == null || !lastAlive.TryGetValue(c.photonView.ViewID, out pos))
                return false;
            pos = pos + Vector3.up * 0.5f;
            return true;
        }

        private static Vector3 LastAliveOrZero(Character c)
        {
            Vector3 pos;
            return TryLastAlive(c, out pos) ? pos : Vector3.zero;
        }

        /// <summary>
        /// Any non-bot character with a view and data counts, including the local player.
        /// </summary>
        private static bool IsTeammate(Character c)
        {
            return c != null && !c.isBot && c.photonView != null && c.data != null;
        }

        /// <summary>
        /// Reads the private field on the skeleton that refers to the character it came from.
        /// </summary>
        internal static Character SpawnedFrom(Skelleton s)
        {
            if (s == null) return null;
            return SpawnedFromField.GetValue(s) as Character;
        }

        /// <summary>
        /// Calls the skeleton's private book check for the given character.
        /// </summary>
        internal static bool HasBook(Skelleton s, Character c)
        {
            return (bool)HasBookMethod.Invoke(s, new object[] { c });
        }

        /// <summary>
        /// Runs at most every two seconds and writes properties only when the stored version or
        /// delay differ from current settings. Example: turning auto revive on with a 20-second
        /// delay changes AutoKey from -1 to 20 at the next run.
        /// </summary>
        private void AdvertiseMod()
        {
            if (Time.time - lastAdvertise < 2f) return;
            lastAdvertise = Time.time;
            Photon.Realtime.Player me = PhotonNetwork.LocalPlayer;
            float autoDelay = AutoEnabled.Value ? AutoDelay.Value : -1f;
            object version, delay;
            bool settled = me.CustomProperties.TryGetValue(PropKey, out version)
                && (version as string) == Version
                && me.CustomProperties.TryGetValue(AutoKey, out delay)
                && delay is float && (float)delay == autoDelay;
            if (!settled)
                me.SetCustomProperties(new Hashtable { { PropKey, Version }, { AutoKey, autoDelay } });
            WarnOtherVersions();
        }

        /// <summary>
        /// Players without the property are skipped; a non-string value is shown as "?".
        /// </summary>
        private void WarnOtherVersions()
        {
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                if (p.IsLocal) continue;
                object value;
                if (!p.CustomProperties.TryGetValue(PropKey, out value)) continue;
                string version = value as string ?? "?";
                if (version == Version) continue;
                if (!versionWarned.Add(p.ActorNumber + ":" + version)) continue;
                Message(p.NickName + Warn(T(" 的 HostReviveModFX 是 " + version + " 版，你的是 " + Version + " 版，" +
                    "版本不同可能有功能对不上，建议都更新到最新版", " runs HostReviveModFX " + version + ", you run " + Version + "; please both update to the latest version")));
            }
        }

        /// <summary>
        /// Returns -1 when the player is null or advertises no delay.
        /// </summary>
        private static float AutoDelayOf(Photon.Realtime.Player p)
        {
            object delay;
            return p != null && p.CustomProperties.TryGetValue(AutoKey, out delay) && delay is float
                ? (float)delay : -1f;
        }

        /// <summary>
        /// The master client wins if its delay is non-negative; otherwise the lowest actor number
        /// with a non-negative delay. Example: master actor 1 off, actor 3 at 20 s, actor 2 at 40 s
        /// gives actor 2. With nobody advertising, the result is null.
        /// </summary>
        private static Photon.Realtime.Player AutoReviveSender()
        {
            Photon.Realtime.Player fallback = null;
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                if (AutoDelayOf(p) < 0f) continue;
                if (p.IsMasterClient) return p;
                if (fallback == null || p.ActorNumber < fallback.ActorNumber) fallback = p;
            }
            return fallback;
        }

        private static bool IsAutoReviveSender()
        {
            Photon.Realtime.Player sender = AutoReviveSender();
            return sender != null && sender.IsLocal;
        }

        /// <summary>
        /// Returns -1 when there is no countdown to show (alive, no sending client, no death stamp,
        /// or cap reached); otherwise the sending client's delay minus time dead, never below 0.
        /// Example: delay 20 and dead for 7 s gives 13.
        /// </summary>
        internal float AutoReviveRemaining()
        {
            Character me = Character.localCharacter;
            Photon.Realtime.Player sender = AutoReviveSender();
            float since;
            if (me == null || !me.data.dead || sender == null
                || !deadSince.TryGetValue(me.photonView.ViewID, out since)) return -1f;
            if (MaxRevives.Value > 0 && ReviveCount(me) >= MaxRevives.Value) return -1f;
            return Mathf.Max(0f, AutoDelayOf(sender) - (Time.time - since));
        }
        
        /// <summary>
        /// True while a TextMeshPro or legacy UI input field is selected.
        /// </summary>
        private static bool IsTyping()
        {
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null || es.currentSelectedGameObject == null) return false;
            GameObject go = es.currentSelectedGameObject;
            return go.GetComponent<TMPro.TMP_InputField>() != null
                || go.GetComponent<UnityEngine.UI.InputField>() != null;
        }

        /// <summary>
        /// Auto picks Chinese for both Simplified and Traditional game languages, and English for
        /// any other.
        /// </summary>
        internal static string T(string zh, string en)
        {
            switch (Language.Value)
            {
                case TextLanguage.Chinese: return zh;
                case TextLanguage.English: return en;
                default:
                    LocalizedText.Language lang = LocalizedText.CURRENT_LANGUAGE;
                    return lang == LocalizedText.Language.SimplifiedChinese || lang == LocalizedText.Language.TraditionalChinese ? zh : en;
            }
        }

        /// <summary>
        /// Always writes to the BepInEx log; the on-screen log needs Notify on, the reflected
        /// method, and a PlayerConnectionLog in the scene.
        /// </summary>
        internal void Message(string text)
        {
            Logger.LogInfo(text);
            if (!Notify.Value || AddMessageMethod == null) return;
            if (messageLog == null)
                messageLog = UnityEngine.Object.FindAnyObjectByType<PlayerConnectionLog>();
            if (messageLog != null)
                AddMessageMethod.Invoke(messageLog, new object[] { text });
        }

        /// <summary>
        /// Payload is target ViewID, reviver ViewID or -1, and whether it counts. Receivers All
        /// includes the sender, so every client, the sender too, tallies revives in OnPhotonEvent.
        /// </summary>
        private void AnnounceRevive(Character target, Character reviver, bool counts)
        {
            try
            {
                int reviverId = reviver != null && reviver.photonView != null
                    ? reviver.photonView.ViewID : -1;
                PhotonNetwork.RaiseEvent(ReviveEventCode, new object[] { target.photonView.ViewID, reviverId, counts },
                    new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Revive log event failed: " + e.Message);
            }
        }

        /// <summary>
        /// Events with another code, a short payload or an unknown target are ignored; counts are
        /// kept even when the log is off.
        /// </summary>
        private void OnPhotonEvent(EventData e)
        {
            if (e.Code != ReviveEventCode) return;
            object[] d = e.CustomData as object[];
            if (d == null || d.Length < 3) return;
            Character target = CharacterOf((int)d[0]);
            Character reviver = CharacterOf((int)d[1]);
            if (target == null) return;
            bool counts = (bool)d[2];
            // Stamped before any message, so FlushRevivedMessages can tell this revive was already
            // announced.
            loggedRevive[(int)d[0]] = Time.time;
            string who = reviver != null ? reviver.characterName : "";
            // A self revive raises the target's revived count but not given, because the reviver
            // equals the target.
            if (counts)
            {
                runRevives++;
                CountStat(target, delegate (Stat st) { st.revived++; });
                if (reviver != null && reviver != target)
                    CountStat(reviver, delegate (Stat st) { st.given++; });
            }
            else if (reviver != null)
                CountStat(reviver, delegate (Stat st) { st.helped++; });
            if (!ReviveLog.Value) return;
            // An unresolved reviver, such as -1 from auto revive, is reported as an auto revive.
            if (reviver == null)
                lastLog = target.characterName + Good(T(" 自动复活了", " was auto revived"));
            else if (reviver == target)
                lastLog = target.characterName + Good(T(" 复活了自己", " revived themselves"));
            else if (!counts)
                lastLog = who + Good(T(" 扶起了 ", " got ")) + target.characterName + (T("", Good(" back up")));
            else
                lastLog = who + Good(T(" 救起了 ", " revived ")) + target.characterName;
            Message(lastLog);
        }

        /// <summary>
        /// Negative IDs stand for no character, and an unknown view gives null.
        /// </summary>
        private static Character CharacterOf(int viewId)
        {
            if (viewId < 0) return null;
            PhotonView view = PhotonView.Find(viewId);
            return view != null ? view.GetComponent<Character>() : null;
        }

        /// <summary>
        /// Waits at least one second after a return, then shows a generic message unless the log is
        /// on and an event for that ID arrived within three seconds of it. Example: back at t=50.0
        /// with the event stamped 49.8 gives a 0.2 s gap, so no message.
        /// </summary>
        private void FlushRevivedMessages()
        {
            if (revivedAt.Count == 0) return;
            // Iterates a copy because entries are removed inside the loop.
            foreach (KeyValuePair<int, float> kv in new List<KeyValuePair<int, float>>(revivedAt))
            {
                if (Time.time - kv.Value < 1f) continue;
                revivedAt.Remove(kv.Key);
                float loggedAt;
                if (ReviveLog.Value && loggedRevive.TryGetValue(kv.Key, out loggedAt)
                    && Mathf.Abs(loggedAt - kv.Value) < 3f) continue;
                Character c = CharacterOf(kv.Key);
                if (c != null)
                    Message(c.characterName + Good(T(" 已复活", " was revived")));
            }
        }

        internal string RunSummary()
        {
            string s = T("本局共复活 " + runRevives + " 次",
                "Revives this run: " + runRevives);
            // Top returns null when no value is above zero, so a run with no deaths or no saves
            // adds nothing for that part.
            if (LeaderboardEnabled.Value)
            {
                Stat worst = Top(runStats, delegate (Stat st) { return st.deaths; });
                Stat best = Top(runStats, delegate (Stat st) { return st.given; });
                if (worst != null)
                    s += T("；死得最多：" + worst.name + "（" + worst.deaths + " 次）",
                        "; died most: " + worst.name + " (" + worst.deaths + ")");
                if (best != null)
                    s += T("；救人最多：" + best.name + "（" + best.given + " 次）",
                        "; saved most: " + best.name + " (" + best.given + ")");
            }
            return Good(s);
        }

        /// <summary>
        /// Wrap text in rich-text color tags used for success, warning and muted messages.
        /// </summary>
        internal static string Good(string s) { return "<color=#8CF0C0>" + s + "</color>"; }
        internal static string Warn(string s) { return "<color=#FFB25C>" + s + "</color>"; }
        internal static string Dim(string s) { return "<color=#B8C4E0>" + s + "</color>"; }

        /// <summary>
        /// Updates both tables with the same change, keyed by owner actor number, so a player keeps
        /// one row even if their character object changes.
        /// </summary>
        private void CountStat(Character c, Action<Stat> add)
        {
            if (c == null || c.photonView == null) return;
            int actor = c.photonView.OwnerActorNr;
            foreach (Dictionary<int, Stat> table in new[] { runStats, allStats })
            {
                Stat st;
                if (!table.TryGetValue(actor, out st)) table[actor] = st = new Stat();
                st.name = c.characterName;
                add(st);
            }
        }

        internal static Stat StatOf(Dictionary<int, Stat> table, Character c)
        {
            Stat st;
            return c != null && c.photonView != null && table.TryGetValue(c.photonView.OwnerActorNr, out st)
                ? st : null;
        }

        /// <summary>
        /// Returns the entry with the highest positive value; a tie keeps whichever entry the
        /// dictionary yields first. Example: deaths A:0, B:3, C:3 returns B or C, whichever comes
        /// first.
        /// </summary>
        internal static Stat Top(Dictionary<int, Stat> table, Func<Stat, int> value)
        {
            Stat best = null;
            foreach (Stat st in table.Values)
                if (value(st) > 0 && (best == null || value(st) > value(best))) best = st;
            return best;
        }

        /// <summary>
        /// Indexed by the numeric value of ReviveCost, so the row order must follow that enum; row
        /// 0 is empty and matches nothing.
        /// </summary>
        private static readonly string[][] CostKeys =
        {
            new string[0],
            new[] { "bandage" },
            new[] { "firstaid" },
            new[] { "bandage", "firstaid", "cureall", "antidote", "medicinal", "remedy", "heal" }
        };

        /// <summary>
        /// Normalizes by lowercasing and removing spaces, hyphens and underscores, then checks
        /// substrings. Example: "First Aid-Kit" becomes "firstaidkit", which contains "firstaid".
        /// </summary>
        private static bool IsCostItem(string prefabName)
        {
            string n = (prefabName ?? "").ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
            foreach (string k in CostKeys[(int)ReviveCost.Value])
                if (n.Contains(k))
                    return true;
            return false;
        }

        /// <summary>
        /// Checks slots 0 to 2 in order, then the hand slot; the first match wins, so pocket items
        /// are used before the held one.
        /// </summary>
        internal static int CostSlot(Character c)
        {
            if (c == null || c.player == null) return -1;
            for (byte i = 0; i < 3; i++)
            {
                ItemSlot slot = c.player.GetItemSlot(i);
                if (slot != null && !slot.IsEmpty() && IsCostItem(slot.GetPrefabName()))
                    return i;
            }
            ItemSlot temp = c.player.GetItemSlot(TempSlot);
            return temp != null && !temp.IsEmpty() && IsCostItem(temp.GetPrefabName())
                ? TempSlot : -1;
        }

        internal static string CostName()
        {
            switch (ReviveCost.Value)
            {
                case ReviveCostItem.Bandage: return T("绷带", "a bandage");
                case ReviveCostItem.FirstAidKit: return T("急救包", "a first-aid kit");
                case ReviveCostItem.AnyMedical: return T("一件医疗品", "a medical item");
            }
            return "";
        }

        /// <summary>
        /// If the charged slot is the one in hand, it is first taken out of the hands (StashTemp
        /// for the hand slot, equipping nothing for a pocket slot) and then emptied.
        /// </summary>
        private static void TakeCostItem(Character c, int slot)
        {
            if (KeepItemsPatches.HeldSlot(c.refs.items) == slot)
            {
                if (slot == TempSlot)
                    KeepItemsPatches.StashTemp(c.refs.items);
                else
                    KeepItemsPatches.EquipSlotMethod.Invoke(c.refs.items,
                        new object[] { Optionable<byte>.None });
            }
            c.player.EmptySlot(Optionable<byte>.Some((byte)slot), true);
        }
        internal bool PanelOpen { get { return panelOpen; } }
        /// <summary>
        /// Does nothing when the state is unchanged. If the UI refuses to open, panelOpen stays
        /// false and a warning is shown.
        /// </summary>
        internal void SetPanel(bool open)
        {
            if (panelOpen == open) return;
            if (open && !GameUI.Instance.ShowPanel(true))
            {
                Message(Warn(T("复活面板现在打不开（游戏界面还没加载好）", "The revive panel can't open yet (the game UI isn't loaded)")));
                return;
            }
            if (!open) GameUI.Instance.ShowPanel(false);
            panelOpen = open;
            if (open) PanelInputPatch.Apply();
        }
        private static readonly MethodInfo WheelActiveGetter =
            AccessTools.PropertyGetter(typeof(GUIManager), "wheelActive");
        internal static readonly FieldInfo PauseMenuField = AccessTools.Field(typeof(GUIManager), "pauseMenu");
        /// <summary>
        /// True while the game's item wheel or pause menu is up; a missing reflected member counts
        /// as not blocking.
        /// </summary>
        private static bool PanelBlockedByGame()
        {
            GUIManager gui = GUIManager.instance;
            if (gui == null) return false;
            GameObject pause = PauseMenuField != null
                ? PauseMenuField.GetValue(gui) as GameObject : null;
            return (WheelActiveGetter != null && (bool)WheelActiveGetter.Invoke(gui, null))
                || (pause != null && pause.activeSelf);
        }
        /// <summary>
        /// Includes the local player, so the panel can offer a self revive.
        /// </summary>
        internal static List<Character> DeadTeammates()
        {
            List<Character> dead = new List<Character>();
            foreach (Character c in Character.AllCharacters)
                if (IsTeammate(c) && c.data.dead)
                    dead.Add(c);
            return dead;
        }
        /// <summary>
        /// The local player's own death goes through StartSelfRevive and may open the picker.
        /// Others are revived only when dead, with the revive-all place and the local player as
        /// reviver, so the item cost applies.
        /// </summary>
        internal bool PanelRevive(Character target)
        {
            if (target != null && target == Character.localCharacter && target.data.dead)
                return StartSelfRevive();
            return target != null && target.data.dead
                && RequestRevive(target, ReviveAllPlace.Value, null, Character.localCharacter);
        }
        /// <summary>
        /// Excludes the local player and anyone down, sorted nearest first from SelfSpot; with no
        /// known spot the list stays unsorted.
        /// </summary>
        internal static List<Character> AliveTeammates()
        {
            Character me = Character.localCharacter;
            List<Character> alive = new List<Character>();
            foreach (Character c in Character.AllCharacters)
                if (IsTeammate(c) && c != me && Alive(c))
                    alive.Add(c);
            Vector3 from = SelfSpot();
            if (from != Vector3.zero)
                alive.Sort(delegate (Character a, Character b) {
                    return Vector3.Distance(from, a.Center).CompareTo(Vector3.Distance(from, b.Center));
                });
            return alive;
        }
        /// <summary>
        /// Own skeleton's hip first, then last grounded spot, else zero.
        /// </summary>
        internal static Vector3 SelfSpot()
        {
            Character me = Character.localCharacter;
            if (me == null) return Vector3.zero;
            Skelleton s = FindSkeleton(me);
            if (s != null && s.hip != null) return s.hip.position;
            Vector3 pos;
            return TryLastAlive(me, out pos) ? pos : Vector3.zero;
        }
        /// <summary>
        /// With Ask, a living teammate and the panel enabled, it opens the picker and returns true
        /// without reviving yet. If the panel won't open, it revives in place. NearestTeammate uses
        /// the first entry of the distance-sorted list.
        /// </summary>
        internal bool StartSelfRevive()
        {
            Character me = Character.localCharacter;
            if (me == null || !me.data.dead) return false;
            List<Character> alive = AliveTeammates();
            if (SelfPlace.Value == SelfRevivePlace.Ask && alive.Count > 0 && PanelEnabled.Value)
            {
                if (!panelOpen) SetPanel(true);
                if (panelOpen)
                {
                    GameUI.Instance.ShowSelfPicker();
                    return true;
                }
            }
            Character beside = SelfPlace.Value == SelfRevivePlace.NearestTeammate && alive.Count > 0
                ? alive[0] : null;
            return ReviveSelf(beside);
        }
        /// <summary>
        /// Uses the Body place with the local player as reviver, so cap warnings and item costs
        /// apply. If the chosen teammate died in the meantime, ResolvePosition skips them and the
        /// log notes it.
        /// </summary>
        internal bool ReviveSelf(Character beside)
        {
            Character me = Character.localCharacter;
            if (me == null || !me.data.dead) return false;
            bool sent = RequestRevive(me, RevivePlace.Body, null, me, beside);
            if (sent && beside != null && !Alive(beside))
                Logger.LogInfo("Self revive: " + beside.characterName + " is no longer alive, revived in place");
            return sent;
        }



        /// <summary>
        /// Builds the panel line: where the remains are, the distance in meters when the viewer is
        /// alive and a spot is known, and revives left when capped. Example: cap 3 with 1 used
        /// shows "2 left".
        /// </summary>
        internal string DeadInfo(Character c, Character me)
        {
            Skelleton s = FindSkeleton(c);
            Vector3 pos;
            string loc;
            if (s != null && s.hip != null)
            {
                loc = T("骸骨", "bones");
                pos = s.hip.position;
            }
            else if (ZombieSpot(c, liveZombies, out pos))
                loc = T("变成了僵尸", "zombie");
            else
            {
                loc = T("没有遗体", "no body");
                pos = Vector3.zero;
            }
            if (me != null && !me.data.dead && pos != Vector3.zero)
                loc += "  " + Mathf.RoundToInt(Vector3.Distance(me.Center, pos) * CharacterStats.unitsToMeters) + "m";
            if (MaxRevives.Value > 0)
                loc += "  " + T("剩 " + Mathf.Max(0, MaxRevives.Value - ReviveCount(c)) + " 次",
                    (Mathf.Max(0, MaxRevives.Value - ReviveCount(c))) + " left");
            return loc;
        }
 
        
        private float lastMarkerScan = -999f;
        /// <summary>
        /// Rebuilt on every marker scan: teammates with a zombie marker, and each owner's ViewID
        /// mapped to their live zombie.
        /// </summary>
        private readonly List<Character> zombieMarkers = new List<Character>();
        private readonly Dictionary<int, MushroomZombie> liveZombies = new Dictionary<int, MushroomZombie>();
        /// <summary>
        /// ZombieSpot falls back to this ViewID to position map once no live zombie is known for
        /// that teammate.
        /// </summary>
        internal static readonly Dictionary<int, Vector3> zombifiedAt = new Dictionary<int, Vector3>();

        /// <summary>
        /// Moves the auto test forward one step per frame: on the main menu it waits six real
        /// seconds, then starts a solo game. At the airport, after six seconds alive, it boards at
        /// ascent 0. On the next map, after ten seconds alive, it launches the test once. Being
        /// dead or out of a room restarts the alive timer.
        /// </summary>
        private void DriveAutoSelfTest()
        {
            if (!autoStarted)
            {
                UnityEngine.Object menu = UnityEngine.Object.FindAnyObjectByType(HarmonyLib.AccessTools.TypeByName("MainMenu"));
                if (menu == null) return;
                if (autoMenuSeen < 0f) autoMenuSeen = Time.realtimeSinceStartup;
                if (Time.realtimeSinceStartup - autoMenuSeen < 6f) return;
                autoStarted = true;
                TestLog("auto: starting a solo game");
                HarmonyLib.AccessTools.Method(menu.GetType(), "PlaySoloClicked").Invoke(menu, null);
                return;
            }
            Character me = Character.localCharacter;
            if (autoTested || !PhotonNetwork.InRoom || me == null || !Alive(me))
            {
                autoAliveSince = -1f;
                return;
            }
            if (autoAliveSince < 0f) autoAliveSince = Time.realtimeSinceStartup;
            if (Time.realtimeSinceStartup - autoAliveSince < 6f || selfTestRunning) return;
            if (SceneManager.GetActiveScene().name == "Airport")
            {
                if (autoBoarded) return;
                UnityEngine.Object kiosk = UnityEngine.Object.FindAnyObjectByType(HarmonyLib.AccessTools.TypeByName("AirportCheckInKiosk"));
                if (kiosk == null) return;
                autoBoarded = true;
                TestLog("auto: boarding (ascent 0)");
                HarmonyLib.AccessTools.Method(kiosk.GetType(), "StartGame").Invoke(kiosk, new object[] { 0 });
                autoAliveSince = -1f;
                return;
            }
            if (Time.realtimeSinceStartup - autoAliveSince < 10f) return;
            autoTested = true;
            StartCoroutine(AutoTestThenQuit());
        }

        /// <summary>
        /// Waits for the whole self test to finish, then quits two seconds later.
        /// </summary>
        private System.Collections.IEnumerator AutoTestThenQuit()
        {
            yield return StartCoroutine(SelfTest());
            TestLog("auto: quitting");
            yield return new WaitForSeconds(2f);
            Application.Quit();
        }

        /// <summary>
        /// Rescans at most every half second. Only remote teammates get markers, and a skeleton is
        /// marked only if FindSkeleton still gives it for that teammate, so bones left from earlier
        /// deaths are ignored.
        /// </summary>
        private void RefreshMarkers()
        {
            if (!MarkersEnabled.Value) return;
            if (Time.time - lastMarkerScan < 0.5f) return;
            lastMarkerScan = Time.time;
            markers.Clear();
            zombieMarkers.Clear();
            liveZombies.Clear();
            foreach (MushroomZombie z in UnityEngine.Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None))
            {
                Character owner = ZombieOf(z);
                if (owner != null && owner.photonView != null)
                    liveZombies[owner.photonView.ViewID] = z;
            }
            Vector3 spot;
            foreach (Character c in Character.AllCharacters)
                if (IsTeammate(c) && !c.IsLocal && ZombieSpot(c, liveZombies, out spot))
                    zombieMarkers.Add(c);
            foreach (Skelleton s in UnityEngine.Object.FindObjectsByType<Skelleton>(FindObjectsSortMode.None))
            {
                Character c = SpawnedFrom(s);
                if (c != null && c.data.dead && !c.IsLocal && s.hip != null
                    && FindSkeleton(c) == s)
                    markers.Add(s);
            }
        }

        /// <summary>
        /// Checks each entry again because the lists can be half a second old. Labels float 0.6
        /// above bones, 1.2 above zombies and 0.8 above the backpack.
        /// </summary>
        internal List<Mark> CollectMarks()
        {
            List<Mark> all = new List<Mark>();
            foreach (Skelleton s in markers)
            {
                Character who = SpawnedFrom(s);
                if (s == null || s.hip == null || who == null || !who.data.dead) continue;
                all.Add(new Mark { world = s.hip.position + Vector3.up * 0.6f, prefix = T("骸骨 ", "Bones "), who = who });
            }
            Vector3 spot;
            foreach (Character c in zombieMarkers)
                if (ZombieSpot(c, liveZombies, out spot))
                    all.Add(new Mark { world = spot + Vector3.up * 1.2f, prefix = T("僵尸 ", "Zombie "), who = c });
            Vector3 packSpot;
            if (BackpackPatches.TryOwnBackpackOnGround(out packSpot))
                all.Add(new Mark { world = packSpot + Vector3.up * 0.8f, prefix = T("你的背包", "Your backpack"), who = null });
            return all;
        }

        /// <summary>
        /// Falls back to the game's MainCamera component when Camera.main is null.
        /// </summary>
        internal static Camera GameCamera()
        {
            Camera cam = Camera.main;
            if (cam == null && MainCamera.instance != null) cam = MainCamera.instance.GetComponent<Camera>();
            return cam;
        }

        private bool panelOpen;

        private static readonly FieldInfo InvincibleField = AccessTools.Field(typeof(CharacterData), "isInvincible");
        private static readonly FieldInfo ItemsViewField = AccessTools.Field(typeof(CharacterItems), "photonView");
        private static readonly FieldInfo ZombieSourceField = AccessTools.Field(typeof(MushroomZombie), "spawnedFromCharacter");

        /// <summary>
        /// Writes JPEG frames into a fresh folder under the temp directory. Locking
        /// captureFramerate to 30 makes game time move 1/30 s per frame, so the clip has seconds*30
        /// frames, for example 210 for 7 s. The framerate lock is released at the end.
        /// </summary>
        private System.Collections.IEnumerator Record(string name, float seconds)
        {
            if (!recordFootage) yield break;
            string dir = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hrfx_rec"), name);
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            System.IO.Directory.CreateDirectory(dir);
            Time.captureFramerate = 30;
            int frames = Mathf.RoundToInt(seconds * 30f);
            for (int i = 0; i < frames; i++)
            {
                yield return new WaitForEndOfFrame();
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "f_" + i.ToString("00000") + ".jpg"),
                    ImageConversion.EncodeToJPG(tex, 92));
                UnityEngine.Object.Destroy(tex);
            }
            Time.captureFramerate = 0;
            TestLog("footage: " + name + " (" + frames + " frames)");
        }

        /// <summary>
        /// Writes a PNG of the current screen to the temp folder.
        /// </summary>
        private static void Shot(string name)
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hrfx_" + name + ".png");
            ScreenCapture.CaptureScreenshot(path);
            TestLog("screenshot: " + path);
        }

        private static void TestLog(string msg)
        {
            Debug.Log("[HRFX-TEST] " + msg);
        }

        /// <summary>
        /// Logs the result of one assertion and counts failures for the final RESULT line.
        /// </summary>
        private void Check(bool ok, string what)
        {
            if (!ok) testFails++;
            TestLog((ok ? "PASS " : "FAIL ") + what);
        }

        /// <summary>
        /// Reads the private invincibility flag and returns false if that field is not found.
        /// </summary>
        private static bool IsInvincible(Character c)
        {
            return InvincibleField != null && (bool)InvincibleField.GetValue(c.data);
        }

        /// <summary>
        /// Lists pocket slots, then the hand slot and the backpack, for example
        /// "A,-,B,temp:-,|pack:-"; empty slots show as "-".
        /// </summary>
        private static string Inventory(Character c)
        {
            if (c == null || c.player == null) return "?";
            List<string> parts = new List<string>();
            foreach (ItemSlot slot in c.player.itemSlots)
                parts.Add(slot == null || slot.IsEmpty() ? "-" : slot.GetPrefabName());
            ItemSlot temp = c.player.GetItemSlot(TempSlot);
            ItemSlot pack = c.player.GetItemSlot(BackpackSlot);
            parts.Add("temp:" + (temp == null || temp.IsEmpty() ? "-" : temp.GetPrefabName()));
            parts.Add("|pack:" + (pack == null || pack.IsEmpty() ? "-" : pack.GetPrefabName()));
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Cuts the string at ",|pack:", so comparisons ignore the backpack, which follows its own
        /// rules.
        /// </summary>
        private static string WithoutPack(string inv)
        {
            int cut = inv.IndexOf(",|pack:");
            return cut >= 0 ? inv.Substring(0, cut) : inv;
        }

        /// <summary>
        /// Reaches the item database through reflection, returning an empty list if it is missing,
        /// and sorts by itemID so picks are the same on every run.
        /// </summary>
        private static List<Item> DatabaseItems()
        {
            List<Item> items = new List<Item>();
            Type dbType = AccessTools.TypeByName("ItemDatabase");
            PropertyInfo instance = dbType != null ? AccessTools.Property(dbType, "Instance") : null;
            object db = instance != null ? instance.GetValue(null, null) : null;
            System.Collections.IDictionary lookup = db != null
                ? AccessTools.Field(dbType, "itemLookup").GetValue(db) as System.Collections.IDictionary : null;
            if (lookup == null) return items;
            foreach (object value in lookup.Values)
            {
                Item item = value as Item;
                if (item != null) items.Add(item);
            }
            items.Sort(delegate (Item a, Item b) { return a.itemID.CompareTo(b.itemID); });
            return items;
        }

        /// <summary>
        /// Returns the shortest item name whose normalized form (lowercase, no spaces or hyphens)
        /// contains the key, or null.
        /// </summary>
        private static string FindItemName(string key)
        {
            string best = null;
            foreach (Item item in DatabaseItems())
            {
                string name = item.gameObject.name;
                if (name.ToLowerInvariant().Replace(" ", "").Replace("-", "").Contains(key)
                    && (best == null || name.Length < best.Length))
                    best = name;
            }
            return best;
        }

        /// <summary>
        /// For each wanted word in order, takes the first pocketable item whose name contains it,
        /// skipping names already picked, until n are chosen.
        /// </summary>
        private static List<string> PickTestItems(int n)
        {
            List<string> picks = new List<string>();
            List<Item> all = DatabaseItems();
            if (all.Count == 0) return picks;
            string[] wanted = { "Rope", "Compass", "Banana", "Apple", "Granola", "Marshmallow", "Bandage", "Berry" };
            foreach (string want in wanted)
            {
                foreach (Item item in all)
                {
                    if (picks.Count < n && item != null && item.UIData != null && item.UIData.canPocket
                        && item.gameObject.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0
                        && !picks.Contains(item.gameObject.name))
                    {
                        picks.Add(item.gameObject.name);
                        break;
                    }
                }
            }
            return picks;
        }

        // Self test: press the self test key with Solo Test Mode on. Results go into Player.log
        // (search for [HRFX-TEST]).
        private System.Collections.IEnumerator SelfTest()
        {
            // Runs in phases: pass out, poison death, skeleton placement fallbacks, auto revive,
            // mushroom death, backpack return, item cost, panel, and tallies. The flag blocks a
            // second test from starting until this one finishes.
            selfTestRunning = true;
            testFails = 0;
            recordFootage = System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hrfx_record"));
            Character me = Character.localCharacter;
            TestLog("start v" + Version + " scene=" + SceneManager.GetActiveScene().name + " keepItems=" + KeepItems.Value
                + " keepOnPassOut=" + KeepItemsOnPassOut.Value + " protection=" + ProtectionSeconds.Value);
            // Items are spawned by asking the master client through the items view, 1.2 seconds
            // apart so each one settles into a slot.
            PhotonView itemsView = ItemsViewField != null ? ItemsViewField.GetValue(me.refs.items) as PhotonView : null;
            List<string> picks = PickTestItems(4);
            TestLog("test items: " + string.Join(",", picks.ToArray()));
            foreach (string name in picks)
            {
                if (itemsView != null)
                    itemsView.RPC("RPC_SpawnItemInHandMaster", RpcTarget.MasterClient, name);
                yield return new WaitForSeconds(1.2f);
            }
            string before = Inventory(me);
            TestLog("inventory before death: " + before);
            // True when the hand slot holds an item, which later checks expect back in hand.
            bool hadTemp = before.Contains("temp:") && !before.Contains("temp:-");

            // Pass-out phase: waits up to six seconds for a full pass-out, then up to twelve to
            // wake. Under the vanilla drop the inventory is expected to differ.
            me.PassOutInstantly();
            float waitFrom = Time.time;
            while (!me.data.fullyPassedOut && Time.time - waitFrom < 6f)
                yield return null;
            yield return new WaitForSeconds(0.5f);
            Check(me.data.fullyPassedOut, "passed out");
            string whileOut = Inventory(me);
            Check(KeepItemsOnPassOut.Value ? WithoutPack(whileOut) == WithoutPack(before) : WithoutPack(whileOut) != WithoutPack(before),
                (KeepItemsOnPassOut.Value ? "items kept while passed out: " : "vanilla drop while passed out: ") + whileOut);
            Check(!KeepItemsOnPassOut.Value || KeepItemsPatches.HeldSlot(me.refs.items) == -1,
                "nothing left in his hands while passed out (held slot " + KeepItemsPatches.HeldSlot(me.refs.items) + ")");
            waitFrom = Time.time;
            while (me.data.passedOut && Time.time - waitFrom < 12f)
                yield return null;
            Check(!me.data.passedOut, "woke up");
            yield return new WaitForSeconds(2.5f);
            Check(!KeepItemsOnPassOut.Value || !hadTemp || KeepItemsPatches.HeldSlot(me.refs.items) == TempSlot,
                "the extra item is back in his hands after waking (held slot " + KeepItemsPatches.HeldSlot(me.refs.items) + ")");
            Check(!KeepItemsOnPassOut.Value || WithoutPack(Inventory(me)) == WithoutPack(before), "items after waking: " + Inventory(me));
            // With vanilla drops the items were lost, so they are spawned again to give later
            // phases a full inventory.
            if (!KeepItemsOnPassOut.Value)
            {
                foreach (string name in picks)
                {
                    if (itemsView != null)
                        itemsView.RPC("RPC_SpawnItemInHandMaster", RpcTarget.MasterClient, name);
                    yield return new WaitForSeconds(1.2f);
                }
                before = Inventory(me);
                hadTemp = before.Contains("temp:") && !before.Contains("temp:-");
            }
            yield return new WaitForSeconds(1f);

            // Poison phase: adds 0.25 poison each second for up to 150 seconds and records the
            // inventory once, at the first full pass-out.
            TestLog("poisoning; inventory " + Inventory(me));
            StartCoroutine(Record("02_poison_passout", 15f));
            waitFrom = Time.time;
            string lyingInv = null;
            while (!me.data.dead && Time.time - waitFrom < 150f)
            {
                me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.25f);
                if (lyingInv == null && me.data.fullyPassedOut)
                {
                    yield return new WaitForSeconds(0.5f);
                    lyingInv = Inventory(me);
                    TestLog("passed out from poison after " + (Time.time - waitFrom).ToString("F0")
                        + " s, held slot " + KeepItemsPatches.HeldSlot(me.refs.items));
                }
                yield return new WaitForSeconds(1f);
            }
            Check(lyingInv != null, "passed out from poison");
            Check(lyingInv == null || (KeepItemsOnPassOut.Value ? WithoutPack(lyingInv) == WithoutPack(before) : WithoutPack(lyingInv) != WithoutPack(before)),
                (KeepItemsOnPassOut.Value ? "poisoned, lying down, items kept: " : "poisoned, lying down, vanilla drop: ") + lyingInv);
            Check(me.data.dead, "died of the poison after " + (Time.time - waitFrom).ToString("F0") + " s");
            yield return new WaitForSeconds(2.5f);
            Check(!KeepItemsOnPassOut.Value || !KeepItems.Value || WithoutPack(Inventory(me)) == WithoutPack(before),
                "items kept after dying: " + Inventory(me));
            // Clears the cooldown so this scripted revive can't be refused; the null reviver also
            // avoids any item cost.
            lastRequest.Clear();
            RequestRevive(me, RevivePlace.Body, FindSkeleton(me), null);
            TestLog("poison revive placed by " + lastPlacement);
            yield return new WaitForSeconds(3f);
            Check(!me.data.dead && !me.data.passedOut,
                "revived from the poison death (status sum " + me.refs.afflictions.statusSum.ToString("F2") + ")");
            Check(!KeepItemsOnPassOut.Value || !KeepItems.Value || WithoutPack(Inventory(me)) == WithoutPack(before),
                "items after the poison revive: " + Inventory(me));
            Check(!KeepItemsOnPassOut.Value || !KeepItems.Value || !hadTemp || KeepItemsPatches.HeldSlot(me.refs.items) == TempSlot,
                "the extra item is back in his hands (held slot " + KeepItemsPatches.HeldSlot(me.refs.items) + ")");
            before = Inventory(me);
            hadTemp = before.Contains("temp:") && !before.Contains("temp:-");

            // Waits out the revive protection so the next kill goes through.
            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            TestLog("standing at " + me.Center + " grounded=" + me.data.isGrounded);
            // Kills the player and logs the skeleton hip every half second to show whether the
            // body moves.
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return null;
            Skelleton sk0 = FindSkeleton(me);
            TestLog("skeleton hip right after death: " + (sk0 != null ? sk0.hip.position.ToString() : "none"));
            for (int k = 0; k < 5; k++)
            {
                yield return new WaitForSeconds(0.5f);
                TestLog("  skeleton t+" + (k + 1) * 0.5f + "s at " + (sk0 != null ? sk0.hip.position.ToString() : "none"));
            }
            Skelleton sk = FindSkeleton(me);
            Check(me.data.dead, "dead after RPCA_Die");
            Check(sk != null, "skeleton spawned");
            string whileDead = Inventory(me);
            Check(!KeepItems.Value || WithoutPack(whileDead) == WithoutPack(before), "items kept while dead: " + whileDead);
            Vector3 skPos = sk != null ? sk.hip.position : Vector3.zero;
            StartCoroutine(Record("01_revive_at_body", 7f));
            yield return new WaitForSeconds(1.5f);
            // Recorded first so the check can confirm the shared count rose by exactly one.
            int countBefore = ReviveCount(me);
            lastRequest.Clear();
            bool sent = RequestRevive(me, RevivePlace.Body, sk, null);
            TestLog("revive 1 placed by " + lastPlacement + " at " + lastPlacementPos);
            yield return new WaitForSeconds(1f);
            Check(ProtectionSeconds.Value <= 0f || IsInvincible(me), "revive protection active");
            yield return new WaitForSeconds(1.5f);
            Check(sent && !me.data.dead, "revived");
            float d1 = sk != null ? Vector3.Distance(me.Center, skPos) : 0f;
            Check(sk == null || d1 < 4f, "revived next to the skeleton (" + d1.ToString("F1") + " m)");
            float l1 = Vector3.Distance(me.Center, lastPlacementPos);
            Check(l1 < 3f && me.data.isGrounded,
                "stayed where he was placed (" + l1.ToString("F1") + " m, grounded=" + me.data.isGrounded + ")");
            Check(!KeepItems.Value || !hadTemp || KeepItemsPatches.HeldSlot(me.refs.items) == TempSlot,
                "the extra item is back in his hands (held slot " + KeepItemsPatches.HeldSlot(me.refs.items) + ")");
            Check(IsValid(me.Center), "not in the void");
            string after = Inventory(me);
            Check(!KeepItems.Value || WithoutPack(after) == WithoutPack(before), "items after revive: " + after);
            Check(ReviveCount(me) == countBefore + 1, "revive count " + countBefore + " -> " + ReviveCount(me));
            // After a revive, the old bones must no longer be found as the player's body.
            Check(FindSkeleton(me) == null, "his old skeleton is no longer taken for his body");

            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            Vector3 stood = me.Center;
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(2.5f);
            Vector3 campSpot;
            bool litCampfire = TryCampfirePosition(stood, out campSpot);
            Skelleton sk2 = FindSkeleton(me);
            Vector3 hostDeath = sk2 != null ? sk2.hip.position : Vector3.zero;
            TestLog("lit campfire in scene: " + litCampfire);
            // Forces the body to count as unusable with nobody else alive, so placement should use
            // a lit campfire or the host's skeleton. The flag is reset right after, since
            // ResolvePosition runs inside RequestRevive.
            testIgnoreBody = true;
            lastRequest.Clear();
            RequestRevive(me, RevivePlace.Body, null, null);
            testIgnoreBody = false;
            string expect = litCampfire ? "campfire" : "host death";
            Check(lastPlacement == expect, "no body, nobody alive: placed by " + lastPlacement + " (expected " + expect + ")");
            TestLog("target " + lastPlacementPos + " host death " + hostDeath);
            for (int k = 0; k < 5; k++)
            {
                yield return new WaitForSeconds(0.5f);
                TestLog("  t+" + (k + 1) * 0.5f + "s at " + me.Center + " grounded=" + me.data.isGrounded);
            }
            float d2 = Vector3.Distance(me.Center, lastPlacementPos);
            Check(!me.data.dead && IsValid(me.Center) && d2 < 3f && me.data.isGrounded,
                "landed at the " + expect + " spot (" + d2.ToString("F1") + " m, grounded=" + me.data.isGrounded + ")");

            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            stood = me.Center;
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(2.5f);
            // A null cache entry makes FindSkeleton report no skeleton, so the host-skeleton step
            // also fails and last alive or a campfire is expected.
            latestSkeleton[me.photonView.ViewID] = null;
            yield return null;
            lastRequest.Clear();
            RequestRevive(me, RevivePlace.Body, null, null);
            Check(lastPlacement == (litCampfire ? "campfire" : "last alive"), "no skeleton at all: placed by " + lastPlacement);
            TestLog("target " + lastPlacementPos + " stood " + stood);
            for (int k = 0; k < 5; k++)
            {
                yield return new WaitForSeconds(0.5f);
                TestLog("  t+" + (k + 1) * 0.5f + "s at " + me.Center + " grounded=" + me.data.isGrounded);
            }
            float d3 = Vector3.Distance(me.Center, lastPlacementPos);
            Check(!me.data.dead && IsValid(me.Center) && d3 < 3f && me.data.isGrounded,
                "landed at the " + lastPlacement + " spot (" + d3.ToString("F1") + " m, grounded=" + me.data.isGrounded + ")");
            TestLog("final inventory: " + Inventory(me));

            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(2.5f);
            Skelleton sk6 = FindSkeleton(me);
            Vector3 hostDeath6 = sk6 != null ? sk6.hip.position : Vector3.zero;
            // Turns off the body and the later campfire step, so only the host's skeleton spot is
            // left.
            testIgnoreBody = testIgnoreCampfire = true;
            lastRequest.Clear();
            RequestRevive(me, RevivePlace.Body, null, null);
            testIgnoreBody = testIgnoreCampfire = false;
            Check(lastPlacement == "host death", "no body, no campfire, nobody alive: placed by " + lastPlacement + " (expected host death)");
            yield return new WaitForSeconds(2.5f);
            float d6 = Vector3.Distance(me.Center, lastPlacementPos);
            float h6 = Vector3.Distance(me.Center, hostDeath6);
            Check(!me.data.dead && d6 < 3f && h6 < 4f && me.data.isGrounded,
                "landed at the host death spot (" + d6.ToString("F1") + " m from the spot, " + h6.ToString("F1")
                + " m from his bones, grounded=" + me.data.isGrounded + ")");

            // Auto phase: uses a six-second delay and waits long enough for the two-second
            // advertisement to publish it. Two seconds after death about four should remain, so 3
            // to 4.6 passes. The old settings are restored afterwards.
            bool autoWas = AutoEnabled.Value;
            float delayWas = AutoDelay.Value;
            AutoEnabled.Value = true;
            AutoDelay.Value = 6f;
            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 3f);
            Check(IsAutoReviveSender(), "this player sends the auto revives");
            StartCoroutine(Record("03_auto_countdown", 9f));
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(2f);
            float left = AutoReviveRemaining();
            Shot("countdown");
            Check(left > 3f && left < 4.6f, "countdown shows " + left.ToString("F1") + " s left of 6");
            waitFrom = Time.time;
            while (me.data.dead && Time.time - waitFrom < 10f)
                yield return null;
            // The two seconds waited before the loop are added back to report time since death.
            Check(!me.data.dead, "auto revived " + (Time.time - waitFrom + 2f).ToString("F1") + " s after dying (delay 6)");
            Check(AutoReviveRemaining() < 0f, "no countdown once alive");
            AutoEnabled.Value = autoWas;
            AutoDelay.Value = delayWas;

            // Mushroom phase: after RPCA_Zombify the player must be dead and zombified, with a
            // marker spot within three units of where they stood. ZombieSpot is passed null so it
            // uses zombifiedAt.
            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            string beforeZ = Inventory(me);
            bool tempZ = beforeZ.Contains("temp:") && !beforeZ.Contains("temp:-");
            TestLog("zombifying; inventory " + beforeZ);
            Vector3 stoodZ = me.Center;
            StartCoroutine(Record("04_mushroom_death", 7f));
            me.photonView.RPC("RPCA_Zombify", RpcTarget.All);
            waitFrom = Time.time;
            while (!me.data.dead && Time.time - waitFrom < 8f)
                yield return null;
            yield return new WaitForSeconds(1f);
            Check(me.data.dead && me.data.zombified,
                "died of mushrooms (dead=" + me.data.dead + ", zombified=" + me.data.zombified + ")");
            MushroomZombie zombie = FindZombie(me);
            Vector3 zspot;
            bool hasSpot = ZombieSpot(me, null, out zspot);
            Check(hasSpot && Vector3.Distance(zspot, stoodZ) < 3f,
                "marker spot for his zombie: " + (zombie != null ? "the zombie at " : "where he turned, ") + zspot + " (stood " + stoodZ + ")");
            Check(!KeepItems.Value || WithoutPack(Inventory(me)) == WithoutPack(beforeZ), "items kept as a zombie: " + Inventory(me));
            lastRequest.Clear();
            RequestRevive(me, RevivePlace.Body, null, null);
            TestLog("mushroom revive placed by " + lastPlacement + " at " + lastPlacementPos);
            yield return new WaitForSeconds(3f);
            Check(!me.data.dead && !me.data.zombified && IsValid(me.Center) && me.data.isGrounded,
                "revived from the mushroom death at " + me.Center);
            Check(!KeepItems.Value || WithoutPack(Inventory(me)) == WithoutPack(beforeZ), "items after the mushroom revive: " + Inventory(me));
            Check(!KeepItems.Value || !tempZ || KeepItemsPatches.HeldSlot(me.refs.items) == TempSlot,
                "the extra item is back in his hands (held slot " + KeepItemsPatches.HeldSlot(me.refs.items) + ")");
            Check(!ZombieSpot(me, null, out zspot), "no zombie marker once he is alive");

            // Backpack phase: spawns a backpack over the network in front of the player, wears it
            // and dies. With the return option on it must come back after revive, and with it off
            // it must stay behind and be marked.
            List<string> allNames = new List<string>();
            foreach (Item item in DatabaseItems())
                allNames.Add(item.gameObject.name);
            TestLog("items in the database: " + string.Join(", ", allNames.ToArray()));
            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            string packName = FindItemName("backpack");
            TestLog("backpack item: " + packName);
            GameObject packGo = packName != null
                ? PhotonNetwork.Instantiate("0_Items/" + packName, me.Center + me.transform.forward + Vector3.up * 0.5f, Quaternion.identity)
                : null;
            yield return new WaitForSeconds(1.5f);
            Backpack testPack = packGo != null ? packGo.GetComponent<Backpack>() : null;
            if (testPack != null)
                testPack.Wear(me);
            yield return new WaitForSeconds(2f);
            Check(!Inventory(me).EndsWith("|pack:-"), "wearing a backpack: " + Inventory(me));
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(4.5f);
            Backpack dropped = BackpackPatches.Dropped();
            Check(dropped != null, "his dropped backpack is tracked" + (dropped != null ? " at " + dropped.transform.position : ""));
            lastRequest.Clear();
            StartCoroutine(Record("05_backpack_returns", 8f));
            RequestRevive(me, RevivePlace.Campfire, null, null);
            yield return new WaitForSeconds(5f);
            Check(!Inventory(me).EndsWith("|pack:-") && BackpackPatches.Dropped() == null,
                "backpack back on his back after the revive: " + Inventory(me));
            TestLog("held slot after the backpack came back: " + KeepItemsPatches.HeldSlot(me.refs.items));

            bool packWas = BackpackReturns.Value;
            BackpackReturns.Value = false;
            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(4.5f);
            lastRequest.Clear();
            RequestRevive(me, RevivePlace.Campfire, null, null);
            yield return new WaitForSeconds(5f);
            Vector3 packAt;
            bool marked = BackpackPatches.TryOwnBackpackOnGround(out packAt);
            Check(Inventory(me).EndsWith("|pack:-") && marked, "option off: backpack left behind and marked at " + packAt);
            BackpackReturns.Value = packWas;

            // Cost phase: with Bandage as cost, a self-paid revive is expected to be refused and a
            // reviver-less one accepted. After a bandage is spawned, a paid revive must succeed
            // and use it up.
            string costItem = FindItemName("bandage");
            TestLog("cost item: " + costItem);
            ReviveCostItem costWas = ReviveCost.Value;
            ReviveCost.Value = ReviveCostItem.Bandage;
            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(2.5f);
            lastRequest.Clear();
            bool refused = !RequestRevive(me, RevivePlace.Body, null, me);
            yield return new WaitForSeconds(1f);
            Check(refused && me.data.dead, "no bandage: revive refused");
            lastRequest.Clear();
            RequestRevive(me, RevivePlace.Body, null, null);
            yield return new WaitForSeconds(3f);
            Check(!me.data.dead, "auto-style revive needs no bandage");
            // Slot 0 is emptied so the spawned bandage has room.
            me.player.EmptySlot(Optionable<byte>.Some((byte)0), true);
            yield return new WaitForSeconds(0.5f);
            if (itemsView != null && costItem != null)
                itemsView.RPC("RPC_SpawnItemInHandMaster", RpcTarget.MasterClient, costItem);
            yield return new WaitForSeconds(1.5f);
            Check(CostSlot(me) >= 0, "has a bandage: " + Inventory(me));
            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(2.5f);
            lastRequest.Clear();
            bool paid = RequestRevive(me, RevivePlace.Body, null, me);
            yield return new WaitForSeconds(3f);
            Check(paid && !me.data.dead && CostSlot(me) < 0, "revived for one bandage, now: " + Inventory(me));
            ReviveCost.Value = costWas;

            // Panel phase: waits three frames for the panel to open, then checks the cursor is
            // free and game input blocked. It screenshots each tab, clicks the Revive Log button
            // twice to check it toggles and returns, and revives through the panel.
            yield return new WaitForSeconds(Mathf.Max(ProtectionSeconds.Value, 0f) + 1f);
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSeconds(2.5f);
            StartCoroutine(Record("06_revive_panel", 12f));
            SetPanel(true);
            yield return null;
            yield return null;
            yield return null;
            Check(PanelInputPatch.Blocking() && Cursor.visible && Cursor.lockState == CursorLockMode.None,
                "panel open: cursor free (" + Cursor.lockState + "), game input blocked");
            Check(DeadTeammates().Contains(me), "panel lists him as dead: " + DeadInfo(me, me));
            string[] tabNames = { "revive", "board", "settings" };
            for (int tab = 0; tab < 3; tab++)
            {
                GameUI.Instance.SetTab(tab);
                yield return new WaitForSeconds(0.8f);
                Shot("panel_" + tabNames[tab]);
                yield return new WaitForSeconds(0.4f);
            }
            GameUI.Instance.SetTab(2);
            yield return null;
            bool logWas = ReviveLog.Value;
            UnityEngine.UI.Button logButton;
            if (GameUI.Instance.settingButtons.TryGetValue(ReviveLog, out logButton))
                logButton.onClick.Invoke();
            Check(ReviveLog.Value != logWas, "settings tab: clicking Revive Log turned it " + (ReviveLog.Value ? "on" : "off"));
            if (logButton != null)
                logButton.onClick.Invoke();
            Check(ReviveLog.Value == logWas, "settings tab: clicking again turned it back");
            GameUI.Instance.SetTab(0);
            yield return null;
            lastRequest.Clear();
            bool one = PanelRevive(me);
            yield return new WaitForSeconds(3f);
            Check(one && !me.data.dead, "revived from the panel");
            SetPanel(false);
            yield return null;
            yield return null;
            yield return null;
            Check(!PanelInputPatch.Blocking() && Cursor.lockState == CursorLockMode.Locked,
                "panel closed: game input back (" + Cursor.lockState + ")");

            // By now this run should hold at least five counted revives, ten deaths, two pass-outs
            // and ten revives of this player.
            Check(runRevives >= 5 && lastLog.Length > 0, "revive log: \"" + lastLog + "\", " + runRevives + " revives counted");
            Stat mine = StatOf(runStats, me);
            Check(mine != null && mine.deaths >= 10 && mine.passOuts >= 2 && mine.revived >= 10,
                "leaderboard: " + (mine != null
                    ? "deaths " + mine.deaths + ", pass-outs " + mine.passOuts + ", revived " + mine.revived + ", revived others " + mine.given
                    : "nothing"));
            // The corner board is forced on for a screenshot and then restored.
            bool boardWas = LeaderboardEnabled.Value;
            LeaderboardEnabled.Value = true;
            TestLog("run summary: " + RunSummary());
            yield return new WaitForSeconds(1.5f);
            Shot("corner");
            yield return StartCoroutine(Record("07_corner_leaderboard", 4f));
            yield return new WaitForSeconds(0.5f);
            LeaderboardEnabled.Value = boardWas;
            TestLog(testFails == 0 ? "RESULT PASS" : "RESULT FAIL x" + testFails);
            selfTestRunning = false;
        }

        /// <summary>
        /// Reads the private field on the zombie that refers to the character it came from; null
        /// when that field is missing.
        /// </summary>
        internal static Character ZombieOf(MushroomZombie z)
        {
            return z != null && ZombieSourceField != null ? ZombieSourceField.GetValue(z) as Character : null;
        }

        /// <summary>
        /// Only a dead, zombified owner has a spot: the live zombie's position when one is known,
        /// else the stored spot where they turned. Passing null skips the live lookup.
        /// </summary>
        internal static bool ZombieSpot(Character owner, Dictionary<int, MushroomZombie> live, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (owner == null || owner.photonView == null || !owner.data.dead || !owner.data.zombified)
                return false;
            MushroomZombie zombie;
            if (live != null && live.TryGetValue(owner.photonView.ViewID, out zombie) && zombie != null)
            {
                pos = zombie.transform.position;
                return true;
            }
            return zombifiedAt.TryGetValue(owner.photonView.ViewID, out pos);
        }

        /// <summary>
        /// Scans the scene for a zombie spawned from a zombified target.
        /// </summary>
        internal static MushroomZombie FindZombie(Character target)
        {
            if (target == null || !target.data.zombified) return null;
            foreach (MushroomZombie z in UnityEngine.Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None))
                if (ZombieOf(z) == target)
                    return z;
            return null;
        }
    }
}
