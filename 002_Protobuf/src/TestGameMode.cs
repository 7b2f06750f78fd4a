/*
 * Drives a test session. Once the network reports Connected, it requests a game session. On
 * joining, it spawns the local vehicle, moves the player to a free spawn point and points the main
 * camera at the local player. Both network handlers are removed on destroy.
 */
using UnityEngine;

public class TestGameMode : MonoBehaviour
{
    private void Start()
    {
        Network.OnConnectedToSession += ConnectedToSession;
        Network.ConnectionStatusChanged += ConnectionStatusChanged;
        // Called once with the current status so a connection that already exists also starts the
        // session search.
        ConnectionStatusChanged(Network.ConnectionStatus);

        Network.Scene.sessionReady += _ =>
        {
        };
    }

    private void OnDestroy()
    {
        Network.OnConnectedToSession -= ConnectedToSession;
        Network.ConnectionStatusChanged -= ConnectionStatusChanged;
    }

    private void ConnectedToSession(bool connected, byte[] players)
    {
        PlayerInfo.Instance.SpawnVehicle(Network.Scene.GetPlayerSpawnPosition(Network.playerId));
        Network.Scene.ResetPlayerToFreeSpawnPoint();
        Camera.main.GetComponent<CameraController>().target = Network.Scene.LocalPlayer;
    }

    private void ConnectionStatusChanged(Network.NetworkConnectionStatus status)
    {
        if (status == Network.NetworkConnectionStatus.Connected)
            Network.FindGameSession("TestGameMode", 2, "test");
    }
}
