/*
 * Maps a value linearly between ranges: 5 in 0 to 10 becomes 50 in 0 to 100.
 */
using UnityEngine;

public static class Utils
{
    public static float Rescale(float old_min, float old_max, float new_min, float new_max, float old_value)
    {
        var oldi = old_max - old_min;
        var newi = new_max - new_min;
        return (((old_value - old_min) * newi) / oldi) + new_min;
    }
}
