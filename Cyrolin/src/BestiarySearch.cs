using System;
using System.Collections.Generic;
using System.Text;
using Assets.SimpleLocalization;

// What the window's search box asks. A page matches by its name, in every
// installed language at once, and a monster also by the catalogue's own
// name for it. Caps and accents are ignored.
//
// A hit is one page: a material, a monster by its mobId, an item by its id,
// a place by its scene. Several names over one page are one line, not two.
public static class BestiarySearch
{
	public enum Kind
	{
		Materials,
		Monsters,
		Places,
		Items,
	}

	public sealed class Hit
	{
		public Kind Kind;
		public int MobId;
		public string Scene;
		public material.material_translation Material;
		public int ItemId;

		// A stable line identity, so the model keeps the selection across a
		// rebuild of the results.
		public string Id
		{
			get
			{
				// The prefix keeps a monster and an item with the same number apart, e.g.
				// "Monster/12" and "Item/12".
				switch (Kind)
				{
					case Kind.Monsters:
						return "Monster/" + MobId;
					case Kind.Items:
						return "Item/" + ItemId;
					case Kind.Places:
						return "Place/" + Scene;
					default:
						return "Material/" + (int)Material;
				}
			}
		}
	}

	// Every page the window can open that matches: materials, then items,
	// then monsters, then places.
	public static List<Hit> Run(BestiaryClientModel model, string query)
	{
		var hits = new List<Hit>();
		var needle = Fold(query);
		// Fold trims, so a query of only spaces finds nothing rather than everything.
		if (model == null || needle.Length == 0)
		{
			return hits;
		}

		foreach (var kind in MaterialPages(model))
		{
			if (AnyNameMatches(MaterialKey(kind), null, needle))
			{
				hits.Add(new Hit { Kind = Kind.Materials, Material = kind });
			}
		}
		foreach (var itemId in ItemPages(model))
		{
			if (AnyNameMatches(ItemKey(itemId), null, needle))
			{
				hits.Add(new Hit { Kind = Kind.Items, ItemId = itemId });
			}
		}
		foreach (var entry in model.Catalogue)
		{
			// An unrevealed monster never appears, even when its name matches.
			if (!model.IsRevealed(entry.MobId))
			{
				continue;
			}
			if (AnyNameMatches(MonsterKey(entry.MobId), entry.Name, needle))
			{
				hits.Add(MonsterHit(entry.MobId));
			}
		}

		// A place that matches counts only when some monster lives there,
		// and brings its revealed monsters along.
		foreach (var place in WorldMapDisplayNames.ByScene)
		{
			// Item1 is the localisation key and Item2 the fallback name.
			if (!AnyNameMatches(place.Value.Item1, place.Value.Item2, needle))
			{
				continue;
			}
			// MonstersOn counts unrevealed monsters as well, so a place can hit and bring no
			// monster lines.
			if (MonstersOn(model, place.Key).Count == 0)
			{
				continue;
			}
			hits.Add(new Hit { Kind = Kind.Places, Scene = place.Key });

			// A monster whose own name also hit is one line, not two.
			foreach (var entry in MonstersOn(model, place.Key))
			{
				if (model.IsRevealed(entry.MobId) && IndexOf(hits, entry.MobId) < 0)
				{
					hits.Add(MonsterHit(entry.MobId));
				}
			}
		}
		return hits;
	}

	// The catalogue entries found on a scene, in the model's own order.
	public static List<BestiaryCatalogueEntry> MonstersOn(
		BestiaryClientModel model, string scene)
	{
		var monsters = new List<BestiaryCatalogueEntry>();
		if (model == null || scene == null)
		{
			return monsters;
		}
		foreach (var entry in model.Catalogue)
		{
			// Array.IndexOf compares strings with Equals, so the scene must match exactly, case
			// included.
			if (entry.MapIds != null && Array.IndexOf(entry.MapIds, scene) >= 0)
			{
				monsters.Add(entry);
			}
		}
		return monsters;
	}

	// Every material that has a page: visible drops, gathering nodes,
	// smelting, tailoring, stock and draught results, alchemy extracts and
	// treasure materials, each once.
	public static List<material.material_translation> MaterialPages(BestiaryClientModel model)
	{
		var found = new List<material.material_translation>();
		if (model != null)
		{
			foreach (var entry in model.Catalogue)
			{
				var drops = entry.Drops;
				if (drops == null)
				{
					continue;
				}
				foreach (var drop in drops)
				{
					if (!drop.Hidden)
					{
						Note(found, drop.Material);
					}
				}
			}
		}
		foreach (var kind in GatheringNodeKinds.AllWithFibres)
		{
			if (kind.Id != 2)
			{
				Note(found, kind.Item);
			}
		}
		foreach (var recipe in craftingRecipesDatabase.SmeltRecipes)
		{
			Note(found, recipe.material_crafted_result);
		}
		foreach (var row in craftingRecipesDatabase.TailoringGrades)
		{
			Note(found, row.Item3);
		}
		foreach (var grade in craftingRecipesDatabase.StockRecipes(true))
		{
			Note(found, grade.Item2);
		}
		foreach (var grade in craftingRecipesDatabase.DraughtRecipes(true))
		{
			Note(found, grade.Item2);
		}
		// Tiers run from 1 and stop at the first invalid one, so a gap hides every tier above it.
		for (var tier = 1; AlchemyRules.ValidTier(tier); tier += 1)
		{
			Note(found, AlchemyRules.Extract(tier));
		}
		if (model != null)
		{
			foreach (var kind in model.TreasureMaterials())
			{
				Note(found, kind);
			}
		}
		return found;
	}

