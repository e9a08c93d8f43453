// Part of the example host: builds a small room as the game would, creates the plug-in as the
// BepInEx loader does, then runs one input line at a time (keys, typing, mouse, scene actions),
// runs frames and reports what changed.
using System.Globalization;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using PeakTextChat;
using SimpleCommandSet;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host;

public sealed class Room
{
    private static int _rooms;
    /// <summary>Index 0 is the local player.</summary>
    public readonly List<Character> Players = new();
    public readonly TextChatDisplay Chat;
    public readonly PeakHandler Peak;
    public readonly PeakSequence Sequence;
    public readonly Flare Flare;
    public readonly MapHandler Map;
    private Dictionary<string, string> _state = new();
    private int _lines, _rpcs, _sent, _kicks;

    public Room()
    {
        Engine.Reset();
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = true;
        _rpcs = PhotonNetwork.SentRpcs.Count;
        _sent = TextChatManager.Sent.Count;
        _kicks = PlayerHandler.Kicked.Count;
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("GUIManager").AddComponent<GUIManager>();
        new GameObject("TextChatManager").AddComponent<TextChatManager>();

        // Actor numbers are fresh in every room, as each room is a new session.
        var actor = 10 * ++_rooms;
        AddPlayer("Me", actor + 1, new Vector3(0f, 0f, 0f));
        AddPlayer("<color=#f00>Alice</color>", actor + 2, new Vector3(5f, 0f, 0f));
        AddPlayer("Bartholomew\u0007 Longname", actor + 3, new Vector3(0f, 0f, 8f));
        AddPlayer("", actor + 4, new Vector3(-4f, 0f, 0f), "Cat").data.fullyPassedOut = true;
        foreach (var name in new[] { "Dan", "Eve", "Fay", "Gus" })
        {
            AddPlayer(name, actor + 1 + Players.Count, new Vector3(Players.Count * 3f, 0f, -6f));
        }
        Character.localCharacter = Players[0];

        Peak = new GameObject("PeakHandler").AddComponent<PeakHandler>();
        Sequence = Add<PeakSequence>("PeakSequence", Peak.transform, default);
        Sequence.gameObject.AddComponent<PhotonView>().ViewID = 901;
        Sequence.gameObject.SetActive(false);
        Peak.peakSequence = Sequence.gameObject;
        Flare = Add<Flare>("Flare", Peak.transform, new Vector3(0f, 100f, 490f));
        Flare.gameObject.AddComponent<PhotonView>().ViewID = 902;
        Peak.flareBox = Flare.gameObject;
        Add<global::Peak.EndgameFlareSpawner>("FlagLow", Peak.transform, new Vector3(0f, 120f, 500f));
        Add<global::Peak.EndgameFlareSpawner>("FlagHigh", Peak.transform, new Vector3(0f, 135f, 510f));
        new GameObject("Progress").AddComponent<MountainProgressHandler>().progressPoints =
            [new() { transform = Add<Behaviour>("Point1", null, new Vector3(0f, 50f, 200f)).transform }];

        Map = new GameObject("MapHandler").AddComponent<MapHandler>();
        Map.baseCampSpawnPoint = Add<Behaviour>("BaseCamp", null, new Vector3(0f, 0f, -20f)).transform;
        var beach = Map.segments[(int)Segment.Beach].segmentParent = new GameObject("Beach");
        AddCampfire("BeachFire", beach.transform, new Vector3(0f, 0f, 20f), Campfire.FireState.Spent);
        var alpine = Map.segments[(int)Segment.Alpine].segmentParent = new GameObject("Alpine");
        Map.segments[(int)Segment.Alpine].segmentCampfire = AddCampfire("FarFire", alpine.transform, new Vector3(0f, 10f, 100f), Campfire.FireState.Unused).gameObject;
        AddCampfire("SpentFire", alpine.transform, new Vector3(0f, 0f, 10f), Campfire.FireState.Spent);
        AddCampfire("LitFire", alpine.transform, new Vector3(0f, 0f, 12f), Campfire.FireState.Lit);
        AddCampfire("HiddenFire", alpine.transform, new Vector3(0f, 0f, 5f), Campfire.FireState.Unused).gameObject.SetActive(false);
        AddCampfire("NextFire", alpine.transform, new Vector3(0f, 5f, 30f), Campfire.FireState.Unused);
        Map.currentSegment = Segment.Alpine;
        var voidBiome = new GameObject("VoidBiome").AddComponent<VoidBiome>();
        var voidRoot = voidBiome.segment.segmentParent = new GameObject("VoidSegment");
        Add<ScoutmasterSoulPillar>("SoulPillar", voidRoot.transform, new Vector3(0f, -40f, 10f));
        Add<PeakGatePortal>("Portal", voidRoot.transform, new Vector3(0f, -200f, 50f));

        // As the loader does: the plug-in's own object, then the game starts the chat display.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var chatObject = new GameObject("TextChat", typeof(RectTransform), typeof(Canvas));
        Chat = chatObject.AddComponent<TextChatDisplay>();
        _state = Snapshot();
    }

