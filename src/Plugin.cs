/*
 * Serves as the BepInEx entry point. It binds the config entries, applies the Harmony patches in
 * the chat display, helicopter and flight classes, and creates a persistent object carrying the
 * FlightService. The command menu is not built here: ChatDisplayPatch attaches it to each
 * PeakTextChat display when that display starts, unless the plugin is disabled, a menu is already
 * present, or the chat uses IMGUI.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PeakTextChat;
using Photon.Pun;
using UnityEngine;

namespace SimpleCommandSet;

[BepInPlugin(Guid, "简单指令集", "0.1.0")]
[BepInDependency("com.borealityy.peaktextchat", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "com.jalledex.simplecommandset";
    internal static ManualLogSource Log = null!;
    internal static Plugin? Instance;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<string> Trigger = null!;
    internal static ConfigEntry<bool> NotifyIntercept = null!;
    private Harmony? _harmony;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "启用简单指令集菜单。");
        Trigger = Config.Bind("General", "Trigger", "111", "在聊天框输入这个字符串时打开菜单。");
        NotifyIntercept = Config.Bind("General", "NotifyIntercept", true, "拦截其他玩家召唤直升机时，通过局内聊天通知所有玩家。");

        _harmony = new Harmony(Guid);
        // A class processor applies only the Harmony attributes found in that class.
        _harmony.CreateClassProcessor(typeof(ChatDisplayPatch)).Patch();
        _harmony.CreateClassProcessor(typeof(HelicopterPatches)).Patch();
        _harmony.CreateClassProcessor(typeof(FlightPatches)).Patch();

        var flightObject = new GameObject("SimpleCommandSetFlight");
        // DontDestroyOnLoad keeps flight state and its physics hook alive across scene loads.
        DontDestroyOnLoad(flightObject);
        flightObject.AddComponent<FlightService>();
        Log.LogInfo($"简单指令集已加载。输入 {Trigger.Value} 打开菜单。");
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        // UnpatchAll with this plugin's Harmony ID removes only the patches made under it.
        _harmony?.UnpatchAll(_harmony.Id);
    }
}

[HarmonyPatch(typeof(TextChatDisplay), "Start")]
internal static class ChatDisplayPatch
{
    [HarmonyPostfix]
    private static void Postfix(TextChatDisplay __instance)
    {
        if (__instance == null || !Plugin.Enabled.Value)
        {
            return;
        }
        // Prevents a second menu on a display that already has one.
        if (__instance.GetComponent<CommandMenu>() != null)
        {
            return;
        }

        // The history scroll component is added before the IMGUI check, so it is attached even
        // when the menu is then skipped.
        if (__instance.GetComponent<ChatHistoryScroll>() == null)
        {
            __instance.gameObject.AddComponent<ChatHistoryScroll>().Init(__instance);
        }

        // Reads the private usingIMGUI field by reflection; a missing field or non-bool value
        // counts as not using IMGUI.
        var usingIMGUIField = AccessTools.Field(typeof(TextChatDisplay), "usingIMGUI");
        if (usingIMGUIField != null && usingIMGUIField.GetValue(__instance) is bool usingIMGUI && usingIMGUI)
        {
            Plugin.Log.LogWarning("PeakTextChat 正在使用 UseIMGUI，简单指令集菜单已禁用。");
            return;
        }

        __instance.gameObject.AddComponent<CommandMenu>().Init(__instance);
    }
}
