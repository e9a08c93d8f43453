using Host;
using SimpleCommandSet;
using UnityEngine;
using Xunit;
using static Tests.JobTests;

namespace Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    [Theory]
    [InlineData("111", "111", true)]
    [InlineData("111", " 111", false)]
    [InlineData(" 222 ", "222", true)]
    [InlineData("   ", "111", true)]
    public void TriggerMustMatchTheTrimmedSettingExactly(string setting, string typed, bool opens)
    {
        var room = Fresh(openMenu: false);
        Plugin.Trigger.Value = setting;
        var output = Do(room, "key Enter", "type " + typed);
        Plugin.Trigger.Value = "111";
        Assert.Equal(opens, output.Contains("menu: 简单指令集"));
    }

    [Fact]
    public void HostOnlyCommandsAreRefusedToANonHost()
    {
        var room = Fresh(openMenu: false);
        room.Run("host off");
        // The host-only root entry is refused before its submenu is built.
        var output = Do(room, "open", "key Tab");
        Assert.Contains("这是主机指令。", output);
        Assert.Contains("menu: closed", output);
        Assert.True(room.Chat.isBlockingInput);
        // A host-only action inside an open submenu is refused as well, and sends nothing.
        output = Do(room, "open", "key Down", "key Tab", "key Tab");
        Assert.Contains("这是主机指令。", output);
        Assert.DoesNotContain("rpc:", output);
        // Going to a player is open to everyone; a non-host warps through the character's own warp.
        output = Do(room, "open", "key Down", "key Tab", "key Up", "key Up", "key Tab", "key Tab");
        Assert.Contains("已传送到 Alice 身边。", output);
        AssertAt(room.Players[0], 5f, 1f, 0f);
    }

    [Theory]
    [InlineData("Alpine", "已传送到下一个篝火点。", 0f, 6f, 30f)]
    [InlineData("Beach", "当前区域没有可用的篝火、天底终点或顶峰旗帜。", 0f, 0f, 0f)]
    [InlineData("Void", "已传送到天底终点。", 0f, -199f, 50f)]
    [InlineData("Summit", "已传送到顶峰旗帜。", 0f, 136f, 510f)]
    public void NextCampfireIsTheNearestFreeOneOrTheSegmentsEnd(string segment, string notice, float x, float y, float z)
    {
        var room = Fresh(openMenu: false);
        var output = Do(room, "segment " + segment, "open", "key Down", "key Tab", "key Tab");
        Assert.Contains(notice, output);
        AssertAt(room.Players[0], x, y, z);
    }

    [Fact]
    public void InterceptionThrottlesCountsAndKicksOnlyKnownPlayers()
    {
        var room = Fresh();
        Do(room, "key Tab", "key Tab", "key Esc");
        // Within two seconds of a counted attempt, another is blocked silently and not counted.
        Assert.Contains("已拦截 Alice", room.Run("flare 1"));
        var output = Do(room, "frames 50", "flare 1");
        Assert.DoesNotContain("已拦截", output);
        Assert.Contains("rpc: RPCUpdateTimer", output);
        Assert.Contains("已拦截 Alice", Do(room, "frames 60", "flare 1"));
        // A player who left is unknown and is counted but never kicked.
        Do(room, "frames 110", "flare 2", "gone 2");
        Assert.DoesNotContain("kicked", Do(room, "frames 110", "flare 2", "frames 110", "flare 2", "frames 110", "flare 2"));
        // The host's own summon is blocked and noted only to the host.
        Plugin.NotifyIntercept.Value = false;
        Assert.Contains("chat line: [简单指令集] 已拦截直升机召唤（主机）。", room.Run("flare 0"));
        // With NotifyIntercept off, the notice is only shown here.
        output = Do(room, "frames 110", "flare 1");
        Plugin.NotifyIntercept.Value = true;
        Assert.Contains("chat line: [简单指令集] 已拦截 Alice 的直升机召唤。", output);
        Assert.DoesNotContain("sent to room", output);
        Assert.Contains("kicked", output);
    }

    [Fact]
    public void NamesAreCleanedAndCut()
    {
        var character = new GameObject("P").AddComponent<Character>();
        character.gameObject.AddComponent<Photon.Pun.PhotonView>().Owner = new Photon.Realtime.Player { NickName = " <b>Nick</b> " };
        Assert.Equal("Nick", PlayerNameFormatter.Format(character));
        character.characterName = "<color=red>A\u0001b</color>c😀d😀e";
        Assert.Equal("Abc😀d", PlayerNameFormatter.Format(character));
        Assert.Equal("Abc😀d😀e", PlayerNameFormatter.FormatForNotification(character));
        character.characterName = "<i></i>\u0002";
        Assert.Equal("未知玩家", PlayerNameFormatter.Format(character));
        Assert.Equal("未知玩家", PlayerNameFormatter.FormatForNotification(null));
        character.data.fullyPassedOut = true;
        Assert.Equal("（昏迷）", PlayerNameFormatter.StatusSuffix(character));
        character.data.dead = true;
        Assert.Equal("（死亡）", PlayerNameFormatter.StatusSuffix(character));
    }
}
