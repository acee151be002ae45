namespace HarmonyLib { public static class PatchAllBridge { public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch(); } }
