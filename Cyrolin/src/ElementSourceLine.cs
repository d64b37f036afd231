using System;

/// <summary>
/// One line of the element sheet: what an item adds to an element's damage or, when resistance
/// is set, to its resistance.
/// </summary>
[Serializable]
public struct ElementSourceLine
{
    public int itemId;
    public ElementType element;
    public bool resistance;
    public float value;
}
