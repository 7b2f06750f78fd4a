/// <summary>
/// Formats a second count using its two largest units: seconds, minutes and seconds, hours and
/// minutes, or days and hours. For example, 3725 gives "1 h 2 min".
/// </summary>
public static class TimeUtils
{
    public static string FormatTimeLeft(int seconds)
    {
        if (seconds < 60)
        {
            return string.Format("{0} s", seconds);
        }
        else if (seconds < 3600)
        {            
            return string.Format("{0} min {1} s", seconds / 60, seconds % 60);
        }
        else if (seconds < 3600 * 24)
        {
            return string.Format("{0} h {1} min", seconds / 3600, (seconds % 3600) / 60);
        }
        else
        {
            return string.Format("{0} d {1} h", seconds / (3600 * 24), (seconds % (3600 * 24)) / 3600);
        }
    }
}
