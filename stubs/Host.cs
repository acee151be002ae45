// Stand-in for the game's executable: boots the stand-in game at its "Title" scene and plays the
// host's part (steps frames, presses and holds keys, adds a teammate, opens the pause menu).
using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class Host
    {
        public static void Boot()
        {
            GameWorld.Boot();
            SceneManager.LoadScene("Title");
            Frame();
        }

        public static void Frame() => Engine.Frame();

        public static void RunSeconds(float seconds)
        {
            float end = Time.time + seconds - Time.step / 2f;
            while (Time.time < end) Frame();
        }

        // Runs frames until done() holds or the cap of game time has passed; says whether it held.
        public static bool RunUntil(Func<bool> done, float capSeconds)
        {
            float end = Time.time + capSeconds;
            while (!done() && Time.time < end) Frame();
            return done();
        }

        // Runs frames until the game quits or the cap of game time has passed; says whether it quit.
        public static bool Run(float capSeconds) => RunUntil(() => Application.quit, capSeconds);

        public static void Press(KeyCode key) => Input.pressed.Add(key);

        public static void Hold(KeyCode key)
        {
            Input.held.Add(key);
            Input.pressed.Add(key);
        }

        public static void Release(KeyCode key) => Input.held.Remove(key);

        // A remote player joins the room with a character of its own, standing at the given spot.
        public static Character AddTeammate(string nickName, Vector3 at) => Character.Spawn(PhotonNetwork.AddRemotePlayer(nickName), at);

        public static void ShowPauseMenu(bool open) => GUIManager.instance.ShowPauseMenu(open);
    }
}
