/*
 * xUnit tests that drive the plug-in through a Room, feeding it text commands such as "key Tab",
 * "type 111", "wheel 1" or "frames 2" through Run and checking both the text Run returns and the
 * state of players, patches and the flight service. NewRoom puts the plug-in's static state back
 * to its start, and Fresh then runs two frames and, by default, types the trigger to show the
 * menu. Do turns each "open" into "type 111", or into "key Enter" then "type 111" when the chat is
 * not yet taking input, and joins every line's output in order. Test parallelization is turned off
 * for the assembly because the Engine and the plug-in keep static state that all tests share.
 */
using System.Reflection;
using Host;
using SimpleCommandSet;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>One test a job, driven as the example host drives the plug-in.</summary>
public class JobTests
{
    /// <summary>A room whose plug-in has loaded, with the chat open and the menu shown.</summary>
    internal static Room Fresh(bool openMenu = true)
    {
        var room = NewRoom();
        room.Run("frames 2");
        if (openMenu)
        {
            Do(room, "open");
        }
        return room;
    }

    /// <summary>A room as in a fresh process: the plug-in's static state is back at its start.</summary>
    internal static Room NewRoom()
    {
        // These statics would otherwise carry over between tests, since every test runs in the
        // same process.
        HelicopterPatches.InterceptSummon = false;
        HelicopterPatches.AllowDirectSummon = false;
        // The private static _startupShown is cleared through reflection so the load hint can
        // appear again, as PluginLoadsPatchesTheChatAndShowsTheHint expects.
        typeof(CommandMenu).GetField("_startupShown", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        return new Room();
    }

    /// <summary>Runs the lines; "open" types the trigger, opening the chat first when it is closed.</summary>
    internal static string Do(Room room, params string[] lines) =>
        string.Concat(lines.SelectMany(line => line != "open" ? [line] : room.Chat.isBlockingInput ? ["type 111"] : new[] { "key Enter", "type 111" }).Select(room.Run));

    /// <summary>
    /// Passes when the character's Center lies within 0.01 units of (x, y, z); the failure message
    /// shows the actual Center.
    /// </summary>
    internal static void AssertAt(Character character, float x, float y, float z) =>
        Assert.True(Vector3.Distance(character.Center, new Vector3(x, y, z)) < 0.01f, $"at {character.Center}");

    [Fact]
    public void PluginLoadsPatchesTheChatAndShowsTheHint()
    {
        var room = NewRoom();
        var output = room.Run("frames 2");
        Assert.Contains("chat line: [简单指令集] 简单指令集已加载。输入 111 打开菜单。", output);
        Assert.NotNull(room.Chat.GetComponent<ChatHistoryScroll>());
        Assert.NotNull(room.Chat.GetComponent<CommandMenu>());
        Assert.NotNull(FlightService.Instance);
    }

    [Fact]
    public void TriggerOpensTheMenuOnlyInARoom()
    {
        var room = Fresh(openMenu: false);
        // The menu opens on its top level with the first entry selected; after Esc and leave, the
        // same trigger only reports that no room is joined and shows no menu.
        Assert.Contains("menu: 简单指令集\n  > 禁止  ›\n    传送  ›", Do(room, "open"));
        Do(room, "key Esc", "leave");
        var output = Do(room, "open");
        Assert.Contains("chat line: [简单指令集] 当前不在房间中。", output);
        Assert.DoesNotContain("menu:", output);
    }

    [Fact]
    public void NavigationMovesWrapsEntersAndLeaves()
    {
        var room = Fresh();
        // Up from the first entry wraps to the last one and Down wraps back; a wheel notch of -1
        // moves down as Down does, and Tab and Backspace enter and leave a submenu.
        Assert.Contains("  > 关闭", room.Run("key Up"));
        Assert.Contains("  > 禁止  ›", room.Run("key Down"));
        Assert.Contains("  > 传送  ›", room.Run("wheel -1"));
        Assert.Contains("menu: 传送\n  > 传送到下一个篝火点", room.Run("key Tab"));
        Assert.Contains("menu: 简单指令集", room.Run("key Backspace"));
        Assert.Contains("  > 复活  ›", room.Run("hover 3"));
        Assert.Contains("menu: 杀死", room.Run("click 4"));
        // Eight entries scroll in a window of seven rows.
        var players = Do(room, "key Down", "key Tab", "key Up");
        Assert.Contains("menu: 杀死特定玩家\n    Barth\n    Cat（昏迷）\n    Dan\n    Eve\n    Fay\n    Gus\n  > 返回", players);
        Assert.Contains("menu: closed", room.Run("key Esc"));
        Assert.Contains("chat: closed", Do(room, "host off", "open") + room.Run("key Backspace"));
        Assert.Contains("> 禁止  ›  [主机]", Do(room, "open"));
    }

    [Fact]
    public void BanTogglesInterceptSummonsAndDismisses()
    {
        var room = Fresh();
        // Tab, Tab enters the ban submenu and toggles interception on; the selection stays in that
        // submenu, so Down then picks the next entry, which summons through the TriggerHelicopter
        // RPC.
        var output = Do(room, "key Tab", "key Tab");
        Assert.Contains("已拦截直升机召唤，并自动拦截结束。", output);
        Assert.Contains("> 拦截直升机召唤  [开]", output);
        Assert.True(HelicopterPatches.InterceptSummon);
        output = Do(room, "key Down", "key Tab");
        Assert.Contains("rpc: TriggerHelicopter", output);
        Assert.Contains("helicopter: summoned, sequence shown", output);
        // After reopening, Tab re-enters the ban submenu and Down, Down reaches the dismiss entry,
        // which sends the timer RPC with -1 and hides the sequence.
        output = Do(room, "open", "key Tab", "key Down", "key Down", "key Tab");
        Assert.Contains("已撤走直升机。", output);
        Assert.Contains("rpc: RPCUpdateTimer → - [-1, True]", output);
        Assert.False(room.Sequence.gameObject.activeSelf);
    }

    [Fact]
    public void TeleportMovesToCampfireAndBetweenPlayers()
    {
        var room = Fresh();
        var me = room.Players[0];
        // Down, Tab enters the teleport submenu and Tab runs its first entry, the campfire jump
        // that puts this player at (0, 6, 30).
        Assert.Contains("已传送到下一个篝火点。", Do(room, "key Down", "key Tab", "key Tab"));
        AssertAt(me, 0f, 6f, 30f);
        Do(room, "open", "key Down", "key Tab", "key Down", "key Down", "key Tab", "key Down", "key Down", "key Down");
        Assert.Contains("已向目标发送传送。", room.Run("key Tab"));
        AssertAt(room.Players[4], 0f, 7f, 30f);
        // Of the seven other players six are sent; Players[1] arrives at (0, 7, 30) while
        // Players[3], listed as passed out, stays at (-4, 0, 0).
        Assert.Contains("已向 6 名玩家发送传送。", Do(room, "open", "key Down", "key Tab", "key Down", "key Tab"));
        AssertAt(room.Players[1], 0f, 7f, 30f);
        AssertAt(room.Players[3], -4f, 0f, 0f);
        Assert.Contains("已传送到 Alice 身边。", Do(room, "open", "key Down", "key Tab", "key Up", "key Up", "key Tab", "key Tab"));
        AssertAt(me, 0f, 8f, 30f);
        // Removing players 1 to 7 leaves only this one, so teleporting to a player reports that
        // there is no one else.
        Do(room, "gone 1", "gone 2", "gone 3", "gone 4", "gone 5", "gone 6", "gone 7");
        Assert.Contains("没有其他玩家。", Do(room, "open", "key Down", "key Tab", "key Up", "key Up", "key Tab", "key Tab"));
    }

    [Fact]
    public void ReviveBringsBackSelfAndTarget()
    {
        var room = Fresh();
        // Teleports to the campfire, then runs the first entry of the kill submenu on this player.
        Do(room, "key Down", "key Tab", "key Tab", "open", "key Up", "key Up", "key Up", "key Tab", "key Tab");
        Assert.True(room.Players[0].data.dead);
        var output = Do(room, "open", "key Down", "key Down", "key Tab", "key Tab");
        Assert.Contains("rpc: ReviveCharacter → Me", output);
        Assert.Contains("已复活自己。", output);
        Assert.False(room.Players[0].data.dead);
        // Reviving puts the character back at (0, 6, 30), the spot the campfire teleport used.
        AssertAt(room.Players[0], 0f, 6f, 30f);
        Assert.Contains("已向目标发送复活。", Do(room, "open", "key Down", "key Down", "key Tab", "key Down", "key Tab", "key Down", "key Down", "key Tab"));
        Assert.False(room.Players[3].data.fullyPassedOut);
    }

    [Fact]
    public void KillKillsSelfAndTarget()
    {
        var room = Fresh();
        Assert.Contains("已向目标发送死亡。", Do(room, "key Up", "key Up", "key Up", "key Tab", "key Down", "key Tab", "key Tab"));
        Assert.True(room.Players[1].data.dead);
        Assert.Contains("已向自己发送死亡。", Do(room, "open", "key Up", "key Up", "key Up", "key Tab", "key Tab"));
        Assert.True(room.Players[0].data.dead);
        Assert.Contains("你已经死亡。", Do(room, "open", "key Up", "key Up", "key Up", "key Tab", "key Tab"));
    }

    [Fact]
    public void MiscTogglesFlightAndClearsStatuses()
    {
        var room = Fresh();
        room.Players[0].refs.afflictions.AddStatus("Injury", 0.5f);
        Do(room, "hurt");
        var output = Do(room, "key Up", "key Up", "key Tab", "key Tab");
        Assert.Contains("飞行已开启（无敌）。", output);
        Assert.Contains("> 飞行  [开]", output);
        output = room.Run("key Tab");
        Assert.Contains("飞行已关闭。", output);
        Assert.Contains("my flight: off, gravity True/True, colliders True/True/False", output);
        output = Do(room, "key Down", "key Tab");
        Assert.Contains("已清除自身所有状态。", output);
        Assert.Contains("my statuses: [] afflictions [] thorns 0", output);
    }

    [Fact]
    public void InterceptionAnnouncesAndKicksOnTheThirdAttempt()
    {
        var room = Fresh();
        Do(room, "key Tab", "key Tab", "key Esc");
        // Two flares, each followed by 110 frames, are intercepted and announced to the room;
        // neither leads to a kick.
        var output = Do(room, "flare 1", "frames 110", "flare 1", "frames 110");
        Assert.Contains("sent to room: [简单指令集] 已拦截 Alice 的直升机召唤。", output);
        Assert.DoesNotContain("kicked", output);
        output = room.Run("flare 1");
        Assert.Contains("sent to room: [简单指令集] 已踢出 Alice（拦截 3 次直升机召唤）。", output);
        Assert.Matches(@"kicked: #\d*2\n", output);
        // The kicked player's object is destroyed, which the stub's == reports as equal to null.
        Assert.True(room.Players[1] == null);
        Assert.False(room.Sequence.gameObject.activeSelf);
        Assert.DoesNotContain("game ending", room.Run("endcheck"));
    }

    [Fact]
    public void FlightMovesWithInputAndKeepsTheCharacterAlive()
    {
        var room = Fresh();
        Do(room, "key Up", "key Up", "key Tab", "key Tab", "key Esc");
        var start = room.Players[0].Center;
        Do(room, "input 0 1 up", "frames 48");
        // 50 frames at one unit a frame, diagonally forward and up.
        AssertAt(room.Players[0], start.x, start.y + 35.36f, start.z + 35.36f);
        // Running kill on this player while flying leaves it alive and free of afflictions;
        // removing the player afterwards ends flight.
        Do(room, "hurt", "open", "key Up", "key Up", "key Up", "key Tab", "key Tab");
        Assert.False(room.Players[0].data.dead);
        Assert.Empty(room.Players[0].refs.afflictions.afflictions);
        Assert.Contains("飞行已关闭。", room.Run("gone 0"));
        Assert.False(FlightService.IsActive);

        // A lost ragdoll stops flight and still gives back the status lock.
        room = Fresh();
        Do(room, "key Up", "key Up", "key Tab", "key Tab", "key Esc");
        var ragdoll = room.Players[0].refs.ragdoll;
        // Without a ragdoll for one frame flight shuts down; the ragdoll is put back after that
        // frame, and statusesLocked being false shows the lock was released.
        room.Players[0].refs.ragdoll = null!;
        Engine.Frame();
        room.Players[0].refs.ragdoll = ragdoll;
        Assert.False(FlightService.IsActive);
        Assert.False(room.Players[0].statusesLocked);
    }

    [Fact]
    public void ChatHistoryScrollsWithTheWheelOverTheLog()
    {
        var room = Fresh(openMenu: false);
        foreach (var word in new[] { "a", "b", "c", "d", "e", "f" })
        {
            Do(room, "key Enter", "type " + word, "key Enter");
        }
        // With six lines logged, each notch over the log at (20, 80) moves by 24, capped at 40: 0
        // + 24 = 24, then 48 capped to 40, and 40 - 24 = 16; at (900, 900) the wheel misses the
        // log and nothing scrolls.
        Assert.Contains("chat: closed, scrolled 24", room.Run("wheel 1 20 80"));
        Assert.Contains("chat: closed, scrolled 40", room.Run("wheel 1"));
        Assert.DoesNotContain("scrolled", room.Run("wheel -1 900 900"));
        Assert.Contains("chat: closed, scrolled 16", room.Run("wheel -1 20 80"));
    }
}
