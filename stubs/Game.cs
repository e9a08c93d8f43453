// Stand-in for the game's own classes (global namespace, Peak, Zorro.Core): characters with their
// data, refs, input, ragdoll, afflictions and movement, the player, map, campfire, peak, flare and
// GUI handlers. Their RPC targets (die, revive, warp, timer, helicopter) change this state, so a
// run shows their effect. Methods the plug-in patches are kept out of line so Harmony can hook them.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum Segment { Beach, Tropics, Alpine, Caldera, Backcountry, Summit, Void }

public sealed class CharacterData
{
    public bool dead, fullyPassedOut, isGrounded = true;
    public float sinceGrounded, sinceJump;
    public Vector3 lookDirection_Flat = new(0f, 0f, 1f), lookDirection_Right = new(1f, 0f, 0f);
}

public sealed class CharacterRefs
{
    public CharacterRagdoll ragdoll = null!;
    public CharacterAfflictions afflictions = null!;
    public CharacterMovement movement = null!;
}

public sealed class CharacterInput
{
    public Vector2 movementInput;
    public bool jumpIsPressed, crouchIsPressed;
}

public sealed class Character : MonoBehaviour
{
    public static Character? localCharacter;
    public string characterName = "";
    public readonly CharacterData data = new();
    public readonly CharacterRefs refs = new();
    public readonly CharacterInput input = new();
    public bool warping;
    public Vector3 LastLivingPosition;
    public bool statusesLocked { get; private set; }
    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => this == localCharacter;

    /// <summary>The mean position of the ragdoll's parts.</summary>
    public Vector3 Center
    {
        get
        {
            var parts = refs.ragdoll == null ? [] : refs.ragdoll.partList.Where(p => p != null && p.Rig != null).ToList();
            return parts.Count == 0 ? transform.position : parts.Aggregate(Vector3.zero, (sum, p) => sum + p.Rig.position) / parts.Count;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoDeadMode()
    {
        LastLivingPosition = Center;
        data.dead = true;
        data.fullyPassedOut = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SetDead() => data.dead = true;

    public void RPCA_Die() => GoDeadMode();

    public void ReviveCharacter(bool applyStatus)
    {
        data.dead = false;
        data.fullyPassedOut = false;
    }

    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        foreach (var part in refs.ragdoll.partList)
        {
            part.Rig.position = position;
            part.Rig.linearVelocity = Vector3.zero;
        }
    }

    /// <summary>The owner's own warp, sent to every client.</summary>
    private void WarpPlayer(Vector3 position, bool poof) => photonView.RPC("WarpPlayerRPC", RpcTarget.All, position, poof);
}

public sealed class Bodypart : MonoBehaviour
{
    public Rigidbody Rig = null!;
}

public sealed class CharacterRagdoll : MonoBehaviour
{
    public readonly List<Bodypart> partList = new();

    public void ToggleCollision(bool enable)
    {
        foreach (var collider in GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = enable;
        }
    }

    public void HaltBodyVelocity(bool includeKinematic)
    {
        foreach (var part in partList)
        {
            part.Rig.linearVelocity = Vector3.zero;
        }
    }
}

public sealed class CharacterAfflictions : MonoBehaviour
{
    public Character character = null!;
    public readonly List<string> afflictions = new();
    public readonly Dictionary<string, float> statuses = new();
    public int thorns;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAffliction(string affliction) => afflictions.Add(affliction);

    /// <summary>Ignored while the character's statuses are locked.</summary>
    public void AddStatus(string status, float amount)
    {
        if (!character.statusesLocked)
        {
            statuses[status] = statuses.GetValueOrDefault(status) + amount;
        }
    }

    public void RemoveAllThorns() => thorns = 0;

    public void ClearAllStatus(bool excludeCurse, bool excludeShield)
    {
        if (!character.statusesLocked)
        {
            statuses.Clear();
        }
    }

    public void ClearAllAfflictions() => afflictions.Clear();
}

public sealed class CharacterMovement : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        var data = GetComponent<Character>().data;
        data.sinceJump += Time.fixedDeltaTime;
        if (!data.isGrounded)
        {
            data.sinceGrounded += Time.fixedDeltaTime;
        }
    }
}

