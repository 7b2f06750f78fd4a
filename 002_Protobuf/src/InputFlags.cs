/// <summary>
/// Control bits set by the on-screen buttons; the same bits as CarController3D.Control.
/// </summary>
public enum InputFlags : uint
{
    LANE_CHANGE = 16,
    NITROUS = 32
}
