/*
 * Holds an enemy's plate, HP-bar and animator references, and switches HP-bar and death-related
 * objects. Awake takes EnemyStats and EnemyAnimator from the same object and gives the animator
 * GameReferences' sprite manager, so GameReferences must be set in the inspector.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EnemySettings : MonoBehaviour
{

    public Image HPBar_image;
    public Transform Buff_transform;
    public Transform deBuff_transform;
    public TextMeshPro NamePlate;
    public GameObject CBTdialog_prefab;
    public GameObject[] InvisibleToggleObjects;
    public EnemyStats EnemyStats;
    public GameReferences GameReferences;
    public EnemyAnimator EnemyAnimator;
	public GameObject[] DisableOnDeath;
	public GameObject[] ToggleElementsOnHPChange;
	// The HP bar's Canvas, cached.
	Canvas _hpCanvas;

	//find inspector references
	void Awake()
    {
		this.EnemyStats = GetComponent<EnemyStats>();
		this.EnemyAnimator = GetComponent<EnemyAnimator>();
		//add a link:
		this.EnemyAnimator.spriteManager = GameReferences.SpriteManager;
	}

	public Canvas HPCanvas {
		get {
			// The canvas is looked up lazily and retried while null. Passing true finds it even
			// when inactive.
			if (_hpCanvas == null && HPBar_image != null)
				_hpCanvas = HPBar_image.GetComponentInParent<Canvas>(true);
			return _hpCanvas;
		}
	}

	public void toggleHPBar(bool toggle) {
		// Whole-canvas toggle.
		var canvas = HPCanvas;
		// The canvas and each listed object are written only when their state differs from the
		// requested one.
		if (canvas != null && canvas.enabled != toggle)
			canvas.enabled = toggle;
		for (int i = 0; i < ToggleElementsOnHPChange.Length; i++) {
			if (ToggleElementsOnHPChange[i].activeSelf != toggle) {
				ToggleElementsOnHPChange[i].SetActive(toggle);
			}
		}
	}

	public void DisbleElementsOnDeath()
	{

		// Objects are only deactivated here; nothing in this class turns them back on.
		for (int i = 0; i < DisableOnDeath.Length; i++)
		{


			DisableOnDeath[i].SetActive(false);
		}
	}

}
