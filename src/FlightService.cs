/*
 * Gives the local character a free-flight mode. StartFlight records each ragdoll rigidbody's
 * gravity flag and each collider's enabled state, then turns off collision and gravity and locks
 * statuses. After that, a Harmony postfix on CharacterMovement.FixedUpdate moves every ragdoll
 * part from movement, jump and crouch input on each physics step. Stop restores what was recorded
 * and is also triggered when the character changes, dies, warps or loses its ragdoll. Other
 * prefixes cancel death and new afflictions for the flying character, and ClearSelfStatuses clears
 * the local character's ailments while briefly lifting the status lock.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SimpleCommandSet;

internal sealed class FlightService : MonoBehaviour
{
    private const float FlightSpeed = 50f;
    /// <summary>
    /// These snapshots are taken at start, so Stop can put back the exact prior gravity and enabled
    /// flags per component.
    /// </summary>
    private readonly Dictionary<Rigidbody, bool> _originalGravity = new();
    private readonly Dictionary<Collider, bool> _originalColliders = new();
    private Character? _character;
    private bool _active;
    /// <summary>
    /// Holds the lock state from before flight; the flag tells Stop whether that state must be
    /// written back.
    /// </summary>
    private bool _previousStatusLocked;
    private bool _statusLockChanged;

    internal static FlightService? Instance { get; private set; }
    internal static bool IsActive => Instance != null && Instance._active;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        Stop(silent: true);
        if (Instance == this)
        {
            Instance = null;
        }
    }

    internal static bool IsFlyingCharacter(Character? character)
    {
        // Compares by reference against the character flight started on, and is false whenever
        // flight is off.
        return IsActive && Instance!._character != null && character != null && Instance._character == character;
    }

    /// <summary>
    /// Returns false only when no service exists. It still returns true when StartFlight declines,
    /// such as when the character is dead or fully passed out.
    /// </summary>
    internal static bool ToggleFlight()
    {
        if (Instance == null)
        {
            return false;
        }

        if (IsActive)
        {
            Instance.Stop(false);
        }
        else
        {
            Instance.StartFlight();
        }

        return true;
    }

    /// <summary>
    /// Runs each frame as a watchdog and ends flight, with a notice, once the flying character is
    /// no longer the valid local character or starts warping.
    /// </summary>
    private void Update()
    {
        if (!_active)
        {
            return;
        }

        var self = Character.localCharacter;
        if (self == null || self != _character || self.data == null || self.refs?.ragdoll == null || self.warping)
        {
            Stop(silent: false);
        }
    }

    private void StartFlight()
    {
        if (_active)
        {
            return;
        }

        var self = Character.localCharacter;
        if (self == null || self.data == null || self.refs == null || self.refs.ragdoll == null)
        {
            return;
        }

        // Dead or fully passed-out characters cannot start flying.
        if (self.data.dead || self.data.fullyPassedOut)
        {
            return;
        }

        _character = self;
        _originalGravity.Clear();
        _originalColliders.Clear();

        // Snapshots are taken before anything is changed, so Stop restores pre-flight values.
        foreach (var part in self.refs.ragdoll.partList)
        {
            if (part != null && part.Rig != null)
            {
                _originalGravity[part.Rig] = part.Rig.useGravity;
            }
        }

        // Passing true includes colliders on inactive children, so their states are restored too.
        foreach (var collider in self.refs.ragdoll.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null)
            {
                _originalColliders[collider] = collider.enabled;
            }
        }

        self.refs.ragdoll.ToggleCollision(false);
        self.refs.ragdoll.HaltBodyVelocity(false);
        foreach (var part in self.refs.ragdoll.partList)
        {
            if (part != null && part.Rig != null)
            {
                part.Rig.useGravity = false;
            }
        }

        // Remembers the previous lock before forcing it on, so flight does not leave statuses
        // locked if they were not before.
        _previousStatusLocked = self.statusesLocked;
        _statusLockChanged = true;
        SetStatusLocked(self, true);
        _active = true;
    }

    private void Stop(bool silent)
    {
        // Returns early when there is nothing to undo, which makes repeated or silent stops
        // harmless.
        if (!_active && _character == null)
        {
            return;
        }

        var character = _character;
        if (character != null)
        {
            if (character.refs?.ragdoll != null)
            {
                // Collision is turned back on as a whole first, then each recorded collider gets
                // its own previous flag, so colliders that were off before flight stay off.
                character.refs.ragdoll.ToggleCollision(true);
                foreach (var originalCollider in _originalColliders)
                {
                    if (originalCollider.Key != null)
                    {
                        originalCollider.Key.enabled = originalCollider.Value;
                    }
                }

                foreach (var part in character.refs.ragdoll.partList)
                {
                    // Only rigidbodies recorded at start are reset; any others are left as they
                    // are.
                    if (part != null && part.Rig != null && _originalGravity.TryGetValue(part.Rig, out var useGravity))
                    {
                        part.Rig.useGravity = useGravity;
                    }
                }

                character.refs.ragdoll.HaltBodyVelocity(false);
            }

            if (_statusLockChanged)
            {
                SetStatusLocked(character, _previousStatusLocked);
            }
        }

        // Bookkeeping is cleared even when the character or its ragdoll is gone, so the next
        // StartFlight begins fresh.
        _originalGravity.Clear();
        _originalColliders.Clear();
        _character = null;
        _active = false;
        _statusLockChanged = false;
        if (!silent)
        {
            CommandMenu.NotifyGlobal("飞行已关闭。");
        }
    }

    /// <summary>
    /// Writes statusesLocked through the property setter found by AccessTools. If no setter is
    /// found, nothing happens, and exceptions are logged instead of thrown.
    /// </summary>
    private static void SetStatusLocked(Character character, bool value)
    {
        try
        {
            var setter = AccessTools.PropertySetter(typeof(Character), nameof(Character.statusesLocked));
            setter?.Invoke(character, [value]);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("简单指令集设置 statusesLocked 失败: " + ex);
        }
    }

    /// <summary>
    /// Returns false when there is no local character or afflictions component. A status lock held
    /// by flight is lifted for the clears and restored in finally, even if a clear throws.
    /// </summary>
    internal static bool ClearSelfStatuses()
    {
        var character = Character.localCharacter;
        if (character == null || character.refs?.afflictions == null)
        {
            return false;
        }

        var wasLocked = character.statusesLocked;
        if (wasLocked)
        {
            SetStatusLocked(character, false);
        }

        try
        {
            character.refs.afflictions.RemoveAllThorns();
            character.refs.afflictions.ClearAllStatus(false, false);
            character.refs.afflictions.ClearAllAfflictions();
        }
        finally
        {
            if (wasLocked)
            {
                SetStatusLocked(character, true);
            }
        }

        return true;
    }

    /// <summary>
    /// Called from the FixedUpdate postfix for every CharacterMovement, so it does nothing without
    /// a service.
    /// </summary>
    internal static void ApplyPhysics(CharacterMovement movement)
    {
        if (Instance != null)
        {
            Instance.ApplyPhysicsInternal(movement);
        }
    }

    private void ApplyPhysicsInternal(CharacterMovement movement)
    {
        // Only the flying character's own movement component is handled; the postfix also fires
        // for every other character.
        if (!_active || _character == null || movement != _character.refs.movement)
        {
            return;
        }

        if (_character.data == null || _character.refs?.ragdoll == null || _character.warping || _character.data.dead)
        {
            Stop(silent: false);
            return;
        }

        var ragdoll = _character.refs.ragdoll;
        // Gravity is forced off again on every step, so anything that turns it back on is
        // overridden.
        foreach (var part in ragdoll.partList)
        {
            if (part != null && part.Rig != null)
            {
                part.Rig.useGravity = false;
            }
        }

        var movementInput = Vector2.zero;
        // Input is ignored while the command menu is open or a GUI window blocks input, so keys
        // pressed there do not move the character.
        if (CommandMenu.Instance == null || !CommandMenu.Instance.IsOpen)
        {
            if (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput)
            {
                movementInput = Vector2.ClampMagnitude(_character.input.movementInput, 1f);
            }
        }

        // For example, forward input (0, 1) with jump held gives flat-forward plus up, length √2.
        // Clamping to 1 gives about 0.707 on each axis. At speed 50 that is about 35.4 units per
        // second per axis, or 1 unit per 0.02 s step in total.
        var horizontal = _character.data.lookDirection_Flat * movementInput.y
            + _character.data.lookDirection_Right * movementInput.x;
        // Holding jump and crouch together cancels to no vertical motion.
        var vertical = 0f;
        if (_character.input.jumpIsPressed)
        {
            vertical += 1f;
        }
        if (_character.input.crouchIsPressed)
        {
            vertical -= 1f;
        }

        var direction = Vector3.ClampMagnitude(horizontal + Vector3.up * vertical, 1f);
        var translation = direction * FlightSpeed * Time.fixedDeltaTime;
        var velocity = direction * FlightSpeed;

        ragdoll.HaltBodyVelocity(false);
        foreach (var part in ragdoll.partList)
        {
            if (part == null || part.Rig == null)
            {
                continue;
            }

            // Kinematic rigidbodies ignore velocity, so they are moved by position by the same
            // per-step distance.
            if (part.Rig.isKinematic)
            {
                part.Rig.position += translation;
            }
            else
            {
                part.Rig.linearVelocity = velocity;
            }
        }

        // Keeps these values at a just-landed state on every physics step instead of letting them
        // count up while airborne.
        _character.data.isGrounded = true;
        _character.data.sinceGrounded = 0f;
        _character.data.sinceJump = 0f;
    }
}

/// <summary>
/// Each bool prefix returning false makes Harmony skip the original method, so the flying character
/// can neither die nor gain afflictions.
/// </summary>
internal static class FlightPatches
{
    [HarmonyPatch(typeof(CharacterMovement), "FixedUpdate")]
    [HarmonyPostfix]
    private static void CharacterMovementFixedUpdatePostfix(CharacterMovement __instance)
    {
        FlightService.ApplyPhysics(__instance);
    }

    [HarmonyPatch(typeof(Character), "GoDeadMode")]
    [HarmonyPrefix]
    private static bool GoDeadModePrefix(Character __instance)
    {
        return !FlightService.IsFlyingCharacter(__instance);
    }

    [HarmonyPatch(typeof(Character), "RPCA_SetDead")]
    [HarmonyPrefix]
    private static bool SetDeadPrefix(Character __instance)
    {
        return !FlightService.IsFlyingCharacter(__instance);
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction")]
    [HarmonyPrefix]
    private static bool AddAfflictionPrefix(CharacterAfflictions __instance)
    {
        // A null afflictions instance is let through unchanged.
        return __instance == null || !FlightService.IsFlyingCharacter(__instance.character);
    }
}
