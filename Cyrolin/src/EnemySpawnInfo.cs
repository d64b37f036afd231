using UnityEngine;

/// <summary>
/// This component only holds references and has no behaviour.
/// </summary>
public class EnemySpawnInfo : MonoBehaviour
{
	//literally just used for debug vs editor. 
	public string MobIdGenerated;
	public GameObject SpawnLocation;
	public GameObject MobSpawnerController;
}
