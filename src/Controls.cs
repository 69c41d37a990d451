/*
 * Collects input for one controlled object and ties that object to an owning Player. For a local
 * player, Update samples Rewired into fixInput each rendered frame. FixedUpdate first saves the
 * last fixed snapshot into prevInput for edge checks, then samples into input, folding in
 * fixInput's buttons. Lock flags and lockedInput suppress axes, mouse aim or keys. Ownership
 * travels through create data and an RPC, with ushort.MaxValue meaning no player. Remote input is
 * sent as one or two bits per axis plus one byte of keys, and reader and writer must use the same
 * syncKeys order.
 */
using System;
using UnityEngine;

using ZionBandwidthOptimizer.BitPacking;
using Rewired;
using CodeStage.AntiCheat.ObscuredTypes;

[RequireComponent(typeof(StandardObject))]
[DisallowMultipleComponent]
public class Controls : MonoBehaviour {

    /// <summary>
    /// One input snapshot; keys is indexed by InputCode and is created with ten slots, which Clone
    /// and ClearInput depend on.
    /// </summary>
    public class InputVars {
        public bool[] keys;
        public float h;
        public float v;
        public float zoom;
        public ObscuredVector2 aim;
        public ObscuredVector2 aimWorld;

        public void Clone(InputVars value) {
            for (int i = 0; i < 10; i++) {
                keys[i] = value.keys[i];
            }
            h = value.h;
            v = value.v;
            zoom = value.zoom;
            aim = value.aim;
            aimWorld = value.aimWorld;
        }

        public InputVars() {
            keys = new bool[10];
        }
    }

    [ReadOnly]
    public Player player;
    [ReadOnly]
    public ushort ownerId;
    /// <summary>
    /// +1 when the rotated aim point lies right of the object, otherwise -1; set by UpdateLateVars.
    /// </summary>
    [NonSerialized]
    public float direction;
    [NonSerialized]
    public int used;

    [NonSerialized]
    public PlayerEvent Assigned = new PlayerEvent();
    [NonSerialized]
    public PlayerEvent Unassigned = new PlayerEvent();

    [NonSerialized]
    public Rewired.Player inputPlayer;

    [NonSerialized]
    public InputVars input;
    [NonSerialized]
    public InputVars prevInput;
    // since update runs at a higher framerate than fixed update and controls are in fixed update, we need to store fixed up inputs for a frame
    [NonSerialized]
    public InputVars fixInput;
    [NonSerialized]
    public InputVars lockedInput;
    [NonSerialized]
    public bool lockedAxis;
    [NonSerialized]
    public bool lockedMouse;

    public bool IsPressed(InputCode c) {
        return input.keys[(int)c];
    }

    /// <summary>
    /// True only for the step where the key went down; prevInput is refreshed at each local fixed
    /// step and at each received network input.
    /// </summary>
    public bool JustPressed(InputCode c) {
        return input.keys[(int)c] && !prevInput.keys[(int)c];
    }

    public bool JustReleased(InputCode c) {
        return !input.keys[(int)c] && prevInput.keys[(int)c];
    }

    public void SetKey(InputCode c, bool pressed) {
        input.keys[(int)c] = pressed;
    }

    /// <summary>
    /// Clears only the input field, whichever snapshot TakeLocalInput is filling.
    /// </summary>
    public void ClearInput() {
        input.h = input.v = 0;
        input.zoom = 0;
        for (int i = 0; i < 10; i++) {
            input.keys[i] = false;
        }
    }

