using System;
using System.Globalization;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

/// <summary>
/// Component which controls a player, whose id corresponds to the owner of this object
/// We explicitly always synchronize the input, as this gives us less position updates
/// which means we seldom "break out" of the physics prediction, which may cause "skips"
/// </summary>
public class NetworkPlayer : NetworkComponent {
    //Put control bits here
    protected uint controls;
    /// <summary>
    /// remoteControls are bits still to be sent. localHandledCommands are bits consumed here since
    /// the last send.
    /// </summary>
    private uint remoteControls;
    private uint localHandledCommands;

    public NetworkPlayer() {
        // Sequenced reliable delivery keeps control bits from being dropped. The scene only sends
        // this component on its preferred channel.
        preferredNetworkChannel = DeliveryMethod.ReliableSequenced;
    }

    public override void Serialize(NetDataWriter writer) {
        //This is guaranteed to be sent on our little object to the recipient connection
        //or we'll know it, because our connection would break before it has time to matter!

        //Do not send commands to their origin
        NetworkUtils.PutBits(writer, remoteControls);
        // Bits handled locally stop being re-sent. Bits set but unhandled go out again. Example:
        // remote 0b101 with handled 0b001 leaves 0b100.
        remoteControls &= ~localHandledCommands;
        localHandledCommands = 0;
    }

    public override void Deserialize(NetDataReader reader, byte sender) {
        //This is guaranteed to be received on time for us to process things in LateUpdate()
        controls = NetworkUtils.GetBits(reader);
        if (allowOwnershipTransfer) {
            // Ownership moves to whoever sent the input.
            owner = sender;
        }
    }

    public virtual void Update() { }

    public byte PlayerId {
        get { return owner; }
    }

    public void SetControl<T>(T control, bool set) where T : struct, IConvertible {
        // Converts the enum through IConvertible, so its values must fit in a uint.
        SetControl(control.ToUInt32(CultureInfo.InvariantCulture.NumberFormat), set);
    }
    public void SetControl(uint control, bool set) {
        if (set) {
            controls |= control;
            remoteControls |= control;
        }
        else {
            controls &= ~control;
            remoteControls &= ~control;
        }
        // Clearing a bit also marks the component dirty, so the cleared state is sent too. A zero
        // control marks nothing.
        networkBitsDirty |= control;
    }
    public bool GetControl<T>(T control) where T : struct, IConvertible {
        return GetControl(control.ToUInt32(CultureInfo.InvariantCulture.NumberFormat));
    }
    public bool GetControl(uint control) {
        return (controls & control) != 0;
    }
    public bool HandleCommand<T>(T control) where T : struct, IConvertible {
        return HandleCommand(control.ToUInt32(CultureInfo.InvariantCulture.NumberFormat));
    }
    /// <summary>
    /// Consumes the command: reports whether it was set, then clears it locally so it is acted on
    /// once.
    /// </summary>
    public bool HandleCommand(uint control) {
        bool res = (controls & control) != 0;
        localHandledCommands |= control;
        controls &= ~control;
        return res;
    }
}
