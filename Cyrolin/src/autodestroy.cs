/*
 * Destroys its GameObject Time seconds after Start runs.
 */
using UnityEngine;

public class autodestroy : MonoBehaviour {

	public float Time;


	void Start ()
	{ 
		Destroy (gameObject, Time);
	}

}
