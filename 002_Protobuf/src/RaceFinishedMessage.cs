/*
 * Message carrying one player's race result, tagged with the RaceFinished operation code.
 */
using UnityEngine;

using static ServerLink;

class RaceFinishedMessage : Message
{
	public string PlayerId;
	public string[] Opponents;
	public int Position;

	public readonly int Operation = (int)GameOperation.RaceFinished;
}
