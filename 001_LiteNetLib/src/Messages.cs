/*
 * Defines two ServerLink message types, each tagged with a fixed Operation code and payload
 * fields.
 */
using UnityEngine;
using LiteNetLib;

internal class HandshakeMessage : ServerLink.Message
{
    public readonly int Operation = 1;
public string Version;
}

internal class PollTimeMessage : ServerLink.Message
{
    public readonly int Operation = 2;
    public long ClientTime;
    public long SessionToken;
}
