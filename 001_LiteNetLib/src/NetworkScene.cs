using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

internal class CallWhenActive : MonoBehaviour {
    public delegate void Callback();

    public Callback callback;

    public void Awake() {
        if (callback != null) {
            callback();
        }
        Destroy(this);
    }
}

public class PlayerNetworkInfo {
    public int Ping;
    public uint LastReceivedFrame;
    public uint LocalEstimatedFrame;

    public float Latency; //Seconds between frames of transmission (Approximated RTT/2)
    public float AvgLatency;
    public float TimeAccum;

    public int LatencyDeltaFrames {
        get {
            return (int)(LocalEstimatedFrame - LastReceivedFrame);
        }
    }

    //Age of packets received
    public int EstimatedLastPacketAgeInFrames {
        get {
            return Mathf.RoundToInt(Latency / Time.fixedUnscaledDeltaTime) + LatencyDeltaFrames;
        }
    }

    public float EstimatedLastPacketAge {
        get {
            return Latency + LatencyDeltaFrames * Time.fixedUnscaledDeltaTime;
        }
    }
}