	// The items revealed monsters carry, each once.
	public static List<int> ItemPages(BestiaryClientModel model)
	{
		var items = new List<int>();
		var seen = new HashSet<int>();
		if (model == null)
		{
			return items;
		}
		foreach (var entry in model.Catalogue)
		{
			var ids = entry.ItemIds;
			if (ids == null || !model.IsRevealed(entry.MobId))
			{
				continue;
			}
			foreach (var itemId in ids)
			{
				// Ids of zero or below are skipped. The set drops duplicates while the list keeps
				// first-seen order.
				if (itemId > 0 && seen.Add(itemId))
				{
					items.Add(itemId);
				}
			}
		}
		return items;
	}

	public static string MonsterKey(int mobId) { return "mob.name." + mobId; }
	public static string ItemKey(int itemId) { return "item.name." + itemId; }
	public static string MaterialKey(material.material_translation kind) { return "material.name." + (int)kind; }

	// Every non-empty translation of the key across the installed
	// dictionaries, read in first if none is loaded yet.
	public static string[] NamesOf(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return Array.Empty<string>();
		}
		// The first lookup can trigger reading the dictionaries in.
		if (LocalizationManager.Dictionary.Count == 0)
		{
			LocalizationManager.Read(true);
		}
		var names = new List<string>(3);
		foreach (var dictionary in LocalizationManager.Dictionary.Values)
		{
			// Null dictionaries and empty translations are skipped, so they never match.
			if (dictionary != null && dictionary.TryGetValue(key, out var name)
				&& !string.IsNullOrEmpty(name))
			{
				names.Add(name);
			}
		}
		return names.ToArray();
	}

	// CAPS and the accents a player may or may not type. Lowered with the
	// invariant culture so a Turkish regional setting does not map 'i' to a
	// dotted capital and stop matching; the accents then fold to their bare
	// letters, which sorts both spellings into one.
	public static string Fold(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return string.Empty;
		}
		var builder = new StringBuilder(text.Length);
		// Lowered before Plain, so "ÉCLAIR  Noir " folds to "eclair noir".
		foreach (var c in text.ToLowerInvariant())
		{
			var folded = Plain(c);
			if (char.IsWhiteSpace(folded))
			{
				// One space between words and no leading one, so a query
				// typed with a trailing space still finds its monster.
				if (builder.Length > 0 && builder[builder.Length - 1] != ' ')
				{
					builder.Append(' ');
				}
				continue;
			}
			builder.Append(folded);
		}
		// Drops the one space the loop leaves after trailing whitespace.
		return builder.ToString().Trim();
	}

	public static bool Matches(string value, string foldedQuery)
	{
		// The query must already be folded; only the value is folded here, once per call.
		return value != null
			&& foldedQuery.Length > 0
			&& Fold(value).IndexOf(foldedQuery, StringComparison.Ordinal) >= 0;
	}

	// The fallback name first, then every translation of the key.
	private static bool AnyNameMatches(string key, string fallback, string needle)
	{
		// Materials and items pass no fallback, which never matches.
		if (Matches(fallback, needle))
		{
			return true;
		}
		foreach (var name in NamesOf(key))
		{
			if (Matches(name, needle))
			{
				return true;
			}
		}
		return false;
	}

	private static Hit MonsterHit(int mobId)
	{
		return new Hit { Kind = Kind.Monsters, MobId = mobId };
	}

	private static int IndexOf(List<Hit> hits, int mobId)
	{
		for (var i = 0; i < hits.Count; i += 1)
		{
			if (hits[i].Kind == Kind.Monsters && hits[i].MobId == mobId)
			{
				return i;
			}
		}
		return -1;
	}

	// The accented letters folded to their bare ones.
	private static char Plain(char c)
	{
		switch (c)
		{
			// Only these lower-case letters fold; any other accented character stays as typed.
			case 'à': case 'á': case 'â': case 'ã': case 'ä': case 'å': case 'ā': return 'a';
			case 'ç': return 'c';
			case 'è': case 'é': case 'ê': case 'ë': return 'e';
			case 'ì': case 'í': case 'î': case 'ï': return 'i';
			case 'ñ': return 'n';
			case 'ò': case 'ó': case 'ô': case 'õ': case 'ö': case 'ø': return 'o';
			case 'ù': case 'ú': case 'û': case 'ü': return 'u';
			case 'ý': case 'ÿ': return 'y';
			default: return c;
		}
	}

	private static void Note(List<material.material_translation> found, material.material_translation kind)
	{
		// A linear check that keeps the first-seen order.
		if (!found.Contains(kind))
		{
			found.Add(kind);
		}
	}
}
