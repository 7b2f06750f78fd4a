using UnityEngine;

/// <summary>
/// Shows the player's selected car under this object.
/// </summary>
public class VehicleView : MonoBehaviour
{
    private GameObject vehicle;

    void Start()
    {
        UpdateVehicle();
    }

    public void UpdateVehicle()
    {
        if (vehicle != null)
        {
            Destroy(vehicle);
        }

        VehicleData data = PlayerInfo.Instance.SelectedVehicle;
        CarBlueprint blueprint = PlayerInfo.Instance.SelectedBlueprint;
        vehicle = blueprint?.GenerateCar(data.Seed, data.Level, transform.position, transform.rotation, transform);

        // Shown, not driven: the 3D car's controller needs a race's camera and track.
        CarController3D controller = vehicle?.GetComponent<CarController3D>();
        if (controller != null)
        {
            controller.enabled = false;
        }
    }
}
