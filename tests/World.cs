// Plays the host for the tests: boots the stand-in game and loads the plug-in once per process
// (Harmony patches the whole process), then starts each test on a fresh solo run in the first map.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HostReviveModFX;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class World
    {
        internal static readonly StringWriter Console = new StringWriter();
        private static Dictionary<ConfigEntryBase, object> settings;

        // The settings file that the plug-in finds at its first load.
        internal const string File = "[7. 骸骨指引 / Skeleton Markers]\n最大显示距离 / Max Distance = 400\n";

        private static void Load()
        {
            if (settings != null) return;
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Directory.CreateDirectory("BepInEx/config");
            System.IO.File.WriteAllText("BepInEx/config/com.hostrevivemodfx.cfg", File);
            TextWriter original = System.Console.Out;
            System.Console.SetOut(new Tee(original, Console));
            Host.Boot();
            GameObject loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            settings = typeof(Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
                .Select(f => (ConfigEntryBase)f.GetValue(null)).ToDictionary(e => e, e => e.BoxedValue);
        }

        // A fresh solo run: the settings as first loaded, back to the title, play solo, board.
        internal static Character NewRun()
        {
            Load();
            foreach (KeyValuePair<ConfigEntryBase, object> kv in settings) kv.Key.BoxedValue = kv.Value;
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
            SceneManager.LoadScene("Title");
            Host.Frame();
            UnityEngine.Object.FindAnyObjectByType<MainMenu>().PlaySoloClicked();
            Host.RunSeconds(0.5f);
            UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>().StartGame(0);
            Host.RunSeconds(1f);
            return Character.localCharacter;
        }

        internal static List<string> Messages => UnityEngine.Object.FindAnyObjectByType<PlayerConnectionLog>().messages;

        // A message-log line without its colour tags.
        internal static bool Said(string text) => Messages.Any(m => System.Text.RegularExpressions.Regex.Replace(m, "<[^>]*>", "") == text);

        internal static Character Teammate(string name, float x)
        {
            Character c = Host.AddTeammate(name, new Vector3(x, 0f, 0f));
            Host.Frame();
            return c;
        }

        // A key pressed by the player, and the frame that sees it.
        internal static void Key(KeyCode key)
        {
            Host.Press(key);
            Host.Frame();
        }

        internal static void Kill(Character c) => c.photonView.RPC("RPCA_Die", Photon.Pun.RpcTarget.All);

        internal static void Give(Character c, string item) => c.refs.items.RPC_SpawnItemInHandMaster(item);

        internal static string[] Slots(Character c) =>
            new byte[] { 0, 1, 2, 250, 3 }.Select(i => c.player.GetItemSlot(i).GetPrefabName()).ToArray();

        // Three pocket items, a fourth in his hands and a backpack on his back.
        internal static void Equip(Character c)
        {
            foreach (string item in new[] { "Rope", "Compass", "Banana", "Apple" }) Give(c, item);
            Photon.Pun.PhotonNetwork.Instantiate("0_Items/Backpack", c.Center, Quaternion.identity).GetComponent<Backpack>().Wear(c);
        }

        private class Tee : TextWriter
        {
            private readonly TextWriter a, b;
            public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
            public override System.Text.Encoding Encoding => a.Encoding;
            public override void Write(char value) { a.Write(value); b.Write(value); }
            public override void WriteLine(string value) { a.WriteLine(value); b.WriteLine(value); }
        }
    }
}