public static class PlayerHandler
{
    public static readonly List<int> Kicked = new();

    public static List<Character> GetAllPlayerCharacters() =>
        UnityEngine.Object.FindObjectsByType<Character>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).ToList();

    /// <summary>The kicked player leaves the room, so their character goes.</summary>
    public static void Kick(int actorNumber)
    {
        Kicked.Add(actorNumber);
        foreach (var character in GetAllPlayerCharacters().Where(c => c.photonView?.Owner?.ActorNumber == actorNumber))
        {
            UnityEngine.Object.Destroy(character.gameObject);
        }
    }
}

public sealed class GUIManager : MonoBehaviour
{
    public static GUIManager? instance;
    public bool windowBlockingInput;
    private void Awake() => instance = this;
}

public sealed class MapHandler : MonoBehaviour
{
    private static MapHandler? _instance;
    public MapSegment[] segments = Enum.GetValues<Segment>().Select(_ => new MapSegment()).ToArray();
    public Segment currentSegment;
    public Transform? baseCampSpawnPoint;

    public sealed class MapSegment
    {
        public GameObject? segmentCampfire, segmentParent;
    }

    public static bool ExistsAndInitialized => _instance != null;
    public static Segment CurrentSegmentNumber => _instance!.currentSegment;
    public static MapSegment CurrentMapSegment => _instance!.segments[(int)_instance.currentSegment];
    public static Transform? CurrentBaseCampSpawnPoint => _instance!.baseCampSpawnPoint;

    private void Awake() => _instance = this;
}

public sealed class Campfire : MonoBehaviour
{
    public enum FireState { Unused, Lit, Spent }
    public FireState state;
    public bool Lit => state == FireState.Lit;
}

public sealed class PeakHandler : Singleton<PeakHandler>
{
    public bool summonedHelicopter;
    public GameObject peakSequence = null!;
    public GameObject? flareBox;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SummonHelicopter()
    {
        summonedHelicopter = true;
        peakSequence.SetActive(true);
    }
}

/// <summary>Counts up while active; CheckGameComplete ends the run.</summary>
public sealed class PeakSequence : MonoBehaviour
{
    public float waitTime = 3f;
    public bool spawnedRope;
    public float timerElapsed;
    public int secondsElapsed;
    public bool endingGame;
    public GameObject? ropeAnchorInstance, ropeInstance;
    public int timerSeconds;
    public bool timerHidden;

    private void Update()
    {
        timerElapsed += Time.deltaTime;
        secondsElapsed = (int)timerElapsed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckGameComplete() => endingGame = true;

    public void RPCUpdateTimer(int seconds, bool hidden)
    {
        timerSeconds = seconds;
        timerHidden = hidden;
    }
}

public sealed class Flare : MonoBehaviour
{
    public Character? holderCharacter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerHelicopter()
    {
        var handler = Singleton<PeakHandler>.Instance;
        if (handler != null && !handler.summonedHelicopter)
        {
            handler.SummonHelicopter();
        }
    }
}

public sealed class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public sealed class ProgressPoint
    {
        public Transform transform = null!;
    }

    public ProgressPoint[] progressPoints = [];
}

public sealed class VoidBiome : MonoBehaviour
{
    public static VoidBiome? instance;
    public MapHandler.MapSegment segment = new();
    private void Awake() => instance = this;
}

public sealed class PeakGatePortal : MonoBehaviour
{
}

public sealed class ScoutmasterSoulPillar : MonoBehaviour
{
}

namespace Peak
{
    public sealed class EndgameFlareSpawner : MonoBehaviour
    {
    }
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T? Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }
}
