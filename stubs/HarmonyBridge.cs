// Stand-in for the mod loader's own Harmony build, which takes PatchAll(Type): this one method
// hands on to the real Harmony package (Lib.Harmony).
namespace HarmonyLib
{
    public static class PatchAllBridge
    {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
