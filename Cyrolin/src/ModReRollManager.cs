/*
 * Start and Update have empty bodies, so this component does nothing.
 */
using UnityEngine;

public class ModReRollManager : MonoBehaviour
{
    private void Start()
    {
    }

    private void Update()
    {
    }
}
