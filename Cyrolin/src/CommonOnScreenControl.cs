/*
 * Declares an empty MonoBehaviour component that has no fields or behaviour.
 */
using CnControls;
using UnityEngine;

#nullable enable

public class CommonOnScreenControl : MonoBehaviour
{
  
}
