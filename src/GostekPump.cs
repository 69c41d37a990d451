/*
 * Keeps stun, roll and superman state in step across the network. SendPump writes stunned,
 * stunStyle, rolling and superman only when one of the three flags differs from what was last
 * sent, or when relay is set. ReceivePump always reads all four fields in that order and applies
 * only changes, and only on peers without local authority.
 */
using UnityEngine;
using ZionBandwidthOptimizer.BitPacking;

public class GostekPump : PumpObject {

    GostekMovement movement;

    bool sent_stunned, sent_rolling, sent_superman;

    protected override void Awake() {

        base.Awake();

        movement = GetComponent<GostekMovement>();

    }

    public override bool SendPump(BitPacker packer) {

        // A change of stunStyle alone does not trigger a send.
        if (!relay && sent_stunned == movement.v.stunned && sent_rolling == movement.v.rolling && sent_superman == movement.v.superman)
            return false;

        //PACKER
        packer.WriteBool(movement.v.stunned);
        packer.WriteByte((byte)movement.v.stunStyle);
        packer.WriteBool(movement.v.rolling);
        packer.WriteBool(movement.v.superman);

        sent_stunned = movement.v.stunned;
        sent_rolling = movement.v.rolling;
        sent_superman = movement.v.superman;

        return true;

    }

    public override void ReceivePump(BitPacker packer) {

        //PACKER
        bool stunned = packer.ReadBool();

        byte stunStyle = packer.ReadByte();

        bool rolling = packer.ReadBool();

        bool superman = packer.ReadBool();

        //Check if owner
        if (controls.IsLocalAuthority())
            return;

        if (stunned && !movement.v.stunned)
            movement.Stun((GostekMovement.StunStyle)stunStyle, 1.5f);

        if (!stunned && movement.v.stunned)
            movement.StunOff();

        if (rolling && !movement.v.rolling)
            movement.SetRoll(true, false);

        if (!rolling && movement.v.rolling)
            movement.SetRoll(false, false);

        if (superman && !movement.v.superman)
            movement.SetSuperman(true);

        if (!superman && movement.v.superman)
            movement.SetSuperman(false);

    }

}