    private static T Add<T>(string name, Transform? parent, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    private static Campfire AddCampfire(string name, Transform parent, Vector3 position, Campfire.FireState state)
    {
        var campfire = Add<Campfire>(name, parent, position);
        campfire.state = state;
        return campfire;
    }

    private Character AddPlayer(string characterName, int actor, Vector3 position, string nickName = "")
    {
        var character = Add<Character>("Player" + actor, null, position);
        character.characterName = characterName;
        character.gameObject.AddComponent<PhotonView>().Owner = new Player { ActorNumber = actor, NickName = nickName == "" ? characterName : nickName };
        character.photonView.ViewID = actor * 100;
        character.refs.movement = character.gameObject.AddComponent<CharacterMovement>();
        character.refs.afflictions = character.gameObject.AddComponent<CharacterAfflictions>();
        character.refs.afflictions.character = character;
        character.refs.ragdoll = Add<CharacterRagdoll>("Ragdoll", character.transform, position);
        foreach (var kinematic in new[] { false, true })
        {
            var part = Add<Bodypart>(kinematic ? "Head" : "Hip", character.refs.ragdoll.transform, position);
            part.Rig = part.gameObject.AddComponent<Rigidbody>();
            part.Rig.isKinematic = kinematic;
            part.gameObject.AddComponent<Collider>();
            character.refs.ragdoll.partList.Add(part);
        }
        // A hitbox that is off stays off after flight restores the colliders.
        Add<Collider>("Hitbox", character.refs.ragdoll.transform, position).enabled = false;
        Players.Add(character);
        return character;
    }

    /// <summary>Applies one input line, runs its frames and returns what changed.</summary>
    public string Run(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var arg = (int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        var frames = 2;
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "key":
                Engine.Press(words[1] switch
                {
                    "Enter" => KeyCode.Return, "Tab" => KeyCode.Tab, "Esc" => KeyCode.Escape,
                    "Backspace" => KeyCode.Backspace, "Up" => KeyCode.UpArrow, "Down" => KeyCode.DownArrow,
                    _ => throw new ArgumentException("unknown key " + words[1]),
                });
                break;
            case "type":
                Engine.Type(line.TrimStart()[5..]);
                break;
            case "wheel":
                if (words.Length > 2) Engine.MoveMouse(arg(2), arg(3));
                Engine.Wheel(arg(1));
                break;
            case "mouse":
                Engine.MoveMouse(arg(1), arg(2));
                break;
            case "click":
                PointAt((int)arg(1), h => ((IPointerDownHandler)h).OnPointerDown(new PointerEventData(EventSystem.current)));
                break;
            case "hover":
                PointAt((int)arg(1), h => ((IPointerEnterHandler)h).OnPointerEnter(new PointerEventData(EventSystem.current)));
                break;
            case "join":
            case "leave":
                PhotonNetwork.InRoom = words[0] == "join";
                break;
            case "host":
                PhotonNetwork.IsMasterClient = words[1] == "on";
                break;
            case "flare":
                // Another player fires the flare: its helicopter RPC arrives here.
                Flare.holderCharacter = Players[(int)arg(1)];
                Flare.TriggerHelicopter();
                break;
            case "summon":
                Peak.SummonHelicopter();
                break;
            case "endcheck":
                Sequence.CheckGameComplete();
                break;
            case "segment":
                Map.currentSegment = Enum.Parse<Segment>(words[1]);
                break;
            case "frames":
                frames = (int)arg(1);
                break;
            case "input":
                Players[0].input.movementInput = new Vector2(arg(1), arg(2));
                Players[0].input.jumpIsPressed = words.Contains("up");
                Players[0].input.crouchIsPressed = words.Contains("down");
                break;
            case "hurt":
                Players[0].refs.afflictions.AddStatus("Injury", 0.25f);
                Players[0].refs.afflictions.AddAffliction("Poison");
                Players[0].refs.afflictions.thorns += 2;
                break;
            case "gone":
                UnityEngine.Object.Destroy(Players[(int)arg(1)].gameObject);
                break;
            default:
                throw new ArgumentException("unknown command " + words[0]);
        }
        for (var i = 0; i < frames; i++)
        {
            Engine.Frame();
        }
        return Changes();
    }

    /// <summary>Delivers a pointer event to the visible menu row with this 1-based number.</summary>
    private void PointAt(int row, Action<MonoBehaviour> deliver)
    {
        var rows = MenuRows().ToList();
        if (row >= 1 && row <= rows.Count)
        {
            deliver(rows[row - 1].GetComponent<MenuRowView>());
        }
    }

    private static IEnumerable<Transform> Descendants(Transform root) =>
        Enumerable.Range(0, root.childCount).Select(root.GetChild).SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>The chat display's first descendant with this name, or null.</summary>
    private Transform? Find(string name) => Descendants(Chat.transform).FirstOrDefault(t => t.gameObject.name == name);

    private IEnumerable<GameObject> MenuRows()
    {
        var panel = Find("SimpleCommandSetMenu");
        return panel == null || !panel.gameObject.activeSelf
            ? []
            : Descendants(panel).Select(t => t.gameObject).Where(go => go.name == "Row" && go.activeSelf);
    }

    private Dictionary<string, string> Snapshot()
    {
        var state = new Dictionary<string, string>();
        for (var i = 0; i < Players.Count; i++)
        {
            var c = Players[i];
            var condition = c == null ? null : c.data.dead ? "dead" : c.data.fullyPassedOut ? "passed out" : "alive";
            if (condition != null)
            {
                state[$"player {i} {c.characterName}"] = $"{c.Center} {condition}";
            }
        }
        var me = Players[0];
        if (me != null)
        {
            var a = me.refs.afflictions;
            state["my statuses"] = $"[{string.Join(", ", a.statuses.Select(s => $"{s.Key} {s.Value:F2}"))}] afflictions [{string.Join(", ", a.afflictions)}] thorns {a.thorns}{(me.statusesLocked ? " locked" : "")}";
            var gravity = string.Join("/", me.refs.ragdoll.partList.Select(p => p.Rig.useGravity));
            state["my flight"] = FlightService.IsActive
                ? $"on, gravity {gravity}"
                : $"off, gravity {gravity}, colliders {string.Join("/", me.refs.ragdoll.GetComponentsInChildren<Collider>(true).Select(c => c.enabled))}";
        }
        state["helicopter"] = $"{(Peak.summonedHelicopter ? "summoned" : "not summoned")}, sequence {(Sequence.gameObject.activeSelf ? "shown" : "hidden")}"
            + $"{(Sequence.endingGame ? ", game ending" : "")}, timer {(Sequence.timerHidden ? "hidden" : Sequence.timerSeconds.ToString())}, intercept {(HelicopterPatches.InterceptSummon ? "on" : "off")}";
        var viewport = Find("Viewport") as RectTransform;
        state["chat"] = $"{(Chat.isBlockingInput ? "open" : "closed")}, scrolled {0f - (viewport?.anchoredPosition.y ?? 0f) + 0f:F0}";
        var menu = new StringBuilder();
        foreach (var row in MenuRows())
        {
            var selected = row.GetComponent<Image>().color.a > 0f;
            menu.Append(selected ? "\n  > " : "\n    ").Append(row.GetComponentsInChildren<TMP_Text>()[0].text);
        }
        var title = Find("Title");
        state["menu"] = menu.Length == 0 ? "closed" : title!.GetComponent<TMP_Text>().text + menu;
        return state;
    }

    private string Changes()
    {
        var output = new StringBuilder();
        var viewport = Find("Viewport");
        var lines = viewport == null ? [] : Enumerable.Range(0, viewport.childCount).Select(i => viewport.GetChild(i).GetComponent<TMP_Text>().text).ToList();
        AppendNew(output, "chat line: ", lines, ref _lines);
        AppendNew(output, "sent to room: ", TextChatManager.Sent, ref _sent);
        AppendNew(output, "rpc: ", PhotonNetwork.SentRpcs, ref _rpcs);
        AppendNew(output, "kicked: #", PlayerHandler.Kicked, ref _kicks);
        var state = Snapshot();
        foreach (var (key, value) in state.Where(s => _state.GetValueOrDefault(s.Key) != s.Value))
        {
            output.AppendLine(key + ": " + value);
        }
        foreach (var key in _state.Keys.Except(state.Keys))
        {
            output.AppendLine(key + ": gone");
        }
        _state = state;
        return output.ToString();
    }

    /// <summary>Appends the entries after the first <paramref name="seen"/>, then counts them as seen.</summary>
    private static void AppendNew<T>(StringBuilder output, string label, List<T> entries, ref int seen)
    {
        for (; seen < entries.Count; seen++)
        {
            output.AppendLine(label + entries[seen]);
        }
    }
}
