/*
 * Harmony patches that let the local player revive a dead teammate by holding interact on that
 * teammate's latest skeleton, and that track skeletons and zombify spots by Photon view ID. They
 * also give brief invincibility after a revive, keep held items through death and pass-out, and
 * bring a dropped backpack back to its owner after revival. Several classes share static markers
 * (dying, reviving, passingOut) that a prefix sets and a finalizer clears. So EquipSlot and
 * DropAllItems act differently only while nested inside those calls. A panel flag keeps the game's
 * cursor shown and input blocked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace HostReviveModFX;

[HarmonyPatch(typeof(Skelleton))]
internal static class SkeletonPatches
{
    /// <summary>
    /// True only when hold-revive is enabled and the interactor is local. The skeleton must map to
    /// a dead owner, be the skeleton Plugin.FindSkeleton returns for that owner, and Plugin.HasBook
    /// must return false. Every skeleton patch below gates on this check.
    /// </summary>
    private static bool Usable(Skelleton s, Character interactor)
    {
        if (!Plugin.HoldEnabled.Value || interactor == null || !interactor.IsLocal) return false;
        Character owner = Plugin.SpawnedFrom(s);
        return owner != null && owner.data.dead && Plugin.FindSkeleton(owner) == s
            && !Plugin.HasBook(s, interactor);
    }

    /// <summary>
    /// Only turns a false result into true, so skeletons the game already finds interactible are
    /// left alone.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(nameof(Skelleton.IsInteractible))]
    private static void IsInteractible(Skelleton __instance, Character interactor, ref bool __result)
    {
        if (!__result && Usable(__instance, interactor)) __result = true;
    }

    [HarmonyPatch(nameof(Skelleton.IsConstantlyInteractable)), HarmonyPostfix]
    private static void IsConstantlyInteractable(Skelleton __instance, Character interactor, ref bool __result)
    {
        if (!__result && Usable(__instance, interactor)) __result = true;
    }

    /// <summary>
    /// Replaces the game's interact time whenever Usable holds, even when the original result was
    /// nonzero.
    /// </summary>
    [HarmonyPatch(nameof(Skelleton.GetInteractTime)), HarmonyPostfix]
    private static void GetInteractTime(Skelleton __instance, Character interactor, ref float __result)
    {
        if (Usable(__instance, interactor)) __result = Plugin.HoldSeconds.Value;
    }

    /// <summary>
    /// The text method has no interactor argument, so the local character stands in for it.
    /// CostSlot at zero or above picks the "uses" wording, and a negative value picks the "needs"
    /// wording.
    /// </summary>
    [HarmonyPatch(nameof(Skelleton.GetInteractionText)), HarmonyPostfix]
    private static void GetInteractionText(Skelleton __instance, ref string __result)
    {
        if (!Usable(__instance, Character.localCharacter)) return;
        string nm = Plugin.SpawnedFrom(__instance).characterName;
        if (Plugin.ReviveCost.Value == ReviveCostItem.None) __result = Plugin.T("复活 " + nm, "Revive " + nm);
        else if (Plugin.CostSlot(Character.localCharacter) >= 0)
            __result = Plugin.T("复活 " + nm + "（消耗" + Plugin.CostName() + "）", "Revive " + nm + " (uses " + Plugin.CostName() + ")");
        else __result = Plugin.T("复活 " + nm + "：需要" + Plugin.CostName(), "Revive " + nm + ": needs " + Plugin.CostName());
    }

    /// <summary>
    /// Returning false skips the game's own cast-finished logic for usable skeletons. The revive
    /// request goes out before the interaction is released.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(nameof(Skelleton.Interact_CastFinished))]
    private static bool Interact_CastFinished(Skelleton __instance, Character interactor)
    {
        if (!Usable(__instance, interactor)) return true;
        Plugin.Instance.RequestRevive(Plugin.SpawnedFrom(__instance), Plugin.HoldPlace.Value, __instance, interactor);
        __instance.ReleaseInteract(interactor);
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.CheckEndGame))]
internal static class EndGamePatch
{
    /// <summary>
    /// Skips the end-of-game check while either test option is on, so a lone dead player does not
    /// end the run.
    /// </summary>
    private static bool Prefix() => !Plugin.SoloTestMode.Value && !Plugin.AutoSelfTest.Value;
}

[HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition))]
internal static class ProtectionPatch
{
    /// <summary>
    /// As a finalizer it runs even if the revive throws, and it hands the same exception back
    /// unchanged. Protection is added only to a local character that is alive afterwards, and a
    /// failure here is logged without touching the revive.
    /// </summary>
    private static Exception Finalizer(Character __instance, Exception __exception)
    {
        float secs = Plugin.ProtectionSeconds.Value;
        if (secs > 0 && __instance != null && __instance.IsLocal && __instance.data != null && !__instance.data.dead)
        {
            try
            {
                var invincibility = new Affliction_Invincibility { totalTime = secs };
                __instance.refs.afflictions.AddAffliction(invincibility, false);
            }
            catch (Exception ex) { Debug.LogWarning("[HostReviveModFX] revive protection failed: " + ex.Message); }
        }
        return __exception;
    }
}

[HarmonyPatch]
internal static class SkeletonTrackPatch
{
    [HarmonyPatch(typeof(Skelleton), nameof(Skelleton.SpawnSkelly)), HarmonyPostfix]
    private static void Spawned(Skelleton __instance, Character target)
    {
        // Overwrites per target, so the map keeps only the newest skeleton for each view ID.
        if (target != null && target.photonView != null)
            Plugin.latestSkeleton[target.photonView.ViewID] = __instance;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.FinishZombifying)), HarmonyPrefix]
    private static void Zombified(Character __instance)
    {
        // Runs as a prefix so Center is read before zombifying finishes, and only a valid position
        // is stored.
        if (__instance != null && __instance.photonView != null && Plugin.IsValid(__instance.Center))
            Plugin.zombifiedAt[__instance.photonView.ViewID] = __instance.Center;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition)), HarmonyFinalizer]
    private static Exception Revived(Character __instance, Exception __exception)
    {
        try
        {
            // Tracking is cleared only when the revive left the character alive. latestSkeleton
            // gets a null entry rather than a removal.
            if (__instance != null && __instance.photonView != null && __instance.data != null && !__instance.data.dead)
            {
                Plugin.latestSkeleton[__instance.photonView.ViewID] = null;
                Plugin.zombifiedAt.Remove(__instance.photonView.ViewID);
            }
        }
        catch (Exception ex) { Debug.LogWarning("[HostReviveModFX] skeleton tracking failed: " + ex.Message); }
        return __exception;
    }
}

[HarmonyPatch]
internal static class KeepItemsPatches
{
    /// <summary>
    /// Slot indexes passed to GetItemSlot; StashTemp and ReequipTemp treat TempSlot as the one held
    /// item kept across death.
    /// </summary>
    private const byte BackpackSlot = 3;
    private const byte TempSlot = 250;

    /// <summary>
    /// Set only for the local character while RPCA_Die or FinishZombifying runs. The finalizers
    /// clear it even on exceptions, so it marks just the calls nested inside.
    /// </summary>
    private static Character dying;
    private static Character reviving;

    private static bool Active(Character c) => Plugin.KeepItems.Value && c != null && c.IsLocal;

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die)), HarmonyPrefix]
    private static void DiePrefix(Character __instance) { if (Active(__instance)) dying = __instance; }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die)), HarmonyFinalizer]
    private static void DieFinalizer() => dying = null;

    [HarmonyPatch(typeof(Character), "FinishZombifying"), HarmonyPrefix]
    private static void ZombifyPrefix(Character __instance) { if (Active(__instance)) dying = __instance; }

    [HarmonyPatch(typeof(Character), "FinishZombifying"), HarmonyFinalizer]
    private static void ZombifyFinalizer() => dying = null;

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition)), HarmonyPrefix]
    private static void RevivePrefix(Character __instance) { if (Active(__instance)) reviving = __instance; }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition)), HarmonyFinalizer]
    private static void ReviveFinalizer(Character __instance)
    {
        // Re-equipping waits in a coroutine because the revive itself must finish first. reviving
        // is always cleared afterwards.
        if (reviving != null && reviving == __instance && Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(ReequipTemp(__instance));
        reviving = null;
    }

    /// <summary>
    /// Reflection handles for private members of CharacterItems, resolved once when the class
    /// loads.
    /// </summary>
    private static readonly FieldInfo ItemsCharacter = AccessTools.Field(typeof(CharacterItems), "character");
    private static readonly FieldInfo ItemsView = AccessTools.Field(typeof(CharacterItems), "photonView");
    internal static readonly MethodInfo EquipSlotMethod = AccessTools.Method(typeof(CharacterItems), nameof(CharacterItems.EquipSlot));

    private static Character Owner(CharacterItems items) => ItemsCharacter.GetValue(items) as Character;

    /// <summary>
    /// Reads the private Optionable&lt;byte&gt; selection through Traverse. For example, Some(250)
    /// returns 250 and None returns -1.
    /// </summary>
    internal static int HeldSlot(CharacterItems items)
    {
        Traverse t = Traverse.Create(items).Field("currentSelectedSlot");
        return t.Property("IsSome").GetValue<bool>() ? t.Property("Value").GetValue<byte>() : -1;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.EquipSlot))]
    private static bool EquipSlotPrefix(CharacterItems __instance)
    {
        // Only during a local death with TempSlot held: the equip is replaced by a stash, and the
        // original EquipSlot is skipped.
        if (dying == null || Owner(__instance) != dying || HeldSlot(__instance) != TempSlot) return true;
        StashTemp(__instance);
        return false;
    }

    /// <summary>
    /// Clears the selection locally first, then tells every client through EquipSlotRpc with -1 for
    /// both arguments.
    /// </summary>
    internal static void StashTemp(CharacterItems items)
    {
        Traverse.Create(items).Field("currentSelectedSlot").SetValue(Optionable<byte>.None);
        PhotonView view = (PhotonView)ItemsView.GetValue(items);
        view.RPC("EquipSlotRpc", RpcTarget.All, -1, -1);
    }

    internal static IEnumerator ReequipTemp(Character c)
    {
        // Waits 1.5 s, then re-equips TempSlot only if the character is alive and not passed out,
        // the slot holds something and nothing is held yet.
        yield return new WaitForSeconds(1.5f);
        if (c == null || c.data == null || c.data.dead || c.data.passedOut || c.player == null) yield break;
        ItemSlot temp = c.player.GetItemSlot(TempSlot);
        if (temp != null && !temp.IsEmpty() && HeldSlot(c.refs.items) == -1)
            EquipSlotMethod.Invoke(c.refs.items, new object[] { Optionable<byte>.Some(TempSlot) });
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UnPassOutDone)), HarmonyPostfix]
    private static void UnPassOutPostfix(Character __instance)
    {
        if (Plugin.KeepItemsOnPassOut.Value && __instance != null && __instance.IsLocal && Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(ReequipTemp(__instance));
    }

    /// <summary>
    /// The checks run in order: a revive skips the drop entirely; a pass-out only puts away the
    /// held item; a death drops at most the backpack; anything else runs the original.
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropAllItems)), HarmonyPrefix]
    private static bool DropAllItemsPrefix(CharacterItems __instance, bool includeBackpack)
    {
        Character owner = Owner(__instance);
        if (reviving != null && owner == reviving) return false;
        if (passingOut != null && owner == passingOut)
        {
            int slot = HeldSlot(__instance);
            if (slot == TempSlot) StashTemp(__instance);
            else if (slot >= 0) EquipSlotMethod.Invoke(__instance, new object[] { Optionable<byte>.None });
            return false;
        }
        if (dying == null || owner != dying) return true;
        // During a death without includeBackpack nothing drops. With it, only a non-empty backpack
        // slot is dropped at the owner's Center through an RPC to all clients.
        if (!includeBackpack) return false;
        if (owner.player == null) return false;
        ItemSlot backpack = owner.player.GetItemSlot(BackpackSlot);
        if (backpack == null || backpack.IsEmpty()) return false;
        PhotonView view = (PhotonView)ItemsView.GetValue(__instance);
        view.RPC("DropItemFromSlotRPC", RpcTarget.All, BackpackSlot, owner.Center);
        return false;
    }

    /// <summary>
    /// Set and cleared by PassOutDropPatch around the pass-out method.
    /// </summary>
    internal static Character passingOut;
}

[HarmonyPatch]
internal static class PassOutDropPatch
{
    /// <summary>
    /// Patches the first Character method whose name contains that text; no other match is tried.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.FirstMethod(typeof(Character),
            m => m.Name.Contains("g__PassOutDone"));

    private static void Prefix(Character __instance)
    {
        if (Plugin.KeepItemsOnPassOut.Value && __instance != null && __instance.IsLocal)
            KeepItemsPatches.passingOut = __instance;
    }

    /// <summary>
    /// Clears the marker even when the patched method throws, then passes the exception on
    /// unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        KeepItemsPatches.passingOut = null;
        return __exception;
    }
}

[HarmonyPatch]
internal static class BackpackPatches
{
    private const byte BackpackSlot = 3;

    /// <summary>
    /// View ID of the backpack dropped at the last local death, or -1 when none is known.
    /// </summary>
    private static int droppedViewId = -1;

    private static void Died(Character c)
    {
        if (c == null || !c.IsLocal || c.player == null || Plugin.Instance == null) return;
        // Every death forgets the backpack of the one before, so a death without one brings none back.
        droppedViewId = -1;
        ItemSlot backpack = c.player.GetItemSlot(BackpackSlot);
        if (backpack == null || backpack.IsEmpty()) return;
        // Snapshot of backpacks that already exist, so the search below ignores them and finds
        // only the newly dropped one.
        var existing = new HashSet<int>();
        foreach (Backpack b in UnityEngine.Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None))
            if (b != null && b.photonView != null) existing.Add(b.photonView.ViewID);
        Plugin.Instance.StartCoroutine(FindDropped(c.Center, existing));
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die)), HarmonyPrefix]
    private static void DiePrefix(Character __instance) => Died(__instance);

    [HarmonyPatch(typeof(Character), nameof(Character.FinishZombifying)), HarmonyPrefix]
    private static void ZombifyPrefix(Character __instance) => Died(__instance);

    /// <summary>
    /// Polls up to 10 times, 0.5 s apart, and stops early once found. It takes the nearest new
    /// grounded backpack within 20 units; one 5 units away beats one 12 units away, and one at 25
    /// units is never chosen.
    /// </summary>
    private static IEnumerator FindDropped(Vector3 at, HashSet<int> before)
    {
        for (int tries = 0; tries < 10 && droppedViewId < 0; tries++)
        {
            yield return new WaitForSeconds(0.5f);
            Backpack best = null;
            float bestDist = 20f;
            foreach (Backpack b in UnityEngine.Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None))
            {
                if (b == null || b.photonView == null || before.Contains(b.photonView.ViewID)) continue;
                if (b.itemState != ItemState.Ground) continue;
                float d = Vector3.Distance(b.transform.position, at);
                if (d < bestDist) { bestDist = d; best = b; }
            }
            if (best != null) droppedViewId = best.photonView.ViewID;
        }
        Debug.Log("[HostReviveModFX] dropped backpack " + (droppedViewId >= 0 ? "found (view " + droppedViewId + ")" : "not found near " + at));
    }

    /// <summary>
    /// Returns the backpack only while it is still active and lying on the ground, so one that has
    /// been picked up counts as gone.
    /// </summary>
    internal static Backpack Dropped()
    {
        if (droppedViewId < 0) return null;
        var view = PhotonView.Find(droppedViewId);
        var bp = view != null ? view.GetComponent<Backpack>() : null;
        if (bp == null || !bp.gameObject.activeInHierarchy || bp.itemState != ItemState.Ground) return null;
        return bp;
    }
    /// <summary>
    /// pos is zero whenever it returns false, which happens when the local character is dead,
    /// already wears a backpack, or no dropped backpack remains.
    /// </summary>
    internal static bool TryOwnBackpackOnGround(out Vector3 pos)
    {
        pos = Vector3.zero;
        var c = Character.localCharacter;
        if (c == null || c.data == null || c.data.dead || c.player == null) return false;
        var backpack = c.player.GetItemSlot(BackpackSlot);
        if (backpack != null && !backpack.IsEmpty()) return false;
        Backpack dropped = Dropped();
        if (dropped == null) return false;
        pos = dropped.transform.position;
        return true;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition)), HarmonyFinalizer]
    private static Exception Revived(Character __instance, Exception __exception)
    {
        // Starts the return only for a living local character, with the option on and a dropped
        // backpack recorded.
        if (__instance != null && __instance.IsLocal && __instance.data != null && !__instance.data.dead
            && Plugin.BackpackReturns.Value && droppedViewId >= 0 && Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(ReturnBackpack(__instance));
        return __exception;
    }

    private static IEnumerator ReturnBackpack(Character c)
    {
        // First waits 2 s, then checks up to 20 times one second apart. The "back" message appears
        // only after at least one wear attempt. The "someone else has it" warning appears only if
        // the backpack is gone at the first check; if it disappears later, the loop ends silently.
        yield return new WaitForSeconds(2f);
        for (int tries = 0; tries < 20; tries++)
        {
            if (c == null || c.data.dead || c.player == null) yield break;
            ItemSlot slot = c.player.GetItemSlot(BackpackSlot);
            if (slot != null && !slot.IsEmpty())
            {
                if (tries > 0) Plugin.Instance.Message(Plugin.Dim(Plugin.T("背包已回到背上", "Your backpack is back on your back")));
                yield break;
            }
            Backpack dropped = Dropped();
            if (dropped == null)
            {
                if (tries == 0) Plugin.Instance.Message(Plugin.Warn(Plugin.T("你的背包已经被别人拿走了", "Someone else has your backpack")));
                yield break;
            }
            // While climbing no wear is attempted, but the loop keeps retrying on later ticks.
            if (!c.data.isClimbing) dropped.Wear(c);
            yield return new WaitForSeconds(1f);
        }
    }
}

[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateWindowStatus))]
internal static class PanelInputPatch
{
    /// <summary>
    /// Private property accessors on GUIManager, resolved once through reflection.
    /// </summary>
    private static readonly MethodInfo SetCursor = AccessTools.PropertySetter(typeof(GUIManager), "windowShowingCursor");
    private static readonly MethodInfo SetBlocking = AccessTools.PropertySetter(typeof(GUIManager), "windowBlockingInput");
    private static readonly MethodInfo GetBlocking = AccessTools.PropertyGetter(typeof(GUIManager), "windowBlockingInput");

    /// <summary>
    /// Runs after the game recalculates window status each update. While the panel is open the
    /// forced values therefore win over the game's own result.
    /// </summary>
    private static void Postfix(GUIManager __instance)
    {
        if (Plugin.Instance != null && Plugin.Instance.PanelOpen) Set(__instance);
    }

    private static void Set(GUIManager g)
    {
        SetCursor.Invoke(g, new object[] { true });
        SetBlocking.Invoke(g, new object[] { true });
    }

    /// <summary>
    /// Applies the forced state at once instead of waiting for the next status update.
    /// </summary>
    internal static void Apply()
    {
        if (GUIManager.instance != null) Set(GUIManager.instance);
    }

    internal static bool Blocking() => GUIManager.instance != null && (bool)GetBlocking.Invoke(GUIManager.instance, null);
}
