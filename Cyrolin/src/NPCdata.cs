/*
 * Attaches a single integer identifier to a scene object as a component.
 */
using UnityEngine;


public class NPCdata : MonoBehaviour
{
    public int NPCID;
}