    private void Awake() {
        direction = 1;
        input = new InputVars();
        prevInput = new InputVars();
        fixInput = new InputVars();
        lockedInput = new InputVars();
        // Local input is always read from Rewired player 0.
        inputPlayer = ReInput.players.GetPlayer(0);
        NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);
    }

    private void OnDestroy() {
        // Unassigning on destroy fires Unassigned and clears the player's controlled reference.
        if (player) {
            AssignPlayer(null);
        }
    }

    public void WriteCreateData(BitPacker cd) {
        // ushort.MaxValue is written when no player is assigned.
        cd.WriteUShort(GetPlayerId());
    }

    public void ReadCreateData(BitPacker cd) {
        ushort playerId = cd.ReadUShort();
        // The sentinel means no owner; an unknown id only logs a warning and leaves the object
        // unowned.
        if (playerId != ushort.MaxValue) {
            Player found = Players.instance.GetPlayerByID(playerId);
            if (found) {
                Debug.Log("ReadCreateData AssignPlayer " + playerId);
                AssignPlayer(found);
            } else {
                Debug.LogWarning("AssignPlayer: player with Id not found " + playerId + " for object " + gameObject.name);
            }
        }
    }

    private void Update() {
        if (IsLocal()) {
            // Update runs once per rendered frame, so fixInput holds the latest frame's reading
            // for the next fixed step.
            TakeLocalInput(fixInput, false);
        }
    }

    private void FixedUpdate() {
        if (IsLocal()) {
            TakeLocalInput(input, true);
            UpdateLateVars();
        }
    }

    private void TakeLocalInput(InputVars input, bool useFix) {
        if (IsLocal()) {
            // When there is no game menu, the menu reports focus is off the game, or time scale is
            // about zero, input reads as empty. For fixInput only its keys are cleared, since
            // ClearInput resets the main input.
            if (GameMenu.instance == null || !GameMenu.instance.IsFocusOnGame() || Time.timeScale.AlmostEquals(0, 0.001f)) {
                ClearInput();
                Array.Clear(input.keys, 0, input.keys.Length);
                return;
            }
        }
        if (useFix) {
            // The old fixed-step input becomes prevInput before it is overwritten.
            prevInput.Clone(input);
        }

        if (!lockedAxis) {
            input.h = inputPlayer.GetAxis("Move");
            input.v = inputPlayer.GetAxis("Move Vertical");
        }

        input.zoom = inputPlayer.GetAxis("Zoom");
        
        // A button read as down in the last Update also counts in the fixed step, so a press
        // released before this step is still seen.
        input.keys[(int)InputCode.Jump] = inputPlayer.GetButton("Jump") || (useFix && fixInput.keys[(int)InputCode.Jump]);
        input.keys[(int)InputCode.Drop] = inputPlayer.GetButton("Drop") || (useFix && fixInput.keys[(int)InputCode.Drop]);
        input.keys[(int)InputCode.Fire1] = inputPlayer.GetButton("Fire1") || (useFix && fixInput.keys[(int)InputCode.Fire1]);
        input.keys[(int)InputCode.Jets] = inputPlayer.GetButton("Jets") || (useFix && fixInput.keys[(int)InputCode.Jets]);
        input.keys[(int)InputCode.Reload] = inputPlayer.GetButton("Reload") || (useFix && fixInput.keys[(int)InputCode.Reload]);
        input.keys[(int)InputCode.Change] = inputPlayer.GetButton("Change") || (useFix && fixInput.keys[(int)InputCode.Change]);
        input.keys[(int)InputCode.Crouch] = inputPlayer.GetButton("Crouch") || (useFix && fixInput.keys[(int)InputCode.Crouch]);
        input.keys[(int)InputCode.Item] = inputPlayer.GetButton("Item") || (useFix && fixInput.keys[(int)InputCode.Item]);
        input.keys[(int)InputCode.Superman] = inputPlayer.GetButton("Superman") || (useFix && fixInput.keys[(int)InputCode.Superman]);
        
        // Locked keys stay false however they were read; axes and mouse aim are governed only by
        // lockedAxis and lockedMouse.
        for (int i = 0; i < input.keys.Length; i++) {
            if (lockedInput.keys[i]) {
                input.keys[i] = false;
            }
        }
        if (!lockedMouse) {
            Vector2 mousePos = Input.mousePosition;
            input.aim = mousePos;
            // aim keeps screen coordinates, while aimWorld is the point on the plane at this
            // object's depth.
            mousePos = Helper.GetWorldPositionOnPlane(input.aim, transform.position.z);
            input.aimWorld = mousePos;
        }
    }

    public void UpdateLateVars() {
        // Move is derived from h with a 0.01 dead zone rather than read from a button; network
        // input calls this too, so remote Move follows the received axis.
        input.keys[(int)InputCode.Move] = Mathf.Abs(input.h) > 0.01f;
        // Rotating the aim by the negated rotation measures facing relative to the object's tilt;
        // equal x gives -1.
        direction = GetRotatedAimWorld().x > transform.position.x ? 1 : -1;
    }

    public Vector3 GetRotatedAimWorld() {
        return Maths.RotatePointAroundPivot(input.aimWorld, transform.position, -transform.rotation.eulerAngles);
    }

    public void Master_AssignPlayer(Player player) {
        if (!Net.IsServer) {
            return;
        }
        // Only the server sends; ushort.MaxValue encodes unassigning.
        NetworkRPC.Call(this, "RPC_AssignPlayer", player ? player.id : ushort.MaxValue);
    }

    [PunRPC]
    private void RPC_AssignPlayer(ushort playerId) {
        AssignPlayer(playerId != ushort.MaxValue ? Players.instance.GetPlayerByID(playerId) : null);
    }

    private void AssignPlayer(Player player) {
        // Reassigning the same player does nothing, so events fire only on a real change.
        if (player == this.player) {
            return;
        }
        if (this.player) {
            Unassigned.Invoke(this.player);
            EventAggregator.Publish(EventAggregator.Events.Unassign, new GlobalAssignPlayerEvent(this.gameObject, this.player, this.player.controlled));
            this.player.controlled = null;
        }
        this.player = player;
        if (player) {
            Assigned.Invoke(player);
            EventAggregator.Publish(EventAggregator.Events.Assign, new GlobalAssignPlayerEvent(this.gameObject, player, this));
            this.player.controlled = this;
        }
    }

    public ushort GetPlayerId() {
        if (player == null) {
            return ushort.MaxValue;
        }
        return player.id;
    }

    public void LockKeys(bool locked) {
        for (int i = 0; i < lockedInput.keys.Length; i++) {
            lockedInput.keys[i] = locked;
        }
    }

    public bool IsLocal() {
        return player && player.IsLocal();
    }

    public bool IsBot() {
        return player && player.IsBot();
    }

    public bool IsLocalAuthority() {
        // True for a local human player, or on the server for bots and unowned objects.
        return player && player.IsLocal() || ((player == null || player.IsBot()) && Net.IsServer);
    }


    #region Network

    public static bool HasSameSyncKeys(Controls controls, InputVars lastInput, InputCode[] syncKeys, float threshold = 0.01f) {
        // Each axis counts as unchanged only when it matches what was last sent: a positive value
        // needs the last value at least 1 - threshold, a negative one at most -1 + threshold, and
        // a near-zero value a near-zero last value.
        if (controls.input.h > threshold && lastInput.h < 1f - threshold) {
            return false;
        }
        if (controls.input.h < -threshold && lastInput.h > -1.0 + threshold) {
            return false;
        }
        if (Maths.IsNearlyEqual(controls.input.h, 0, threshold) && !Maths.IsNearlyEqual(lastInput.h, 0, threshold)) {
            return false;
        }
        if (controls.input.v > threshold && lastInput.v < 1f - threshold) {
            return false;
        }
        if (controls.input.v < -threshold && lastInput.v > -1.0 + threshold) {
            return false;
        }
        if (Maths.IsNearlyEqual(controls.input.v, 0, threshold) && !Maths.IsNearlyEqual(lastInput.v, 0, threshold)) {
            return false;
        }
        // Only keys listed in syncKeys are compared.
        foreach (InputCode key in syncKeys) {
            if (controls.input.keys[(int)key] != lastInput.keys[(int)key]) {
                return false;
            }
        }
        return true;
    }

    public static void TakeNetworkInput(BitPacker packer, Controls controls, InputCode[] syncKeys) {
        // Reads must follow SendNetworkInput's order: h, v, then the key byte.
        controls.prevInput.Clone(controls.input);
        controls.input.h = ReceiveDirection(packer);
        controls.input.v = ReceiveDirection(packer);
        UnpackKeys(controls.input, packer.ReadByte(), syncKeys);
        controls.UpdateLateVars();
    }

    static InputVars dummyInput;
    /// <summary>
    /// Reads an input block into a shared scratch snapshot, so the packer moves past it without
    /// touching any Controls.
    /// </summary>
    public static void TakeDummyNetworkInput(BitPacker packer, InputCode[] syncKeys) {
        if (dummyInput == null) {
            dummyInput = new InputVars();
        }
        StoreNetworkInput(packer, syncKeys, ref dummyInput);
    }

    public static void StoreNetworkInput(BitPacker packer, InputCode[] syncKeys, ref InputVars vars) {
        vars.h = ReceiveDirection(packer);
        vars.v = ReceiveDirection(packer);
        UnpackKeys(vars, packer.ReadByte(), syncKeys);
    }

    public static void SendNetworkInput(BitPacker packer, Controls controls, InputVars lastInput, InputCode[] syncKeys, float threshold = 0.01f) {
        SendDirection(packer, controls.input.h, threshold);
        SendDirection(packer, controls.input.v, threshold);
        packer.WriteByte(PackKeys(controls.input, syncKeys));

        // lastInput stores the raw axis values, not the quantised ones that were written.
        lastInput.h = controls.input.h;
        lastInput.v = controls.input.v;
        foreach (InputCode key in syncKeys) {
            lastInput.keys[(int)key] = controls.input.keys[(int)key];
        }
    }

    public static byte PackKeys(InputVars input, InputCode[] syncKeys) {
        byte keys = 0;
        // Bit i carries syncKeys[i]: with syncKeys {Jump, Fire1} and only Fire1 down, the byte is
        // 2. A byte has eight bits, so only the first eight sync keys can be carried.
        for (byte i = 0; i < syncKeys.Length; i++) {
            if (input.keys[(int)syncKeys[i]]) {
                keys |= (byte)(1 << i);
            }
        }
        return keys;
    }

    public static void UnpackKeys(InputVars input, byte keys, InputCode[] syncKeys) {
        for (byte i = 0; i < syncKeys.Length; i++) {
            input.keys[(int)syncKeys[i]] = (keys & (1 << i)) != 0;
        }
    }

    public static void SendDirection(BitPacker packer, float dir, float threshold) {
        // Axes are quantised to -1, 0 or 1, using one bit for zero and two otherwise; with
        // threshold 0.01, h = 0.3 arrives as 1 and h = 0.005 as 0.
        if (dir > threshold) {
            packer.WriteBool(true);
            packer.WriteBool(true);
        } else if (dir < -threshold) {
            packer.WriteBool(true);
            packer.WriteBool(false);
        } else {
            packer.WriteBool(false);
        }
    }

    public static float ReceiveDirection(BitPacker packer) {
        if (packer.ReadBool()) {
            return packer.ReadBool() ? 1 : -1;
        }
        return 0;
    }
    #endregion
}
