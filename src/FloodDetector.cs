/*
 * Counts calls that arrive within cooldownTime of the previous call and reports flooding once the
 * count passes max. For example, with max 3 the fourth rapid call returns true.
 */
using UnityEngine;

public class FloodDetector
{
    private int occurences;
    private float lastTimeOccurence;

    public bool IsFlooding(int max, float cooldownTime)
    {
        if (Time.time - lastTimeOccurence > cooldownTime)
        {
            occurences = 0;
        }
        occurences++;
        lastTimeOccurence = Time.time;

        if (occurences > max)
        {
            return true;
        }

        return false;
    }

}
