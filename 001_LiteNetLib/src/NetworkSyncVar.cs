/*
 * Declares a marker attribute that applies only to fields and carries no data.
 */
using UnityEngine;
using LiteNetLib;
using LiteNetLib.Utils;
using System;

[AttributeUsage(AttributeTargets.Field)]
public class NetworkSyncVar : System.Attribute
{
    public NetworkSyncVar()
    {
    }
}
