// The start: does the host's part and no more. Boots the stand-in game at its "Title" scene,
// loads the plug-in as the mod loader does (a GameObject kept across scenes, with the Plugin
// component added), then runs frames until the game quits or a cap of game time has passed.
using StandIn;
using UnityEngine;

float cap = args.Length > 0 ? float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 600f;
Host.Boot();
GameObject loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent<HostReviveModFX.Plugin>();
Host.Run(cap);
