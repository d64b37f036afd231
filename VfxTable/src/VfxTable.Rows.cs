/*
 * Builds the static visual-effect catalogue. Every row is a VfxDef literal giving a sprite sheet's
 * frame count, per-frame Ms, cell size, anchor, a PartMask byte, pooling numbers (Prewarm, Cap)
 * and a VfxPriority. Optional fields carry hold ranges, body flash or alpha keys, projectiles and
 * named Pieces. Rows are listed in ordinal Id order, and because '@' sorts before '_', piece rows
 * such as "en_spit@streak" come right after their parent and before "en_spit_hit". A second table,
 * PIECE_PARTS, maps "vfxId@piece" keys to a part byte. Where a piece also has its own row in ALL,
 * such as "en_beam@charge", "en_spit@streak" and "en_spores@ring", that byte equals the row's
 * PartMask: 4, 20 and 22.
 */
using System.Collections.Generic;

public static partial class VfxTable {
	/// <summary>
	/// C# runs a static constructor once, before the first access to any static member of VfxTable,
	/// so ALL and PIECE_PARTS are filled before any lookup can read them. Neither collection is
	/// checked here for consistency. An exception thrown in this block, such as the
	/// ArgumentException the Dictionary collection initializer raises on a duplicate key, surfaces
	/// as a TypeInitializationException and leaves the type unusable for the rest of the run.
	/// </summary>
	static VfxTable() {
		// The array initializer accepts duplicate Ids and unknown Impact names without complaint,
		// so nothing here enforces that ids are unique or that projectile Impact ids exist. In the
		// rows shown, each Impact string does name a row in this array, for example "en_lob_hit"
		// and "totem_volcano_impact". RowFlies has one entry per variant row: its length matches
		// Variants where Variants is set (en_bolt uses bool[12] with Variants = 12, totem_zap_arc
		// uses bool[42] with Variants = 42). Where Variants is not set it has one entry, except
		// "numbers", whose array is empty. Frame-indexed fields stay inside 0 to Frames - 1 in
		// these rows; for example fi_cast has Frames = 28 and HoldTo = 27.
		ALL = new VfxDef[] {
			new VfxDef {
				// Each row is an object initializer, so any field left out keeps its default. That
				// is why Atlas, Variants, HoldFrom/HoldTo, GroundCentre, LingerMs, TrailEveryMs,
				// BodyFlash, BodyAlpha, Projectile and Pieces appear only on the rows that need
				// them. am_bird gives no Variants and a one-entry RowFlies. Its anchor (7, 10)
				// lies inside its 15 by 21 cell, and Cap = 0 with Prewarm = 0 matches the other
				// ambience and hazard rows. As a worked figure, 4 frames at Ms = 90 add up to 360
				// ms per pass of the loop.
				Id = "am_bird", Family = "ambience", Frames = 4, Ms = 90, Loop = true, CellW = 15, CellH = 21, AnchorX = 7, AnchorY = 10, PartMask = 8, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low
			},
			new VfxDef {
				Id = "am_cloud", Family = "ambience", Frames = 1, Ms = 1000, Loop = true, CellW = 192, CellH = 192, AnchorX = 96, AnchorY = 96, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low
			},
			new VfxDef {
				Id = "am_leaf", Family = "ambience", Frames = 4, Ms = 110, Loop = true, CellW = 11, CellH = 11, AnchorX = 5, AnchorY = 5, PartMask = 8, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low, Variants = 2
			},
			new VfxDef {
				Id = "am_pollen", Family = "ambience", Frames = 3, Ms = 160, Loop = true, CellW = 7, CellH = 7, AnchorX = 3, AnchorY = 3, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low
			},
			new VfxDef {
				Id = "bx_abelot_brand_follow", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 12, Ms = 60, Loop = true, CellW = 112, CellH = 112, AnchorX = 56, AnchorY = 56, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_abelot_brand_lock", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 23, Ms = 70, Loop = false, CellW = 116, CellH = 116, AnchorX = 58, AnchorY = 58, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 3, HoldTo = 10
			},
			new VfxDef {
				Id = "bx_abelot_brand_pool", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 29, Ms = 90, Loop = false, CellW = 108, CellH = 134, AnchorX = 54, AnchorY = 80, PartMask = 23, ImpactFrame = 5, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 5, HoldTo = 20
			},
			new VfxDef {
				Id = "bx_abelot_fireball_fall", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 20, Ms = 55, Loop = false, CellW = 150, CellH = 250, AnchorX = 75, AnchorY = 190, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 6
			},
			new VfxDef {
				Id = "bx_abelot_slam_hit", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 13, Ms = 50, Loop = false, CellW = 152, CellH = 188, AnchorX = 76, AnchorY = 112, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_abelot_stone", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 44, Ms = 70, Loop = false, CellW = 104, CellH = 112, AnchorX = 52, AnchorY = 88, PartMask = 23, ImpactFrame = 4, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 14, HoldTo = 29
			},
			new VfxDef {
				Id = "bx_abelot_stone_heal", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 9, Ms = 50, Loop = false, CellW = 64, CellH = 72, AnchorX = 32, AnchorY = 60, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Projectile = new VfxProjectileDef() {Frames = 6, CellW = 40, CellH = 20, Speed = 0.2f, Radius = 150, Targets = 1, Launch = 3, Impact = "bx_abelot_stone_heal_hit", Caster = ""}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "fly", Frames = 6, Ms = 50, Loop = true, CellW = 40, CellH = 20, PivotX = 30, PivotY = 10, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "bx_abelot_stone_heal_hit", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 10, Ms = 50, Loop = false, CellW = 72, CellH = 96, AnchorX = 36, AnchorY = 84, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_abelot_ward_break", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 14, Ms = 50, Loop = false, CellW = 128, CellH = 156, AnchorX = 64, AnchorY = 108, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_abelot_ward_cast", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 36, Ms = 70, Loop = false, CellW = 128, CellH = 156, AnchorX = 64, AnchorY = 108, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 4
			},
			new VfxDef {
				Id = "bx_abelot_ward_shield", Family = "boss_fights", Atlas = "boss_fights_abelot", Frames = 20, Ms = 80, Loop = false, CellW = 128, CellH = 156, AnchorX = 64, AnchorY = 108, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 15
			},
			new VfxDef {
				Id = "bx_alainon_hurl", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 7, Ms = 50, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Projectile = new VfxProjectileDef() {Frames = 8, CellW = 72, CellH = 44, Speed = 0.3f, Radius = 150, Targets = 1, Launch = 1, Impact = "bx_alainon_hurl_hit", Caster = ""}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "fly", Frames = 8, Ms = 50, Loop = true, CellW = 72, CellH = 44, PivotX = 46, PivotY = 22, Rows = 1, HasLight = false}
				}
			},
			new VfxDef {
				Id = "bx_alainon_hurl_hit", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 14, Ms = 50, Loop = false, CellW = 112, CellH = 96, AnchorX = 56, AnchorY = 72, PartMask = 7, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_alainon_hurl_warn", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 21, Ms = 55, Loop = false, CellW = 324, CellH = 65, AnchorX = 12, AnchorY = 32, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 3, HoldTo = 10, GroundCentreX = 150, GroundCentreY = 0, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "tile", Frames = 8, Ms = 70, Loop = true, CellW = 32, CellH = 51, PivotX = 0, PivotY = 25, Rows = 1, HasLight = false}
				}
			},
			new VfxDef {
				Id = "bx_alainon_mark_hit", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 16, Ms = 50, Loop = false, CellW = 176, CellH = 270, AnchorX = 88, AnchorY = 185, PartMask = 7, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_alainon_mark_warn", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 28, Ms = 70, Loop = false, CellW = 166, CellH = 166, AnchorX = 83, AnchorY = 83, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 15
			},
			new VfxDef {
				Id = "bx_alainon_roar", Family = "boss_fights", Atlas = "boss_fights_alainon_roar", Frames = 14, Ms = 55, Loop = false, CellW = 266, CellH = 336, AnchorX = 133, AnchorY = 201, PartMask = 31, ImpactFrame = 6, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 4
			},
			new VfxDef {
				Id = "bx_alainon_storm", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 18, Ms = 50, Loop = false, CellW = 212, CellH = 252, AnchorX = 106, AnchorY = 146, PartMask = 7, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_alainon_sweep", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 10, Ms = 45, Loop = false, CellW = 224, CellH = 224, AnchorX = 112, AnchorY = 112, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 4
			},
			new VfxDef {
				Id = "bx_alainon_sweep_warn", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 19, Ms = 55, Loop = false, CellW = 224, CellH = 224, AnchorX = 112, AnchorY = 112, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 4, HoldFrom = 3, HoldTo = 8, GroundCentreX = 0, GroundCentreY = -50
			},
			new VfxDef {
				Id = "bx_alainon_volley_fall", Family = "boss_fights", Atlas = "boss_fights_alainon", Frames = 22, Ms = 55, Loop = false, CellW = 150, CellH = 250, AnchorX = 75, AnchorY = 190, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_answer_call", Family = "boss_fights", Atlas = "boss_fights_shared", Frames = 10, Ms = 55, Loop = false, CellW = 40, CellH = 48, AnchorX = 20, AnchorY = 44, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_brother_sigil_abelot", Family = "boss_fights", Atlas = "boss_fights_shared", Frames = 16, Ms = 60, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 11
			},
			new VfxDef {
				Id = "bx_brother_sigil_alainon", Family = "boss_fights", Atlas = "boss_fights_shared", Frames = 16, Ms = 60, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 11
			},
			new VfxDef {
				Id = "bx_brother_sigil_dalgak", Family = "boss_fights", Atlas = "boss_fights_shared", Frames = 16, Ms = 60, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 11
			},
			new VfxDef {
				Id = "bx_brother_sigil_tolgith", Family = "boss_fights", Atlas = "boss_fights_shared", Frames = 16, Ms = 60, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 11
			},
			new VfxDef {
				Id = "bx_call_for_help", Family = "boss_fights", Atlas = "boss_fights_shared", Frames = 14, Ms = 60, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 48, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "mark", Frames = 14, Ms = 60, Loop = false, CellW = 32, CellH = 48, PivotX = 16, PivotY = 44, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "bx_dalgak_cast", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 10, Ms = 60, Loop = false, CellW = 112, CellH = 112, AnchorX = 56, AnchorY = 100, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 4
			},
			new VfxDef {
				Id = "bx_dalgak_chain", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 20, Ms = 45, Loop = false, CellW = 390, CellH = 48, AnchorX = 14, AnchorY = 24, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 6
			},
			new VfxDef {
				Id = "bx_dalgak_chain_grab", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 14, Ms = 50, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 52, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dalgak_chain_warn", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 28, Ms = 70, Loop = false, CellW = 398, CellH = 50, AnchorX = 24, AnchorY = 25, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 6, HoldFrom = 4, HoldTo = 15, GroundCentreX = 50, GroundCentreY = 0
			},
			new VfxDef {
				Id = "bx_dalgak_pool", Family = "boss_fights", Atlas = "boss_fights_dalgak_pool", Frames = 30, Ms = 70, Loop = false, CellW = 162, CellH = 190, AnchorX = 81, AnchorY = 105, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 2, HoldFrom = 6, HoldTo = 21, SizesPx = new int[] {70, 75}
			},
			new VfxDef {
				Id = "bx_dalgak_pot_fly", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 8, Ms = 50, Loop = true, CellW = 72, CellH = 40, AnchorX = 50, AnchorY = 20, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dalgak_pot_hit", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 12, Ms = 55, Loop = false, CellW = 170, CellH = 220, AnchorX = 85, AnchorY = 130, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dalgak_rain", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 18, Ms = 50, Loop = false, CellW = 160, CellH = 275, AnchorX = 90, AnchorY = 210, PartMask = 31, ImpactFrame = 7, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dalgak_sky_pot", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 22, Ms = 50, Loop = false, CellW = 260, CellH = 445, AnchorX = 150, AnchorY = 350, PartMask = 31, ImpactFrame = 10, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dalgak_ward", Family = "boss_fights", Atlas = "boss_fights_dalgak_ward", Frames = 30, Ms = 70, Loop = false, CellW = 274, CellH = 310, AnchorX = 137, AnchorY = 169, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 6, HoldTo = 21, GroundCentreX = 0, GroundCentreY = -1
			},
			new VfxDef {
				Id = "bx_dalgak_ward_dampen", Family = "boss_fights", Atlas = "boss_fights_dalgak", Frames = 9, Ms = 50, Loop = false, CellW = 48, CellH = 56, AnchorX = 24, AnchorY = 44, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dohat_avenger_cry", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 14, Ms = 55, Loop = false, CellW = 312, CellH = 312, AnchorX = 156, AnchorY = 156, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dohat_call", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 16, Ms = 60, Loop = false, CellW = 200, CellH = 200, AnchorX = 100, AnchorY = 170, PartMask = 23, ImpactFrame = 2, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dohat_curse_hit", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 13, Ms = 55, Loop = false, CellW = 136, CellH = 120, AnchorX = 68, AnchorY = 88, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dohat_curse_warn", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 31, Ms = 70, Loop = false, CellW = 136, CellH = 136, AnchorX = 68, AnchorY = 68, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 15
			},
			new VfxDef {
				Id = "bx_dohat_guard_rise", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 25, Ms = 70, Loop = false, CellW = 96, CellH = 104, AnchorX = 48, AnchorY = 76, PartMask = 23, ImpactFrame = 15, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 3, HoldTo = 12
			},
			new VfxDef {
				Id = "bx_dohat_last_blast", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 15, Ms = 50, Loop = false, CellW = 296, CellH = 300, AnchorX = 148, AnchorY = 160, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dohat_last_glow", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 20, Ms = 70, Loop = false, CellW = 160, CellH = 150, AnchorX = 80, AnchorY = 130, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 15, GroundCentreX = 10, GroundCentreY = 0
			},
			new VfxDef {
				Id = "bx_dohat_naga_rage", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 18, Ms = 65, Loop = false, CellW = 72, CellH = 84, AnchorX = 36, AnchorY = 74, PartMask = 23, ImpactFrame = 2, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 3, HoldTo = 14
			},
			new VfxDef {
				Id = "bx_dohat_shield", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 32, Ms = 70, Loop = false, CellW = 164, CellH = 144, AnchorX = 72, AnchorY = 122, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 6, HoldTo = 21, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "link", Frames = 6, Ms = 70, Loop = true, CellW = 8, CellH = 6, PivotX = 0, PivotY = 3, Rows = 1, HasLight = false}
				}
			},
			new VfxDef {
				Id = "bx_dohat_smash_cast", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 10, Ms = 60, Loop = false, CellW = 40, CellH = 48, AnchorX = 20, AnchorY = 30, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_dohat_smash_hit", Family = "boss_fights", Atlas = "boss_fights_dohat", Frames = 13, Ms = 50, Loop = false, CellW = 176, CellH = 176, AnchorX = 88, AnchorY = 100, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_help_from_afar", Family = "boss_fights", Atlas = "boss_fights_shared", Frames = 26, Ms = 60, Loop = false, CellW = 256, CellH = 256, AnchorX = 180, AnchorY = 224, PartMask = 25, ImpactFrame = 13, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "omen", Frames = 16, Ms = 60, Loop = false, CellW = 112, CellH = 64, PivotX = 56, PivotY = 32, Rows = 1, HasLight = true},
					new VfxPieceDef {Name = "streak", Frames = 4, Ms = 50, Loop = true, CellW = 72, CellH = 72, PivotX = 36, PivotY = 36, Rows = 8, HasLight = true},
					new VfxPieceDef {Name = "arrive", Frames = 8, Ms = 50, Loop = false, CellW = 80, CellH = 64, PivotX = 40, PivotY = 40, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "bx_shaman_raise", Family = "boss_fights", Atlas = "boss_fights_shared", Frames = 20, Ms = 60, Loop = false, CellW = 96, CellH = 104, AnchorX = 48, AnchorY = 78, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "cast", Frames = 10, Ms = 60, Loop = false, CellW = 64, CellH = 80, PivotX = 32, PivotY = 72, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "bx_tolgith_aval", Family = "boss_fights", Atlas = "boss_fights_tolgith", Frames = 21, Ms = 50, Loop = false, CellW = 170, CellH = 330, AnchorX = 95, AnchorY = 264, PartMask = 31, ImpactFrame = 7, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_tolgith_rush_cast", Family = "boss_fights", Atlas = "boss_fights_tolgith", Frames = 12, Ms = 60, Loop = true, CellW = 112, CellH = 104, AnchorX = 56, AnchorY = 92, PartMask = 7, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 4
			},
			new VfxDef {
				Id = "bx_tolgith_rush_hit", Family = "boss_fights", Atlas = "boss_fights_tolgith", Frames = 11, Ms = 50, Loop = false, CellW = 112, CellH = 96, AnchorX = 56, AnchorY = 76, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(1, 0.75f), new VfxKey(2, 0.4f)}
			},
			new VfxDef {
				Id = "bx_tolgith_rush_trail", Family = "boss_fights", Atlas = "boss_fights_tolgith", Frames = 9, Ms = 55, Loop = false, CellW = 44, CellH = 36, AnchorX = 22, AnchorY = 28, PartMask = 5, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, TrailEveryMs = 70
			},
			new VfxDef {
				Id = "bx_tolgith_rush_warn", Family = "boss_fights", Atlas = "boss_fights_tolgith_rush_warn", Frames = 28, Ms = 70, Loop = false, CellW = 468, CellH = 70, AnchorX = 34, AnchorY = 35, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 6, HoldFrom = 4, HoldTo = 15, GroundCentreX = 76, GroundCentreY = 0
			},
			new VfxDef {
				Id = "bx_tolgith_sky_axe", Family = "boss_fights", Atlas = "boss_fights_tolgith", Frames = 25, Ms = 50, Loop = false, CellW = 214, CellH = 422, AnchorX = 121, AnchorY = 342, PartMask = 31, ImpactFrame = 9, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_tolgith_stomp", Family = "boss_fights", Atlas = "boss_fights_tolgith", Frames = 16, Ms = 50, Loop = false, CellW = 324, CellH = 370, AnchorX = 162, AnchorY = 206, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_tolgith_stomp_cast", Family = "boss_fights", Atlas = "boss_fights_tolgith", Frames = 14, Ms = 60, Loop = false, CellW = 128, CellH = 112, AnchorX = 64, AnchorY = 100, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 4
			},
			new VfxDef {
				Id = "bx_tolgith_storm", Family = "boss_fights", Atlas = "boss_fights_tolgith", Frames = 15, Ms = 50, Loop = false, CellW = 220, CellH = 260, AnchorX = 110, AnchorY = 150, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_utuxl_call_lizard", Family = "boss_fights", Atlas = "boss_fights_utuxl", Frames = 16, Ms = 55, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 70, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 2, BodyAlpha = new VfxKey[] {new VfxKey(0, 0f), new VfxKey(6, 0f), new VfxKey(7, 0.5f), new VfxKey(8, 1f)}
			},
			new VfxDef {
				Id = "bx_utuxl_hurl", Family = "boss_fights", Atlas = "boss_fights_utuxl", Frames = 36, Ms = 55, Loop = false, CellW = 340, CellH = 96, AnchorX = 28, AnchorY = 64, PartMask = 23, ImpactFrame = 4, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "tile", Frames = 12, Ms = 60, Loop = true, CellW = 32, CellH = 56, PivotX = 0, PivotY = 28, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "lift", Frames = 8, Ms = 50, Loop = false, CellW = 72, CellH = 80, PivotX = 36, PivotY = 62, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "fly", Frames = 8, Ms = 50, Loop = true, CellW = 56, CellH = 44, PivotX = 34, PivotY = 36, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 11, Ms = 50, Loop = false, CellW = 96, CellH = 88, PivotX = 48, PivotY = 62, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "bx_utuxl_quake_hit", Family = "boss_fights", Atlas = "boss_fights_utuxl", Frames = 15, Ms = 55, Loop = false, CellW = 248, CellH = 240, AnchorX = 124, AnchorY = 140, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_utuxl_quake_path", Family = "boss_fights", Atlas = "boss_fights_utuxl", Frames = 12, Ms = 60, Loop = true, CellW = 296, CellH = 96, AnchorX = 40, AnchorY = 56, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "tile", Frames = 12, Ms = 60, Loop = true, CellW = 32, CellH = 60, PivotX = 0, PivotY = 30, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "launch", Frames = 9, Ms = 50, Loop = false, CellW = 96, CellH = 64, PivotX = 48, PivotY = 44, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "bx_utuxl_sweep_warn", Family = "boss_fights", Atlas = "boss_fights_utuxl", Frames = 24, Ms = 60, Loop = false, CellW = 144, CellH = 144, AnchorX = 72, AnchorY = 72, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 4, HoldFrom = 0, HoldTo = 15
			},
			new VfxDef {
				Id = "bx_zhixhe_beam", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 12, Ms = 45, Loop = false, CellW = 291, CellH = 56, AnchorX = 8, AnchorY = 28, PartMask = 21, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_zhixhe_beam_warn", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 26, Ms = 70, Loop = false, CellW = 291, CellH = 48, AnchorX = 8, AnchorY = 24, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 13, GroundCentreX = 138, GroundCentreY = 0
			},
			new VfxDef {
				Id = "bx_zhixhe_brood_call", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 16, Ms = 60, Loop = false, CellW = 220, CellH = 170, AnchorX = 110, AnchorY = 130, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_zhixhe_brood_rise", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 24, Ms = 70, Loop = false, CellW = 80, CellH = 84, AnchorX = 40, AnchorY = 60, PartMask = 7, ImpactFrame = 13, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 3, HoldTo = 12
			},
			new VfxDef {
				Id = "bx_zhixhe_eat", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 16, Ms = 55, Loop = false, CellW = 160, CellH = 160, AnchorX = 80, AnchorY = 136, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_zhixhe_egg", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 12, Ms = 80, Loop = true, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 56, PartMask = 21, ImpactFrame = 0, RowFlies = new bool[] {false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 3
			},
			new VfxDef {
				Id = "bx_zhixhe_egg_hatch", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 14, Ms = 55, Loop = false, CellW = 104, CellH = 84, AnchorX = 52, AnchorY = 68, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, LingerMs = 2500
			},
			new VfxDef {
				Id = "bx_zhixhe_egg_pop", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 12, Ms = 55, Loop = false, CellW = 80, CellH = 72, AnchorX = 40, AnchorY = 60, PartMask = 21, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_zhixhe_egg_spawn", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 12, Ms = 60, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 56, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_zhixhe_pool", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 31, Ms = 80, Loop = false, CellW = 120, CellH = 104, AnchorX = 60, AnchorY = 58, PartMask = 21, ImpactFrame = 6, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 5, HoldTo = 16, GroundCentreX = 0, GroundCentreY = 2
			},
			new VfxDef {
				Id = "bx_zhixhe_spit_hit", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 12, Ms = 50, Loop = false, CellW = 128, CellH = 116, AnchorX = 64, AnchorY = 72, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_zhixhe_web_root", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 23, Ms = 70, Loop = false, CellW = 80, CellH = 64, AnchorX = 40, AnchorY = 48, PartMask = 7, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 5, HoldTo = 16, GroundCentreX = 0, GroundCentreY = -2
			},
			new VfxDef {
				Id = "bx_zhixhe_web_shot", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 4, Ms = 50, Loop = true, CellW = 32, CellH = 20, AnchorX = 20, AnchorY = 10, PartMask = 4, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "bx_zhixhe_web_warn", Family = "boss_fights", Atlas = "boss_fights_zhixhe", Frames = 26, Ms = 70, Loop = false, CellW = 108, CellH = 108, AnchorX = 54, AnchorY = 54, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 4, HoldTo = 15, GroundCentreX = 0, GroundCentreY = -1
			},
			new VfxDef {
				Id = "death", Family = "core", Frames = 16, Ms = 56, Loop = false, CellW = 96, CellH = 120, AnchorX = 48, AnchorY = 100, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "en_beam", Family = "enemy", Frames = 16, Ms = 45, Loop = false, CellW = 144, CellH = 88, AnchorX = 108, AnchorY = 70, PartMask = 0, ImpactFrame = 5, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 2, BodyFlash = new VfxKey[] {new VfxKey(5, 0.75f), new VfxKey(6, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "charge", Frames = 4, Ms = 50, Loop = false, CellW = 16, CellH = 16, PivotX = 8, PivotY = 8, Rows = 2, HasLight = false},
					new VfxPieceDef {Name = "beam", Frames = 4, Ms = 45, Loop = true, CellW = 8, CellH = 6, PivotX = 0, PivotY = 3, Rows = 2, HasLight = false},
					new VfxPieceDef {Name = "end", Frames = 5, Ms = 45, Loop = false, CellW = 24, CellH = 24, PivotX = 12, PivotY = 12, Rows = 2, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 6, Ms = 45, Loop = false, CellW = 32, CellH = 40, PivotX = 16, PivotY = 34, Rows = 2, HasLight = false}
				}
			},
			new VfxDef {
				Id = "en_beam@charge", Family = "enemy", Frames = 4, Ms = 50, Loop = false, CellW = 16, CellH = 16, AnchorX = 8, AnchorY = 8, PartMask = 4, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 2
			},
			new VfxDef {
				Id = "en_beam@end", Family = "enemy", Frames = 5, Ms = 45, Loop = false, CellW = 24, CellH = 24, AnchorX = 12, AnchorY = 12, PartMask = 4, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 2
			},
			new VfxDef {
				Id = "en_beam@hit", Family = "enemy", Frames = 6, Ms = 45, Loop = false, CellW = 32, CellH = 40, AnchorX = 16, AnchorY = 34, PartMask = 4, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Normal, Variants = 2, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "en_bolt", Family = "enemy", Frames = 6, Ms = 40, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[12], Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 12, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 28, CellH = 16, Speed = 0.2f, Radius = 130, Targets = 3, Launch = 0, Impact = "en_bolt_hit", Caster = ""}
			},
			new VfxDef {
				Id = "en_bolt_hit", Family = "enemy", Frames = 8, Ms = 45, Loop = false, CellW = 64, CellH = 72, AnchorX = 32, AnchorY = 62, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[12], Prewarm = 4, Cap = 48, Priority = VfxPriority.Normal, Variants = 12, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "en_boss_pulse", Family = "enemy", Frames = 12, Ms = 55, Loop = false, CellW = 160, CellH = 152, AnchorX = 80, AnchorY = 124, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 2
			},
			new VfxDef {
				Id = "en_breath", Family = "enemy", Frames = 9, Ms = 45, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 48, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[24], Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 24, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 20, CellH = 14, Speed = 0.2f, Radius = 130, Targets = 1, Launch = 0, Impact = "en_bolt_hit", Caster = ""}
			},
			new VfxDef {
				Id = "en_cleave", Family = "enemy", Frames = 8, Ms = 45, Loop = false, CellW = 112, CellH = 96, AnchorX = 56, AnchorY = 48, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[20], Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 20
			},
			new VfxDef {
				Id = "en_drip", Family = "enemy", Frames = 16, Ms = 83, Loop = true, CellW = 72, CellH = 72, AnchorX = 36, AnchorY = 65, PartMask = 4, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.Low, Variants = 4
			},
			new VfxDef {
				Id = "en_eruption", Family = "enemy", Frames = 12, Ms = 50, Loop = false, CellW = 64, CellH = 80, AnchorX = 32, AnchorY = 66, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false, false, false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 7, BodyFlash = new VfxKey[] {new VfxKey(1, 0.75f), new VfxKey(2, 0.4f)}
			},
			new VfxDef {
				Id = "en_idle_glow", Family = "enemy", Frames = 24, Ms = 83, Loop = true, CellW = 128, CellH = 112, AnchorX = 64, AnchorY = 100, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[20], Prewarm = 0, Cap = 16, Priority = VfxPriority.Low, Variants = 20
			},
			new VfxDef {
				Id = "en_ink", Family = "enemy", Frames = 10, Ms = 55, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 52, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "en_lob", Family = "enemy", Frames = 6, Ms = 40, Loop = false, CellW = 40, CellH = 40, AnchorX = 20, AnchorY = 20, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 6, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 28, CellH = 16, Speed = 0.2f, Radius = 130, Targets = 3, Launch = 0, Impact = "en_lob_hit", Caster = ""}
			},
			new VfxDef {
				Id = "en_lob_hit", Family = "enemy", Frames = 8, Ms = 45, Loop = false, CellW = 64, CellH = 72, AnchorX = 32, AnchorY = 62, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Normal, Variants = 6, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "en_reflect_ward", Family = "enemy", Frames = 16, Ms = 60, Loop = false, CellW = 112, CellH = 120, AnchorX = 56, AnchorY = 96, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 2, HoldFrom = 4, HoldTo = 11
			},
			new VfxDef {
				Id = "en_roar", Family = "enemy", Frames = 10, Ms = 55, Loop = false, CellW = 128, CellH = 128, AnchorX = 64, AnchorY = 64, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 2, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "ring", Frames = 10, Ms = 55, Loop = false, CellW = 112, CellH = 112, PivotX = 56, PivotY = 56, Rows = 1, HasLight = false}
				}
			},
			new VfxDef {
				Id = "en_slam", Family = "enemy", Frames = 11, Ms = 50, Loop = false, CellW = 144, CellH = 112, AnchorX = 72, AnchorY = 84, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 6
			},
			new VfxDef {
				Id = "en_spit", Family = "enemy", Frames = 6, Ms = 40, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[12], Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 12, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 20, CellH = 12, Speed = 0.2f, Radius = 130, Targets = 3, Launch = 0, Impact = "en_spit_hit", Caster = ""}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "streak", Frames = 4, Ms = 50, Loop = false, CellW = 24, CellH = 24, PivotX = 12, PivotY = 12, Rows = 6, HasLight = true}
				}
			},
			new VfxDef {
				Id = "en_spit@streak", Family = "enemy", Frames = 4, Ms = 50, Loop = false, CellW = 24, CellH = 24, AnchorX = 12, AnchorY = 12, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 6
			},
			new VfxDef {
				Id = "en_spit_hit", Family = "enemy", Frames = 9, Ms = 45, Loop = false, CellW = 64, CellH = 72, AnchorX = 32, AnchorY = 62, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[12], Prewarm = 4, Cap = 48, Priority = VfxPriority.Normal, Variants = 12, LingerMs = 300, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "en_spores", Family = "enemy", Frames = 6, Ms = 50, Loop = false, CellW = 40, CellH = 40, AnchorX = 20, AnchorY = 30, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 6, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 24, CellH = 16, Speed = 0.2f, Radius = 130, Targets = 3, Launch = 0, Impact = "en_spores_hit", Caster = ""}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "ring", Frames = 10, Ms = 60, Loop = false, CellW = 72, CellH = 48, PivotX = 36, PivotY = 32, Rows = 6, HasLight = true}
				}
			},
			new VfxDef {
				Id = "en_spores@ring", Family = "enemy", Frames = 10, Ms = 60, Loop = false, CellW = 72, CellH = 48, AnchorX = 36, AnchorY = 32, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 6
			},
			new VfxDef {
				Id = "en_spores_hit", Family = "enemy", Frames = 7, Ms = 50, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Normal, Variants = 6, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "en_step_puff", Family = "enemy", Frames = 9, Ms = 50, Loop = false, CellW = 32, CellH = 24, AnchorX = 16, AnchorY = 17, PartMask = 5, ImpactFrame = 0, RowFlies = new bool[] {false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.Low, Variants = 3
			},
			new VfxDef {
				Id = "en_strike", Family = "enemy", Frames = 9, Ms = 40, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 84, PartMask = 30, ImpactFrame = 1, RowFlies = new bool[] {false, false, false, false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Normal, Variants = 7, BodyFlash = new VfxKey[] {new VfxKey(1, 0.75f), new VfxKey(2, 0.4f)}
			},
			new VfxDef {
				Id = "fi_cast", Family = "fishing", Frames = 28, Ms = 50, Loop = false, CellW = 144, CellH = 128, AnchorX = 72, AnchorY = 84, PartMask = 23, ImpactFrame = 6, RowFlies = new bool[] {false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 4, HoldFrom = 12, HoldTo = 27, GroundCentreX = -14, GroundCentreY = -34
			},
			new VfxDef {
				Id = "fi_end", Family = "fishing", Frames = 24, Ms = 50, Loop = false, CellW = 144, CellH = 128, AnchorX = 72, AnchorY = 84, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 8
			},
			new VfxDef {
				Id = "fi_reel", Family = "fishing", Frames = 8, Ms = 50, Loop = true, CellW = 144, CellH = 128, AnchorX = 72, AnchorY = 84, PartMask = 7, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 4
			},
			new VfxDef {
				Id = "fi_spot", Family = "fishing", Frames = 24, Ms = 90, Loop = true, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 16, PartMask = 21, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "fl_body", Family = "core", Frames = 8, Ms = 60, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 28, PartMask = 5, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 15000
			},
			new VfxDef {
				Id = "floor_blood", Family = "core", Frames = 6, Ms = 50, Loop = false, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 10, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 5000, TrailEveryMs = 900
			},
			new VfxDef {
				Id = "floor_blood_trail", Family = "core", Frames = 6, Ms = 50, Loop = false, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 10, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 5000, TrailEveryMs = 220
			},
			new VfxDef {
				Id = "floor_bone", Family = "core", Frames = 6, Ms = 50, Loop = false, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 10, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 5000, TrailEveryMs = 900
			},
			new VfxDef {
				Id = "floor_ecto", Family = "core", Frames = 7, Ms = 60, Loop = false, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 10, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 5000, TrailEveryMs = 900
			},
			new VfxDef {
				Id = "floor_goo", Family = "core", Frames = 6, Ms = 50, Loop = false, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 10, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 5000, TrailEveryMs = 900
			},
			new VfxDef {
				Id = "floor_ichor", Family = "core", Frames = 6, Ms = 50, Loop = false, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 10, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 5000, TrailEveryMs = 900
			},
			new VfxDef {
				Id = "floor_rubble", Family = "core", Frames = 6, Ms = 50, Loop = false, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 10, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 5000, TrailEveryMs = 900
			},
			new VfxDef {
				Id = "floor_sap", Family = "core", Frames = 6, Ms = 50, Loop = false, CellW = 48, CellH = 32, AnchorX = 24, AnchorY = 10, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false}, Prewarm = 4, Cap = 48, Priority = VfxPriority.Low, Variants = 4, LingerMs = 5000, TrailEveryMs = 900
			},
			new VfxDef {
				Id = "gr_burst_blood", Family = "boss", Frames = 12, Ms = 50, Loop = false, CellW = 120, CellH = 176, AnchorX = 60, AnchorY = 116, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false, false, false}, Prewarm = 2, Cap = 32, Priority = VfxPriority.High, Variants = 3, SizesPx = new int[] {50, 40, 25}
			},
			new VfxDef {
				Id = "gr_burst_fire", Family = "boss", Frames = 12, Ms = 55, Loop = false, CellW = 120, CellH = 176, AnchorX = 60, AnchorY = 116, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false, false, false}, Prewarm = 2, Cap = 32, Priority = VfxPriority.High, Variants = 3, SizesPx = new int[] {50, 40, 25}
			},
			new VfxDef {
				Id = "gr_burst_spark", Family = "boss", Frames = 9, Ms = 50, Loop = false, CellW = 120, CellH = 176, AnchorX = 60, AnchorY = 116, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false, false, false}, Prewarm = 2, Cap = 32, Priority = VfxPriority.High, Variants = 3, SizesPx = new int[] {50, 40, 25}
			},
			new VfxDef {
				Id = "gr_burst_thunder", Family = "boss", Frames = 8, Ms = 50, Loop = false, CellW = 120, CellH = 176, AnchorX = 60, AnchorY = 116, PartMask = 23, ImpactFrame = 3, RowFlies = new bool[] {false, false, false}, Prewarm = 2, Cap = 32, Priority = VfxPriority.High, Variants = 3, SizesPx = new int[] {50, 40, 25}
			},
			new VfxDef {
				Id = "gr_fences", Family = "boss", Frames = 12, Ms = 75, Loop = true, CellW = 192, CellH = 200, AnchorX = 96, AnchorY = 150, PartMask = 0, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 2, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "tile", Frames = 12, Ms = 75, Loop = true, CellW = 32, CellH = 52, PivotX = 16, PivotY = 44, Rows = 2, HasLight = false}
				}
			},
			new VfxDef {
				Id = "gr_instance_death", Family = "boss", Frames = 32, Ms = 50, Loop = false, CellW = 80, CellH = 112, AnchorX = 40, AnchorY = 76, PartMask = 23, ImpactFrame = 21, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "gr_ricochet", Family = "boss", Frames = 16, Ms = 50, Loop = false, CellW = 192, CellH = 120, AnchorX = 88, AnchorY = 108, PartMask = 19, ImpactFrame = 2, RowFlies = new bool[] {false, false, false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 3, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "fly", Frames = 8, Ms = 50, Loop = true, CellW = 84, CellH = 48, PivotX = 56, PivotY = 24, Rows = 3, HasLight = true}
				}
			},
			new VfxDef {
				Id = "gr_warning", Family = "boss", Frames = 28, Ms = 70, Loop = false, CellW = 112, CellH = 112, AnchorX = 56, AnchorY = 56, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false, false, false}, Prewarm = 2, Cap = 32, Priority = VfxPriority.High, Variants = 3, HoldFrom = 4, HoldTo = 15, SizesPx = new int[] {50, 40, 25}
			},
			new VfxDef {
				Id = "hit_block", Family = "core", Frames = 8, Ms = 50, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 84, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 6, Cap = 64, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "hit_blood", Family = "core", Frames = 9, Ms = 40, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 84, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 6, Cap = 64, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "hit_crit", Family = "core", Frames = 9, Ms = 40, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 84, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 6, Cap = 64, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(0, 0.9f), new VfxKey(1, 0.6f), new VfxKey(2, 0.3f)}
			},
			new VfxDef {
				Id = "hit_magic", Family = "core", Frames = 9, Ms = 40, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 84, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 6, Cap = 64, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "hit_physical", Family = "core", Frames = 9, Ms = 40, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 84, PartMask = 28, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 6, Cap = 64, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "hz_blood_strike", Family = "hazard", Frames = 32, Ms = 60, Loop = false, CellW = 80, CellH = 104, AnchorX = 40, AnchorY = 82, PartMask = 0, ImpactFrame = 19, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(19, 0.75f), new VfxKey(20, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn", Frames = 18, Ms = 60, Loop = false, CellW = 80, CellH = 104, PivotX = 40, PivotY = 82, Rows = 1, HasLight = true},
					new VfxPieceDef {Name = "strike", Frames = 14, Ms = 60, Loop = false, CellW = 80, CellH = 104, PivotX = 40, PivotY = 82, Rows = 1, HasLight = true},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 50, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "hz_bolt", Family = "hazard", Frames = 27, Ms = 70, Loop = false, CellW = 124, CellH = 72, AnchorX = 92, AnchorY = 56, PartMask = 0, ImpactFrame = 21, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, Variants = 5, BodyFlash = new VfxKey[] {new VfxKey(21, 0.75f), new VfxKey(22, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn_dot", Frames = 2, Ms = 70, Loop = false, CellW = 6, CellH = 4, PivotX = 3, PivotY = 2, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "target", Frames = 8, Ms = 70, Loop = false, CellW = 26, CellH = 26, PivotX = 13, PivotY = 13, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "charge", Frames = 8, Ms = 70, Loop = false, CellW = 20, CellH = 20, PivotX = 10, PivotY = 10, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "shadow", Frames = 1, Ms = 70, Loop = false, CellW = 9, CellH = 5, PivotX = 4, PivotY = 2, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "bolt", Frames = 4, Ms = 70, Loop = true, CellW = 36, CellH = 24, PivotX = 24, PivotY = 12, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 6, Ms = 70, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 5, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_chaos_blast", Family = "hazard", Frames = 32, Ms = 60, Loop = false, CellW = 80, CellH = 72, AnchorX = 40, AnchorY = 48, PartMask = 0, ImpactFrame = 19, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(19, 0.75f), new VfxKey(20, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn", Frames = 18, Ms = 60, Loop = false, CellW = 80, CellH = 72, PivotX = 40, PivotY = 48, Rows = 1, HasLight = true},
					new VfxPieceDef {Name = "strike", Frames = 14, Ms = 60, Loop = false, CellW = 80, CellH = 72, PivotX = 40, PivotY = 48, Rows = 1, HasLight = true},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 50, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "hz_chaser", Family = "hazard", Frames = 32, Ms = 60, Loop = false, CellW = 140, CellH = 84, AnchorX = 104, AnchorY = 64, PartMask = 0, ImpactFrame = 23, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, Variants = 5, BodyFlash = new VfxKey[] {new VfxKey(23, 0.7f), new VfxKey(24, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "core", Frames = 12, Ms = 75, Loop = true, CellW = 32, CellH = 36, PivotX = 16, PivotY = 31, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "warn", Frames = 12, Ms = 75, Loop = true, CellW = 28, CellH = 28, PivotX = 14, PivotY = 14, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 45, Loop = false, CellW = 40, CellH = 40, PivotX = 20, PivotY = 20, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "end", Frames = 7, Ms = 60, Loop = false, CellW = 32, CellH = 36, PivotX = 16, PivotY = 31, Rows = 5, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_death_burst", Family = "hazard", Frames = 36, Ms = 60, Loop = false, CellW = 120, CellH = 96, AnchorX = 46, AnchorY = 62, PartMask = 0, ImpactFrame = 23, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, Variants = 5, BodyFlash = new VfxKey[] {new VfxKey(23, 0.75f), new VfxKey(24, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn", Frames = 22, Ms = 60, Loop = false, CellW = 120, CellH = 96, PivotX = 60, PivotY = 62, Rows = 5, HasLight = true},
					new VfxPieceDef {Name = "strike", Frames = 14, Ms = 60, Loop = false, CellW = 120, CellH = 96, PivotX = 60, PivotY = 62, Rows = 5, HasLight = true},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 50, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 5, HasLight = true}
				}
			},
			new VfxDef {
				Id = "hz_eruption", Family = "hazard", Frames = 22, Ms = 80, Loop = false, CellW = 80, CellH = 72, AnchorX = 40, AnchorY = 50, PartMask = 0, ImpactFrame = 13, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(13, 0.75f), new VfxKey(14, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn", Frames = 12, Ms = 80, Loop = false, CellW = 80, CellH = 72, PivotX = 40, PivotY = 50, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "strike", Frames = 10, Ms = 80, Loop = false, CellW = 80, CellH = 72, PivotX = 40, PivotY = 50, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 6, Ms = 80, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 1, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_homing", Family = "hazard", Frames = 28, Ms = 70, Loop = false, CellW = 124, CellH = 72, AnchorX = 92, AnchorY = 56, PartMask = 0, ImpactFrame = 22, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, Variants = 5, BodyFlash = new VfxKey[] {new VfxKey(22, 0.75f), new VfxKey(23, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn_dot", Frames = 2, Ms = 70, Loop = false, CellW = 6, CellH = 4, PivotX = 3, PivotY = 2, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "target", Frames = 8, Ms = 70, Loop = false, CellW = 26, CellH = 26, PivotX = 13, PivotY = 13, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "charge", Frames = 8, Ms = 70, Loop = false, CellW = 20, CellH = 20, PivotX = 10, PivotY = 10, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "shadow", Frames = 1, Ms = 70, Loop = false, CellW = 9, CellH = 5, PivotX = 4, PivotY = 2, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "homing", Frames = 4, Ms = 70, Loop = true, CellW = 24, CellH = 24, PivotX = 12, PivotY = 12, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 6, Ms = 70, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "trail", Frames = 4, Ms = 70, Loop = false, CellW = 8, CellH = 8, PivotX = 4, PivotY = 4, Rows = 5, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_ice_line", Family = "hazard", Frames = 22, Ms = 80, Loop = false, CellW = 144, CellH = 64, AnchorX = 72, AnchorY = 48, PartMask = 0, ImpactFrame = 14, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(14, 0.75f), new VfxKey(15, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn", Frames = 12, Ms = 80, Loop = false, CellW = 144, CellH = 20, PivotX = 72, PivotY = 10, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "spike", Frames = 7, Ms = 80, Loop = false, CellW = 16, CellH = 24, PivotX = 8, PivotY = 21, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 6, Ms = 80, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 1, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_lava_pool", Family = "hazard", Frames = 31, Ms = 70, Loop = false, CellW = 64, CellH = 36, AnchorX = 32, AnchorY = 18, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, HoldFrom = 6, HoldTo = 21, GroundCentreX = 0, GroundCentreY = 2, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "pool", Frames = 31, Ms = 70, Loop = false, CellW = 64, CellH = 36, PivotX = 32, PivotY = 18, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "hz_linked", Family = "hazard", Frames = 34, Ms = 60, Loop = false, CellW = 150, CellH = 140, AnchorX = 75, AnchorY = 100, PartMask = 0, ImpactFrame = 21, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, Variants = 5, BodyFlash = new VfxKey[] {new VfxKey(21, 0.7f), new VfxKey(22, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "core", Frames = 12, Ms = 75, Loop = true, CellW = 24, CellH = 24, PivotX = 12, PivotY = 12, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "beam", Frames = 8, Ms = 60, Loop = true, CellW = 16, CellH = 11, PivotX = 0, PivotY = 5, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "warn", Frames = 8, Ms = 70, Loop = true, CellW = 16, CellH = 3, PivotX = 0, PivotY = 1, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 45, Loop = false, CellW = 40, CellH = 40, PivotX = 20, PivotY = 20, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "end", Frames = 7, Ms = 60, Loop = false, CellW = 24, CellH = 24, PivotX = 12, PivotY = 12, Rows = 5, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_poison_cone", Family = "hazard", Frames = 35, Ms = 60, Loop = false, CellW = 124, CellH = 112, AnchorX = 75, AnchorY = 66, PartMask = 0, ImpactFrame = 21, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(21, 0.75f), new VfxKey(22, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn", Frames = 18, Ms = 60, Loop = false, CellW = 100, CellH = 86, PivotX = 6, PivotY = 43, Rows = 1, HasLight = true},
					new VfxPieceDef {Name = "puff", Frames = 10, Ms = 70, Loop = false, CellW = 20, CellH = 20, PivotX = 10, PivotY = 17, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 50, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 1, HasLight = true}
				}
			},
			new VfxDef {
				Id = "hz_ricochet", Family = "hazard", Frames = 31, Ms = 70, Loop = false, CellW = 124, CellH = 72, AnchorX = 92, AnchorY = 56, PartMask = 0, ImpactFrame = 25, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, Variants = 5, BodyFlash = new VfxKey[] {new VfxKey(25, 0.75f), new VfxKey(26, 0.4f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "warn_dot", Frames = 2, Ms = 70, Loop = false, CellW = 6, CellH = 4, PivotX = 3, PivotY = 2, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "target", Frames = 8, Ms = 70, Loop = false, CellW = 26, CellH = 26, PivotX = 13, PivotY = 13, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "charge", Frames = 8, Ms = 70, Loop = false, CellW = 20, CellH = 20, PivotX = 10, PivotY = 10, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "shadow", Frames = 1, Ms = 70, Loop = false, CellW = 9, CellH = 5, PivotX = 4, PivotY = 2, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "spinner", Frames = 4, Ms = 70, Loop = true, CellW = 24, CellH = 24, PivotX = 12, PivotY = 12, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 6, Ms = 70, Loop = false, CellW = 48, CellH = 48, PivotX = 24, PivotY = 40, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "bounce", Frames = 4, Ms = 70, Loop = false, CellW = 28, CellH = 28, PivotX = 14, PivotY = 14, Rows = 5, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_soul_tether", Family = "hazard", Frames = 38, Ms = 60, Loop = false, CellW = 200, CellH = 192, AnchorX = 150, AnchorY = 108, PartMask = 0, ImpactFrame = 12, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(12, 0.5f), new VfxKey(28, 0.5f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "core", Frames = 12, Ms = 75, Loop = true, CellW = 32, CellH = 40, PivotX = 16, PivotY = 34, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "beam", Frames = 8, Ms = 60, Loop = true, CellW = 16, CellH = 9, PivotX = 0, PivotY = 4, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "warn", Frames = 12, Ms = 75, Loop = true, CellW = 28, CellH = 28, PivotX = 14, PivotY = 14, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 45, Loop = false, CellW = 32, CellH = 32, PivotX = 16, PivotY = 16, Rows = 1, HasLight = false},
					new VfxPieceDef {Name = "end", Frames = 6, Ms = 60, Loop = false, CellW = 32, CellH = 40, PivotX = 16, PivotY = 34, Rows = 1, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_stacks", Family = "hazard", Frames = 16, Ms = 75, Loop = true, CellW = 48, CellH = 56, AnchorX = 24, AnchorY = 48, PartMask = 4, ImpactFrame = 0, RowFlies = new bool[] {false, false, false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal, Variants = 3, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "stack", Frames = 16, Ms = 75, Loop = true, CellW = 48, CellH = 56, PivotX = 24, PivotY = 48, Rows = 9, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_storm_chaser", Family = "hazard", Frames = 36, Ms = 60, Loop = false, CellW = 200, CellH = 136, AnchorX = 150, AnchorY = 108, PartMask = 0, ImpactFrame = 26, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, Variants = 5, BodyFlash = new VfxKey[] {new VfxKey(26, 0.8f), new VfxKey(27, 0.5f), new VfxKey(28, 0.3f)}, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "core", Frames = 12, Ms = 75, Loop = true, CellW = 64, CellH = 84, PivotX = 32, PivotY = 58, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "warn", Frames = 12, Ms = 80, Loop = true, CellW = 58, CellH = 58, PivotX = 29, PivotY = 29, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 45, Loop = false, CellW = 48, CellH = 84, PivotX = 24, PivotY = 76, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "end", Frames = 8, Ms = 70, Loop = false, CellW = 64, CellH = 84, PivotX = 32, PivotY = 58, Rows = 5, HasLight = false}
				}
			},
			new VfxDef {
				Id = "hz_triangle", Family = "hazard", Frames = 34, Ms = 60, Loop = false, CellW = 130, CellH = 124, AnchorX = 65, AnchorY = 86, PartMask = 0, ImpactFrame = 2, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.High, Variants = 5, Pieces = new VfxPieceDef[] {
					new VfxPieceDef {Name = "core", Frames = 12, Ms = 75, Loop = true, CellW = 24, CellH = 24, PivotX = 12, PivotY = 12, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "beam", Frames = 8, Ms = 60, Loop = true, CellW = 16, CellH = 11, PivotX = 0, PivotY = 5, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "warn", Frames = 8, Ms = 70, Loop = true, CellW = 16, CellH = 3, PivotX = 0, PivotY = 1, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "hit", Frames = 8, Ms = 45, Loop = false, CellW = 40, CellH = 40, PivotX = 20, PivotY = 20, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "end", Frames = 7, Ms = 60, Loop = false, CellW = 24, CellH = 24, PivotX = 12, PivotY = 12, Rows = 5, HasLight = false},
					new VfxPieceDef {Name = "safe", Frames = 12, Ms = 90, Loop = true, CellW = 86, CellH = 86, PivotX = 43, PivotY = 43, Rows = 5, HasLight = false}
				}
			},
			new VfxDef {
				Id = "levelup_mid", Family = "moments", Frames = 20, Ms = 70, Loop = false, CellW = 160, CellH = 176, AnchorX = 80, AnchorY = 140, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "lo_drop", Family = "common", Frames = 11, Ms = 55, Loop = false, CellW = 72, CellH = 64, AnchorX = 46, AnchorY = 52, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Low, Variants = 5
			},
			new VfxDef {
				Id = "lo_pickup", Family = "common", Frames = 9, Ms = 45, Loop = false, CellW = 72, CellH = 72, AnchorX = 50, AnchorY = 62, PartMask = 29, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Low, Variants = 2
			},
			new VfxDef {
				Id = "lo_rarity", Family = "common", Frames = 16, Ms = 75, Loop = true, CellW = 72, CellH = 80, AnchorX = 46, AnchorY = 68, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal, Variants = 5
			},
			new VfxDef {
				Id = "map_warp", Family = "core", Frames = 11, Ms = 55, Loop = false, CellW = 96, CellH = 80, AnchorX = 48, AnchorY = 66, PartMask = 23, ImpactFrame = 3, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, BodyAlpha = new VfxKey[] {new VfxKey(5, 0.75f), new VfxKey(6, 0.55f), new VfxKey(7, 0.35f), new VfxKey(8, 0.15f), new VfxKey(9, 0.05f), new VfxKey(10, 0f)}
			},
			new VfxDef {
				Id = "mo_boss_death", Family = "boss", Frames = 24, Ms = 65, Loop = false, CellW = 160, CellH = 152, AnchorX = 80, AnchorY = 124, PartMask = 23, ImpactFrame = 6, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(6, 0.7f), new VfxKey(7, 0.4f)}, BodyAlpha = new VfxKey[] {new VfxKey(0, 1f), new VfxKey(1, 1f), new VfxKey(2, 1f), new VfxKey(3, 1f), new VfxKey(4, 1f), new VfxKey(5, 1f), new VfxKey(6, 1f), new VfxKey(7, 1f), new VfxKey(8, 0.85f), new VfxKey(9, 0.7f), new VfxKey(10, 0.55f), new VfxKey(11, 0.4f), new VfxKey(12, 0.28f), new VfxKey(13, 0.16f), new VfxKey(14, 0.06f), new VfxKey(15, 0f), new VfxKey(16, 0f), new VfxKey(17, 0f), new VfxKey(18, 0f), new VfxKey(19, 0f), new VfxKey(20, 0f), new VfxKey(21, 0f), new VfxKey(22, 0f), new VfxKey(23, 0f)}
			},
			new VfxDef {
				Id = "mo_boss_phase", Family = "boss", Frames = 11, Ms = 60, Loop = false, CellW = 160, CellH = 152, AnchorX = 80, AnchorY = 124, PartMask = 31, ImpactFrame = 3, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(3, 0.6f), new VfxKey(4, 0.35f)}
			},
			new VfxDef {
				Id = "mo_boss_spawn", Family = "boss", Frames = 20, Ms = 60, Loop = false, CellW = 160, CellH = 152, AnchorX = 80, AnchorY = 124, PartMask = 23, ImpactFrame = 3, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, BodyAlpha = new VfxKey[] {new VfxKey(0, 0f), new VfxKey(1, 0f), new VfxKey(2, 0f), new VfxKey(3, 0f), new VfxKey(4, 0f), new VfxKey(5, 0f), new VfxKey(6, 0.1f), new VfxKey(7, 0.25f), new VfxKey(8, 0.45f), new VfxKey(9, 0.65f), new VfxKey(10, 0.85f), new VfxKey(11, 1f), new VfxKey(12, 1f), new VfxKey(13, 1f), new VfxKey(14, 1f), new VfxKey(15, 1f), new VfxKey(16, 1f), new VfxKey(17, 1f), new VfxKey(18, 1f), new VfxKey(19, 1f)}
			},
			new VfxDef {
				Id = "mo_death_fade", Family = "core", Frames = 14, Ms = 55, Loop = false, CellW = 96, CellH = 112, AnchorX = 48, AnchorY = 92, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Low
			},
			new VfxDef {
				Id = "mo_elite", Family = "core", Frames = 16, Ms = 75, Loop = true, CellW = 96, CellH = 112, AnchorX = 48, AnchorY = 92, PartMask = 23, ImpactFrame = 4, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "mo_rare", Family = "core", Frames = 24, Ms = 80, Loop = true, CellW = 96, CellH = 112, AnchorX = 48, AnchorY = 92, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "mo_spawn", Family = "core", Frames = 12, Ms = 50, Loop = false, CellW = 112, CellH = 112, AnchorX = 56, AnchorY = 92, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Low, Variants = 6, BodyAlpha = new VfxKey[] {new VfxKey(0, 0f), new VfxKey(1, 0f), new VfxKey(2, 0.15f), new VfxKey(3, 0.35f), new VfxKey(4, 0.6f), new VfxKey(5, 0.85f), new VfxKey(6, 1f)}
			},
			new VfxDef {
				Id = "mon_proj_magic", Family = "core", Frames = 14, Ms = 42, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 22, ImpactFrame = 5, RowFlies = new bool[] {true}, Prewarm = 6, Cap = 64, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(5, 0.75f), new VfxKey(6, 0.4f)}
			},
			new VfxDef {
				Id = "mon_proj_physical", Family = "core", Frames = 14, Ms = 42, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 28, ImpactFrame = 5, RowFlies = new bool[] {true}, Prewarm = 6, Cap = 64, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(5, 0.75f), new VfxKey(6, 0.4f)}
			},
			new VfxDef {
				Id = "numbers", Family = "core", Frames = 16, Ms = 70, Loop = false, CellW = 224, CellH = 224, AnchorX = 112, AnchorY = 196, PartMask = 0, ImpactFrame = 0, RowFlies = new bool[] {}, Prewarm = 16, Cap = 128, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "pet_spore_burst", Family = "core", Frames = 9, Ms = 60, Loop = false, CellW = 48, CellH = 44, AnchorX = 24, AnchorY = 26, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Low
			},
			new VfxDef {
				Id = "pet_summon", Family = "core", Frames = 11, Ms = 55, Loop = false, CellW = 104, CellH = 64, AnchorX = 66, AnchorY = 52, PartMask = 5, ImpactFrame = 3, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Low, Variants = 2
			},
			new VfxDef {
				Id = "po_drink", Family = "common", Frames = 12, Ms = 50, Loop = false, CellW = 64, CellH = 80, AnchorX = 32, AnchorY = 70, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Normal, Variants = 2
			},
			new VfxDef {
				Id = "portal", Family = "moments", Frames = 31, Ms = 70, Loop = false, CellW = 176, CellH = 144, AnchorX = 86, AnchorY = 124, PartMask = 23, ImpactFrame = 7, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, HoldFrom = 7, HoldTo = 22, GroundCentreX = 0, GroundCentreY = 2
			},
			new VfxDef {
				Id = "rebirth", Family = "moments", Frames = 24, Ms = 65, Loop = false, CellW = 128, CellH = 160, AnchorX = 64, AnchorY = 140, PartMask = 31, ImpactFrame = 15, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(15, 0.5f), new VfxKey(16, 0.25f)}
			},
			new VfxDef {
				Id = "respawn", Family = "moments", Frames = 16, Ms = 56, Loop = false, CellW = 96, CellH = 128, AnchorX = 48, AnchorY = 108, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, BodyAlpha = new VfxKey[] {new VfxKey(0, 0f), new VfxKey(1, 0f), new VfxKey(2, 0f), new VfxKey(3, 0f), new VfxKey(4, 0.15f), new VfxKey(5, 0.3f), new VfxKey(6, 0.5f), new VfxKey(7, 0.7f), new VfxKey(8, 0.85f), new VfxKey(9, 1f)}
			},
			new VfxDef {
				Id = "revive", Family = "moments", Frames = 16, Ms = 56, Loop = false, CellW = 96, CellH = 120, AnchorX = 48, AnchorY = 100, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "sk_arrow_deflect", Family = "warrior", Frames = 14, Ms = 50, Loop = false, CellW = 104, CellH = 104, AnchorX = 52, AnchorY = 84, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_banners", Family = "paladin", Frames = 29, Ms = 100, Loop = false, CellW = 136, CellH = 260, AnchorX = 36, AnchorY = 192, PartMask = 23, ImpactFrame = 4, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 5, HoldFrom = 8, HoldTo = 17, GroundCentreX = 32, GroundCentreY = 0
			},
			new VfxDef {
				Id = "sk_blade", Family = "warrior", Frames = 12, Ms = 45, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 30, ImpactFrame = 4, RowFlies = new bool[] {true, false, false, true}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 4, BodyFlash = new VfxKey[] {new VfxKey(4, 0.8f), new VfxKey(5, 0.45f)}
			},
			new VfxDef {
				Id = "sk_blizzard", Family = "wizard_blizzard", Frames = 28, Ms = 50, Loop = false, CellW = 300, CellH = 400, AnchorX = 150, AnchorY = 254, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_burn_shield", Family = "paladin", Frames = 12, Ms = 60, Loop = false, CellW = 88, CellH = 96, AnchorX = 44, AnchorY = 80, PartMask = 6, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_camouflage", Family = "hunter", Frames = 16, Ms = 60, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 82, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, BodyAlpha = new VfxKey[] {new VfxKey(0, 1f), new VfxKey(1, 0.9f), new VfxKey(2, 0.78f), new VfxKey(3, 0.66f), new VfxKey(4, 0.54f), new VfxKey(5, 0.43f), new VfxKey(6, 0.34f), new VfxKey(7, 0.28f), new VfxKey(8, 0.25f), new VfxKey(9, 0.25f), new VfxKey(10, 0.25f), new VfxKey(11, 0.25f), new VfxKey(12, 0.25f), new VfxKey(13, 0.25f), new VfxKey(14, 0.25f), new VfxKey(15, 0.25f)}
			},
			new VfxDef {
				Id = "sk_cleanse", Family = "paladin", Frames = 14, Ms = 55, Loop = false, CellW = 128, CellH = 136, AnchorX = 64, AnchorY = 72, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_consecration", Family = "paladin", Frames = 14, Ms = 60, Loop = false, CellW = 144, CellH = 144, AnchorX = 72, AnchorY = 82, PartMask = 23, ImpactFrame = 3, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_curse", Family = "common", Frames = 14, Ms = 50, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 30, ImpactFrame = 4, RowFlies = new bool[] {false, false, true}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 3
			},
			new VfxDef {
				Id = "sk_divine_punishment", Family = "paladin", Frames = 16, Ms = 60, Loop = false, CellW = 128, CellH = 164, AnchorX = 64, AnchorY = 100, PartMask = 23, ImpactFrame = 11, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_dot_shots", Family = "common", Frames = 11, Ms = 48, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 28, ImpactFrame = 4, RowFlies = new bool[] {true, true, true}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 3, BodyFlash = new VfxKey[] {new VfxKey(4, 0.6f), new VfxKey(5, 0.3f)}
			},
			new VfxDef {
				Id = "sk_final_judgment", Family = "paladin", Frames = 16, Ms = 80, Loop = false, CellW = 124, CellH = 164, AnchorX = 62, AnchorY = 128, PartMask = 23, ImpactFrame = 4, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, HoldFrom = 4, HoldTo = 11
			},
			new VfxDef {
				Id = "sk_fireball", Family = "wizard", Frames = 14, Ms = 45, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 30, ImpactFrame = 5, RowFlies = new bool[] {true}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(5, 0.75f), new VfxKey(6, 0.4f)}
			},
			new VfxDef {
				Id = "sk_flame_missile", Family = "wizard", Frames = 11, Ms = 40, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 28, ImpactFrame = 4, RowFlies = new bool[] {true}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(4, 0.7f), new VfxKey(5, 0.35f)}
			},
			new VfxDef {
				Id = "sk_frozen_hands", Family = "wizard", Frames = 14, Ms = 60, Loop = false, CellW = 104, CellH = 128, AnchorX = 52, AnchorY = 84, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_heal", Family = "paladin", Frames = 12, Ms = 60, Loop = false, CellW = 88, CellH = 96, AnchorX = 44, AnchorY = 84, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_holy_light", Family = "paladin", Frames = 12, Ms = 50, Loop = false, CellW = 96, CellH = 152, AnchorX = 48, AnchorY = 128, PartMask = 23, ImpactFrame = 3, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(3, 0.8f), new VfxKey(4, 0.45f), new VfxKey(5, 0.2f)}
			},
			new VfxDef {
				Id = "sk_hunter_shots", Family = "hunter", Frames = 12, Ms = 45, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 31, ImpactFrame = 4, RowFlies = new bool[] {true, true, true}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 3, BodyFlash = new VfxKey[] {new VfxKey(4, 0.8f), new VfxKey(5, 0.45f)}
			},
			new VfxDef {
				Id = "sk_ice", Family = "wizard", Frames = 12, Ms = 50, Loop = false, CellW = 112, CellH = 96, AnchorX = 64, AnchorY = 84, PartMask = 31, ImpactFrame = 5, RowFlies = new bool[] {true, true, true}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 3, BodyFlash = new VfxKey[] {new VfxKey(5, 0.75f), new VfxKey(6, 0.4f)}
			},
			new VfxDef {
				Id = "sk_lava_barrier", Family = "wizard", Frames = 26, Ms = 80, Loop = false, CellW = 80, CellH = 92, AnchorX = 40, AnchorY = 56, PartMask = 23, ImpactFrame = 4, RowFlies = new bool[] {false, false, false, false, false, false, false, false, false, false, false, false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 12, HoldFrom = 6, HoldTo = 17, GroundCentreX = 25, GroundCentreY = 0, Segments = 12, SegmentRadius = 24
			},
			new VfxDef {
				Id = "sk_linked_hearts", Family = "paladin", Frames = 12, Ms = 60, Loop = false, CellW = 112, CellH = 96, AnchorX = 72, AnchorY = 80, PartMask = 6, ImpactFrame = 2, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_meteor", Family = "wizard_meteor", Frames = 28, Ms = 50, Loop = false, CellW = 300, CellH = 400, AnchorX = 150, AnchorY = 254, PartMask = 31, ImpactFrame = 9, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_multishot", Family = "hunter", Frames = 9, Ms = 45, Loop = false, CellW = 80, CellH = 96, AnchorX = 40, AnchorY = 66, PartMask = 29, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Projectile = new VfxProjectileDef() {Frames = 3, CellW = 22, CellH = 9, Speed = 0.3f, Radius = 150, Targets = 8, Launch = 1, Impact = "sk_multishot_hit", Caster = "hunter"}
			},
			new VfxDef {
				Id = "sk_multishot_hit", Family = "hunter", Frames = 7, Ms = 45, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 56, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 6, Cap = 64, Priority = VfxPriority.Normal, BodyFlash = new VfxKey[] {new VfxKey(0, 0.7f), new VfxKey(1, 0.35f)}
			},
			new VfxDef {
				Id = "sk_party_buff", Family = "common", Frames = 14, Ms = 55, Loop = false, CellW = 128, CellH = 136, AnchorX = 64, AnchorY = 72, PartMask = 23, ImpactFrame = 2, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_provoke", Family = "warrior", Frames = 13, Ms = 50, Loop = false, CellW = 136, CellH = 136, AnchorX = 68, AnchorY = 68, PartMask = 25, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_quick_cast", Family = "wizard", Frames = 12, Ms = 45, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 84, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_resurrection", Family = "paladin", Frames = 18, Ms = 60, Loop = false, CellW = 112, CellH = 164, AnchorX = 56, AnchorY = 136, PartMask = 23, ImpactFrame = 3, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_self_buff", Family = "common", Frames = 12, Ms = 50, Loop = false, CellW = 88, CellH = 96, AnchorX = 44, AnchorY = 78, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 5
			},
			new VfxDef {
				Id = "sk_shields_up", Family = "warrior", Frames = 14, Ms = 55, Loop = false, CellW = 96, CellH = 96, AnchorX = 48, AnchorY = 82, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_soul_sacrifice", Family = "hunter", Frames = 14, Ms = 55, Loop = false, CellW = 96, CellH = 100, AnchorX = 48, AnchorY = 86, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "sk_trap_booby", Family = "hunter", Frames = 47, Ms = 60, Loop = false, CellW = 104, CellH = 80, AnchorX = 36, AnchorY = 66, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, HoldFrom = 6, HoldTo = 17, GroundCentreX = 28, GroundCentreY = 0, HasTouch = true, TouchDx = 28
			},
			new VfxDef {
				Id = "sk_trap_multi", Family = "hunter", Frames = 28, Ms = 60, Loop = false, CellW = 56, CellH = 56, AnchorX = 28, AnchorY = 42, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, HoldFrom = 6, HoldTo = 17, HasTouch = true, TouchDx = 17, Copies = new VfxPoint[] {new VfxPoint(17, 0), new VfxPoint(-17, 0), new VfxPoint(0, -17), new VfxPoint(0, 17)}
			},
			new VfxDef {
				Id = "sk_trap_poison", Family = "hunter", Frames = 28, Ms = 60, Loop = false, CellW = 104, CellH = 80, AnchorX = 36, AnchorY = 66, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, HoldFrom = 6, HoldTo = 17, GroundCentreX = 28, GroundCentreY = 0, HasTouch = true, TouchDx = 28
			},
			new VfxDef {
				Id = "sk_trap_steel", Family = "hunter", Frames = 28, Ms = 60, Loop = false, CellW = 104, CellH = 80, AnchorX = 36, AnchorY = 66, PartMask = 31, ImpactFrame = 2, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, HoldFrom = 6, HoldTo = 17, GroundCentreX = 28, GroundCentreY = -1, HasTouch = true, TouchDx = 28
			},
			new VfxDef {
				Id = "sk_war_debuff", Family = "warrior", Frames = 11, Ms = 48, Loop = false, CellW = 112, CellH = 102, AnchorX = 64, AnchorY = 84, PartMask = 31, ImpactFrame = 4, RowFlies = new bool[] {true, true, false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal, Variants = 3, BodyFlash = new VfxKey[] {new VfxKey(4, 0.75f), new VfxKey(5, 0.4f)}
			},
			new VfxDef {
				Id = "sk_whirlwind", Family = "warrior", Frames = 16, Ms = 45, Loop = false, CellW = 128, CellH = 128, AnchorX = 64, AnchorY = 64, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 24, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_bleed", Family = "core", Frames = 16, Ms = 70, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 20, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_buff", Family = "core", Frames = 16, Ms = 90, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_burn", Family = "core", Frames = 16, Ms = 60, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_frozen", Family = "core", Frames = 16, Ms = 80, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_hot", Family = "core", Frames = 16, Ms = 80, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_marks", Family = "core", Frames = 16, Ms = 75, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false, false, false, false, false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal, Variants = 5
			},
			new VfxDef {
				Id = "st_poison", Family = "core", Frames = 16, Ms = 75, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_shield", Family = "core", Frames = 20, Ms = 75, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_sleep", Family = "core", Frames = 18, Ms = 80, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_slow", Family = "core", Frames = 24, Ms = 80, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "st_stun", Family = "core", Frames = 16, Ms = 60, Loop = true, CellW = 80, CellH = 90, AnchorX = 40, AnchorY = 78, PartMask = 22, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "teleport_arrival", Family = "moments", Frames = 15, Ms = 60, Loop = false, CellW = 128, CellH = 144, AnchorX = 64, AnchorY = 120, PartMask = 31, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "teleport_channel", Family = "moments", Frames = 24, Ms = 70, Loop = true, CellW = 112, CellH = 112, AnchorX = 56, AnchorY = 92, PartMask = 23, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_abyss_impact", Family = "totem_abyss", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 48, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "totem_abyss_muzzle", Family = "totem_abyss", Frames = 7, Ms = 40, Loop = false, CellW = 40, CellH = 40, AnchorX = 20, AnchorY = 20, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 44, CellH = 22, Speed = 0.3f, Radius = 150, Targets = 3, Launch = 0, Impact = "totem_abyss_impact", Caster = ""}
			},
			new VfxDef {
				Id = "totem_abyss_strike", Family = "totem_abyss", Frames = 10, Ms = 45, Loop = false, CellW = 72, CellH = 104, AnchorX = 36, AnchorY = 80, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(1, 0.6f), new VfxKey(2, 0.3f)}
			},
			new VfxDef {
				Id = "totem_abyss_warn", Family = "totem_abyss", Frames = 12, Ms = 75, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_abyss_zap_charge", Family = "totem_abyss", Frames = 9, Ms = 67, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_abyss_zap_hit", Family = "totem_abyss", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 29, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 64, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.45f), new VfxKey(1, 0.2f)}
			},
			new VfxDef {
				Id = "totem_abyss_zap_ring", Family = "totem_abyss", Frames = 9, Ms = 67, Loop = false, CellW = 258, CellH = 258, AnchorX = 129, AnchorY = 129, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_cemetery_impact", Family = "totem_cemetery", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 48, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "totem_cemetery_muzzle", Family = "totem_cemetery", Frames = 7, Ms = 40, Loop = false, CellW = 40, CellH = 40, AnchorX = 20, AnchorY = 20, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 44, CellH = 22, Speed = 0.3f, Radius = 150, Targets = 3, Launch = 0, Impact = "totem_cemetery_impact", Caster = ""}
			},
			new VfxDef {
				Id = "totem_cemetery_strike", Family = "totem_cemetery", Frames = 10, Ms = 45, Loop = false, CellW = 72, CellH = 104, AnchorX = 36, AnchorY = 80, PartMask = 31, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(1, 0.6f), new VfxKey(2, 0.3f)}
			},
			new VfxDef {
				Id = "totem_cemetery_warn", Family = "totem_cemetery", Frames = 12, Ms = 75, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_cemetery_zap_charge", Family = "totem_cemetery", Frames = 9, Ms = 67, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_cemetery_zap_hit", Family = "totem_cemetery", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 29, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 64, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.45f), new VfxKey(1, 0.2f)}
			},
			new VfxDef {
				Id = "totem_cemetery_zap_ring", Family = "totem_cemetery", Frames = 9, Ms = 67, Loop = false, CellW = 258, CellH = 258, AnchorX = 129, AnchorY = 129, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_desert_impact", Family = "totem_desert", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 48, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "totem_desert_muzzle", Family = "totem_desert", Frames = 7, Ms = 40, Loop = false, CellW = 40, CellH = 40, AnchorX = 20, AnchorY = 20, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 44, CellH = 22, Speed = 0.3f, Radius = 150, Targets = 3, Launch = 0, Impact = "totem_desert_impact", Caster = ""}
			},
			new VfxDef {
				Id = "totem_desert_strike", Family = "totem_desert", Frames = 10, Ms = 45, Loop = false, CellW = 72, CellH = 104, AnchorX = 36, AnchorY = 80, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(1, 0.6f), new VfxKey(2, 0.3f)}
			},
			new VfxDef {
				Id = "totem_desert_warn", Family = "totem_desert", Frames = 12, Ms = 75, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_desert_zap_charge", Family = "totem_desert", Frames = 9, Ms = 67, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_desert_zap_hit", Family = "totem_desert", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 29, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 64, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.45f), new VfxKey(1, 0.2f)}
			},
			new VfxDef {
				Id = "totem_desert_zap_ring", Family = "totem_desert", Frames = 9, Ms = 67, Loop = false, CellW = 258, CellH = 258, AnchorX = 129, AnchorY = 129, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_harbour_impact", Family = "totem_harbour", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 48, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "totem_harbour_muzzle", Family = "totem_harbour", Frames = 7, Ms = 40, Loop = false, CellW = 40, CellH = 40, AnchorX = 20, AnchorY = 20, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 44, CellH = 22, Speed = 0.3f, Radius = 150, Targets = 3, Launch = 0, Impact = "totem_harbour_impact", Caster = ""}
			},
			new VfxDef {
				Id = "totem_harbour_strike", Family = "totem_harbour", Frames = 10, Ms = 45, Loop = false, CellW = 72, CellH = 104, AnchorX = 36, AnchorY = 80, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(1, 0.6f), new VfxKey(2, 0.3f)}
			},
			new VfxDef {
				Id = "totem_harbour_warn", Family = "totem_harbour", Frames = 12, Ms = 75, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_harbour_zap_charge", Family = "totem_harbour", Frames = 9, Ms = 67, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_harbour_zap_hit", Family = "totem_harbour", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 29, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 64, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.45f), new VfxKey(1, 0.2f)}
			},
			new VfxDef {
				Id = "totem_harbour_zap_ring", Family = "totem_harbour", Frames = 9, Ms = 67, Loop = false, CellW = 258, CellH = 258, AnchorX = 129, AnchorY = 129, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_rynthia_impact", Family = "totem_rynthia", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 48, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "totem_rynthia_muzzle", Family = "totem_rynthia", Frames = 7, Ms = 40, Loop = false, CellW = 40, CellH = 40, AnchorX = 20, AnchorY = 20, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 44, CellH = 22, Speed = 0.3f, Radius = 150, Targets = 3, Launch = 0, Impact = "totem_rynthia_impact", Caster = ""}
			},
			new VfxDef {
				Id = "totem_rynthia_strike", Family = "totem_rynthia", Frames = 10, Ms = 45, Loop = false, CellW = 72, CellH = 104, AnchorX = 36, AnchorY = 80, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(1, 0.6f), new VfxKey(2, 0.3f)}
			},
			new VfxDef {
				Id = "totem_rynthia_warn", Family = "totem_rynthia", Frames = 12, Ms = 75, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_rynthia_zap_charge", Family = "totem_rynthia", Frames = 9, Ms = 67, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_rynthia_zap_hit", Family = "totem_rynthia", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 29, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 64, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.45f), new VfxKey(1, 0.2f)}
			},
			new VfxDef {
				Id = "totem_rynthia_zap_ring", Family = "totem_rynthia", Frames = 9, Ms = 67, Loop = false, CellW = 258, CellH = 258, AnchorX = 129, AnchorY = 129, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_volcano_impact", Family = "totem_volcano", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 30, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 48, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.75f), new VfxKey(1, 0.4f)}
			},
			new VfxDef {
				Id = "totem_volcano_muzzle", Family = "totem_volcano", Frames = 7, Ms = 40, Loop = false, CellW = 40, CellH = 40, AnchorX = 20, AnchorY = 20, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Projectile = new VfxProjectileDef() {Frames = 4, CellW = 44, CellH = 22, Speed = 0.3f, Radius = 150, Targets = 3, Launch = 0, Impact = "totem_volcano_impact", Caster = ""}
			},
			new VfxDef {
				Id = "totem_volcano_strike", Family = "totem_volcano", Frames = 10, Ms = 45, Loop = false, CellW = 72, CellH = 104, AnchorX = 36, AnchorY = 80, PartMask = 23, ImpactFrame = 1, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(1, 0.6f), new VfxKey(2, 0.3f)}
			},
			new VfxDef {
				Id = "totem_volcano_warn", Family = "totem_volcano", Frames = 12, Ms = 75, Loop = false, CellW = 64, CellH = 64, AnchorX = 32, AnchorY = 32, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_volcano_zap_charge", Family = "totem_volcano", Frames = 9, Ms = 67, Loop = false, CellW = 48, CellH = 48, AnchorX = 24, AnchorY = 24, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_volcano_zap_hit", Family = "totem_volcano", Frames = 7, Ms = 45, Loop = false, CellW = 48, CellH = 64, AnchorX = 24, AnchorY = 56, PartMask = 29, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 64, Priority = VfxPriority.High, BodyFlash = new VfxKey[] {new VfxKey(0, 0.45f), new VfxKey(1, 0.2f)}
			},
			new VfxDef {
				Id = "totem_volcano_zap_ring", Family = "totem_volcano", Frames = 9, Ms = 67, Loop = false, CellW = 258, CellH = 258, AnchorX = 129, AnchorY = 129, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "totem_zap_arc", Family = "totem_shared", Frames = 1, Ms = 60, Loop = false, CellW = 64, CellH = 16, AnchorX = 0, AnchorY = 8, PartMask = 4, ImpactFrame = 0, RowFlies = new bool[42], Prewarm = 0, Cap = 16, Priority = VfxPriority.High, Variants = 42
			},
			new VfxDef {
				Id = "training_orb", Family = "moments", Frames = 11, Ms = 55, Loop = false, CellW = 64, CellH = 88, AnchorX = 32, AnchorY = 76, PartMask = 30, ImpactFrame = 6, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "wo_click", Family = "core", Frames = 20, Ms = 60, Loop = false, CellW = 72, CellH = 64, AnchorX = 20, AnchorY = 44, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 1, Cap = 32, Priority = VfxPriority.Low, HoldFrom = 4, HoldTo = 15
			},
			new VfxDef {
				Id = "wo_pvp_kill", Family = "common", Frames = 16, Ms = 55, Loop = false, CellW = 96, CellH = 120, AnchorX = 48, AnchorY = 104, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 16, Priority = VfxPriority.High
			},
			new VfxDef {
				Id = "wo_quest", Family = "core", Frames = 16, Ms = 75, Loop = true, CellW = 40, CellH = 72, AnchorX = 20, AnchorY = 28, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal, Variants = 2
			},
			new VfxDef {
				Id = "wo_target", Family = "core", Frames = 16, Ms = 90, Loop = true, CellW = 80, CellH = 48, AnchorX = 40, AnchorY = 24, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 2, Cap = 48, Priority = VfxPriority.Normal
			},
			new VfxDef {
				Id = "wx_bolt", Family = "ambience", Frames = 3, Ms = 70, Loop = false, CellW = 72, CellH = 332, AnchorX = 36, AnchorY = 320, PartMask = 24, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low
			},
			new VfxDef {
				Id = "wx_glow", Family = "ambience", Frames = 1, Ms = 1000, Loop = false, CellW = 64, CellH = 40, AnchorX = 32, AnchorY = 20, PartMask = 16, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low
			},
			new VfxDef {
				Id = "wx_rain", Family = "ambience", Frames = 1, Ms = 1000, Loop = false, CellW = 8, CellH = 18, AnchorX = 4, AnchorY = 16, PartMask = 8, ImpactFrame = 0, RowFlies = new bool[] {false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low, Variants = 2
			},
			new VfxDef {
				Id = "wx_scorch", Family = "ambience", Frames = 8, Ms = 150, Loop = false, CellW = 28, CellH = 20, AnchorX = 14, AnchorY = 10, PartMask = 17, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low, LingerMs = 600
			},
			new VfxDef {
				Id = "wx_snow", Family = "ambience", Frames = 1, Ms = 1000, Loop = false, CellW = 5, CellH = 5, AnchorX = 2, AnchorY = 2, PartMask = 8, ImpactFrame = 0, RowFlies = new bool[] {false, false, false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low, Variants = 3
			},
			new VfxDef {
				Id = "wx_splash", Family = "ambience", Frames = 4, Ms = 60, Loop = false, CellW = 14, CellH = 10, AnchorX = 7, AnchorY = 6, PartMask = 1, ImpactFrame = 0, RowFlies = new bool[] {false}, Prewarm = 0, Cap = 0, Priority = VfxPriority.Low
			},
		};

		// Keyed "vfxId@piece".
		PIECE_PARTS = new Dictionary<string, byte>() {
			{"bx_abelot_stone_heal@fly", 20}, {"bx_alainon_hurl@fly", 4}, {"bx_alainon_hurl_warn@tile", 4}, {"bx_call_for_help@mark", 24}, {"bx_dohat_shield@link", 4}, {"bx_help_from_afar@omen", 24}, {"bx_help_from_afar@streak", 24}, {"bx_help_from_afar@arrive", 25}, {"bx_shaman_raise@cast", 22}, {"bx_utuxl_hurl@tile", 1}, {"bx_utuxl_hurl@lift", 7}, {"bx_utuxl_hurl@fly", 7}, {"bx_utuxl_hurl@hit", 23}, {"bx_utuxl_quake_path@tile", 1}, {"bx_utuxl_quake_path@launch", 23},
			{"en_beam@charge", 4}, {"en_beam@beam", 4}, {"en_beam@end", 4}, {"en_beam@hit", 4}, {"en_roar@ring", 1}, {"en_spit@streak", 20}, {"en_spores@ring", 22},
			{"gr_fences@tile", 6}, {"gr_ricochet@fly", 20},
			{"hz_blood_strike@warn", 17}, {"hz_blood_strike@strike", 31}, {"hz_blood_strike@hit", 20},
			{"hz_bolt@warn_dot", 4}, {"hz_bolt@target", 4}, {"hz_bolt@charge", 4}, {"hz_bolt@shadow", 4}, {"hz_bolt@bolt", 4}, {"hz_bolt@hit", 4},
			{"hz_chaos_blast@warn", 17}, {"hz_chaos_blast@strike", 23}, {"hz_chaos_blast@hit", 20},
			{"hz_chaser@core", 4}, {"hz_chaser@warn", 4}, {"hz_chaser@hit", 4}, {"hz_chaser@end", 4},
			{"hz_death_burst@warn", 21}, {"hz_death_burst@strike", 23}, {"hz_death_burst@hit", 20},
			{"hz_eruption@warn", 1}, {"hz_eruption@strike", 7}, {"hz_eruption@hit", 4},
			{"hz_homing@warn_dot", 4}, {"hz_homing@target", 4}, {"hz_homing@charge", 4}, {"hz_homing@shadow", 4}, {"hz_homing@homing", 4}, {"hz_homing@hit", 4}, {"hz_homing@trail", 4},
			{"hz_ice_line@warn", 4}, {"hz_ice_line@spike", 4}, {"hz_ice_line@hit", 4},
			{"hz_lava_pool@pool", 20},
			{"hz_linked@core", 4}, {"hz_linked@beam", 4}, {"hz_linked@warn", 4}, {"hz_linked@hit", 4}, {"hz_linked@end", 4},
			{"hz_poison_cone@warn", 19}, {"hz_poison_cone@puff", 4}, {"hz_poison_cone@hit", 20},
			{"hz_ricochet@warn_dot", 4}, {"hz_ricochet@target", 4}, {"hz_ricochet@charge", 4}, {"hz_ricochet@shadow", 4}, {"hz_ricochet@spinner", 4}, {"hz_ricochet@hit", 4}, {"hz_ricochet@bounce", 4},
			{"hz_soul_tether@core", 4}, {"hz_soul_tether@beam", 4}, {"hz_soul_tether@warn", 4}, {"hz_soul_tether@hit", 4}, {"hz_soul_tether@end", 4},
			{"hz_stacks@stack", 4},
			{"hz_storm_chaser@core", 4}, {"hz_storm_chaser@warn", 4}, {"hz_storm_chaser@hit", 4}, {"hz_storm_chaser@end", 4},
			{"hz_triangle@core", 4}, {"hz_triangle@beam", 4}, {"hz_triangle@warn", 4}, {"hz_triangle@hit", 4}, {"hz_triangle@end", 4}, {"hz_triangle@safe", 4}
		};
	}
}
