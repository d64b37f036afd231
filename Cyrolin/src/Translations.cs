/*
 * A MonoBehaviour holding int-keyed enchant text dictionaries; Awake writes an empty string under
 * key 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Translations : MonoBehaviour {

	public Dictionary<int, string> enchantTranslations = new Dictionary<int, string>();
	public Dictionary<int, string> enchantDescriptions_penalties_translations = new Dictionary<int, string>();
	void Awake()
	{

		enchantTranslations[0] = "";

	}
}
