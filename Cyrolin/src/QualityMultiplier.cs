/*
 * Serializable pairing of a quality range, from Start to End, with its stat multiplier.
 */
using UnityEngine;

[System.Serializable]
public struct QualityMultiplier
{
    public int Start;
    public int End;
    public float StatMultiplier;

    public QualityMultiplier(int start, int end, float statMultiplier)
    {
        Start = start;
        End = end;
        StatMultiplier = statMultiplier;
    }
}
