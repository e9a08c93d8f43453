/*
 * Blocks, on the host, the helicopter summon that ends a run, whenever InterceptSummon is set.
 * Prefixes skip PeakSequence.CheckGameComplete and PeakHandler.SummonHelicopter, and
 * AllowDirectSummon lets one summon through before SummonHelicopterPrefix clears it. The flare
 * prefix acts only on the master client and also throttles repeat attempts, announces each counted
 * one, and kicks the sender on the third. Every block calls ScheduleHide, which calls the
 * sequence's RPCUpdateTimer on all clients, resets the host's sequence fields by reflection, and
 * repeats the hide after a short real-time delay.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace SimpleCommandSet;

internal static class HelicopterPatches
{
    internal static bool InterceptSummon;
    internal static bool AllowDirectSummon;
    /// <summary>
    /// Keyed by Photon actor number, with -1 for a flare whose holder or owner is unknown.
    /// </summary>
    private static readonly Dictionary<int, float> LastAttemptAt = new();
    private static readonly Dictionary<int, int> AttemptCounts = new();
    private static float _lastHideScheduled;

    [HarmonyPatch(typeof(PeakSequence), "CheckGameComplete")]
    [HarmonyPrefix]
    private static bool CheckGameCompletePrefix()
    {
        return !InterceptSummon;
    }

    [HarmonyPatch(typeof(PeakHandler), "SummonHelicopter")]
    [HarmonyPrefix]
    private static bool SummonHelicopterPrefix()
    {
        if (!InterceptSummon)
        {
            AllowDirectSummon = false;
            return true;
        }

        if (AllowDirectSummon)
        {
            AllowDirectSummon = false;
            return true;
        }

        ScheduleHide();
        return false;
    }

    [HarmonyPatch(typeof(Flare), "TriggerHelicopter")]
    [HarmonyPrefix]
    private static bool FlareTriggerHelicopterPrefix(Flare __instance)
    {
        if (!InterceptSummon || !PhotonNetwork.IsMasterClient)
        {
            return true;
        }

        if (AllowDirectSummon)
        {
            return true;
        }

        var character = __instance != null ? __instance.holderCharacter : null;
        var name = PlayerNameFormatter.FormatForNotification(character);

        // 主机自己的召唤这个 RPC 也会收到；直接拦截并提示自己。
        if (character != null && character.IsLocal)
        {
            CommandMenu.NotifyGlobal("已拦截直升机召唤（主机）。");
            ScheduleHide();
            return false;
        }

        // Falls back to -1 when there is no holder, view or owner.
        var actor = character != null && character.photonView != null && character.photonView.Owner != null
            ? character.photonView.Owner.ActorNumber
            : -1;
        var now = Time.unscaledTime;
        // An attempt within 2 seconds of the last counted one is blocked silently and not counted,
        // and the timestamp is not moved. For example, attempts at 0 s, 1 s and 2.5 s count as 1,
        // ignored, and 2.
        if (LastAttemptAt.TryGetValue(actor, out var previous) && now - previous < 2.0f)
        {
            ScheduleHide();
            return false;
        }

        LastAttemptAt[actor] = now;
        var count = AttemptCounts.TryGetValue(actor, out var current) ? current + 1 : 1;
        AttemptCounts[actor] = count;

        CommandMenu.BroadcastIntercept(name);
        ScheduleHide();

        // The third counted attempt kicks the actor and resets the count. Unknown actors (-1) are
        // counted but never kicked.
        if (count >= 3 && actor >= 0)
        {
            AttemptCounts[actor] = 0;
            KickPlayer(actor, name);
        }

        return false;
    }

    /// <summary>
    /// Calls within 0.4 s of the last accepted call are ignored. Otherwise the hide runs at once
    /// and again after the delay, and the delayed run needs the plugin instance to host the
    /// coroutine.
    /// </summary>
    internal static void ScheduleHide(float delay = 0.35f)
    {
        if (Time.unscaledTime - _lastHideScheduled < 0.4f)
        {
            return;
        }
        _lastHideScheduled = Time.unscaledTime;

        HideAll();
        if (Plugin.Instance == null)
        {
            return;
        }

        Plugin.Instance.StartCoroutine(HideAfterDelay(delay));
    }

    private static System.Collections.IEnumerator HideAfterDelay(float delay)
    {
        yield return new WaitForSecondsRealtime(delay);
        HideAll();
    }

    private static void HideAll()
    {
        var handler = Singleton<PeakHandler>.Instance;
        if (handler == null || handler.peakSequence == null)
        {
            return;
        }

        var sequence = handler.peakSequence;
        // An inactive sequence is switched on only for the RPC, then returned to its previous
        // state.
        var wasActive = sequence.activeSelf;
        if (!wasActive)
        {
            sequence.SetActive(true);
        }

        var view = sequence.GetComponent<PhotonView>();
        Plugin.Log.LogInfo($"SimpleCommandSet hide: sequenceActive={wasActive}, viewID={(view != null ? view.ViewID : 0)}");
        // A ViewID of 0 means the view has no network ID, so no RPC is sent.
        if (view != null && view.ViewID != 0)
        {
            view.RPC("RPCUpdateTimer", RpcTarget.All, -1, true);
        }

        if (!wasActive)
        {
            sequence.SetActive(false);
        }

        ResetHostSequence(sequence);
    }

    private static void ResetHostSequence(GameObject sequence)
    {
        var type = typeof(PeakSequence);
        var component = sequence.GetComponent<PeakSequence>();
        if (component == null)
        {
            return;
        }

        // Fields are reset by name through Set, and a field that does not exist is skipped.
        Set(type, component, "waitTime", 0f);
        Set(type, component, "spawnedRope", false);
        Set(type, component, "timerElapsed", 0f);
        Set(type, component, "secondsElapsed", 0);
        Set(type, component, "endingGame", false);
        Set(type, component, "ropeAnchorInstance", null);
        Set(type, component, "ropeInstance", null);
    }

    private static void Set(Type type, object target, string fieldName, object? value)
    {
        try
        {
            var field = AccessTools.Field(type, fieldName);
            field?.SetValue(target, value);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"简单指令集重置直升机字段失败 {fieldName}: {ex.Message}");
        }
    }

    /// <summary>
    /// The kick is announced only if PlayerHandler.Kick does not throw.
    /// </summary>
    private static void KickPlayer(int actor, string playerName)
    {
        try
        {
            PlayerHandler.Kick(actor);
            CommandMenu.BroadcastKick(playerName);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("简单指令集踢出玩家失败: " + ex);
        }
    }
}
