/*
 * Shows timed speech bubbles for boss shouts and NPC lines, either above a speaker that is on
 * screen or, for an off-screen point, near the screen edge with an arrow toward that point. Boss
 * messages arrive through Receive and direct calls through ShowNear, ShowNpcIdle and ShowFar. All
 * of them go through Enqueue, which shows a line at once unless its speaker key already has a
 * bubble, in which case the line waits. Each tick, Tick animates and repositions the shown
 * bubbles, destroys those past their lifetime and shows that speaker's next waiting line. Place
 * chooses the near look (box and tail) or the far look (box, arrow and optional sigil) on every
 * call, and moves far bubbles to the other vertical half when they would cover a near bubble.
 */
using System;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public static class BossShoutBubble
{
  /// <summary>
  /// One art pixel in world units: 2 / 100 = 0.02, matching the ART_SCALE each sprite piece gets.
  /// Every *_PX count is multiplied by this, so MAX_TEXT_PX 160 gives 3.2 units.
  /// </summary>
  public const float ART_PX = 2f / SPRITE_PPU;
  const float ART_SCALE = 2f;
  const float SPRITE_PPU = 100f;
  public const float POP_SECONDS = 0.1f;
  public const float FADE_SECONDS = 0.3f;
  public const float POP_FROM_SCALE = 0.8f;
  public const float NEAR_SECONDS = 2.5f;
  public const float FAR_SECONDS = 3f;
  public const int MAX_TEXT_PX = 160;
  public const int MAX_LINES = 2;
  public const int BORDER_PX = 8;
  public const int LINE_PX = 10;
  const float FONT_SIZE = 1.6f;
  const float FONT_SIZE_MIN = 1.2f;
  const int TAIL_W_PX = 12;
  const int TAIL_H_PX = 10;
  const int TAIL_OVERLAP_PX = 2;
  const float TAIL_TIP_PX = 4.5f;
  const int ARROW_PX = 16;
  const int GAP_PX = 2;
  const int SIGIL_HALF_PX = 17;
  const int SIGIL_OFFSET_PX = 20;
  public const float FAR_BAND = 0.54f;
  public const float FAR_INSET = 0.24f;
  const int SCREEN_MARGIN_PX = 6;
  const int HEAD_GAP_PX = 3;
  const float OWN_HALF_WIDTH = .3f;
  const float OWN_HEIGHT = .8f;
  public const int MAX_ROWS = 9;
  public const string NPC_IDLE_KEY_PREFIX = "npc.quest.idle";
  public const int NPC_IDLE_LINE_COUNT = 6;
  /// <summary>
  /// Far speaker keys set bit 32 over the mob id, so they differ from near keys built from 32-bit
  /// network or instance ids.
  /// </summary>
  const long FAR_SPEAKER = 1L << 32;
  /// <summary>
  /// Sorting order of the body; tail and arrow draw at ORDER + 1 and the text at ORDER + 2 on the
  /// same layer, so the text stays on top.
  /// </summary>
  const int ORDER = 32720;
  const string SPRITE_NEAR = "boss_shout_bubble_near";
  const string SPRITE_FAR = "boss_shout_bubble_far";
  const string SPRITE_TAIL = "boss_shout_tail";
  /// <summary>
  /// Used when the localized idle row is missing or empty, indexed by the picked idle index, so it
  /// needs at least NPC_IDLE_LINE_COUNT entries.
  /// </summary>
  static readonly string[] NPC_IDLE_FALLBACKS = {
    "Nothing for you now. Come back later.",
    "You have done all I asked.",
    "All quiet here today.",
    "No tasks left for you right now.",
    "Check back with me another time.",
    "The road is yours. Safe travels!",
  };
  static readonly Color32 TEXT_COLOR = new Color32 (242, 234, 216, 255);
  static readonly string[] ARROWS = {
    "boss_shout_arrow_e", "boss_shout_arrow_ne", "boss_shout_arrow_n", "boss_shout_arrow_nw",
    "boss_shout_arrow_w", "boss_shout_arrow_sw", "boss_shout_arrow_s", "boss_shout_arrow_se",
  };
  /// <summary>
  /// Bubbles on screen; Enqueue keeps this to one per speaker key.
  /// </summary>
  static readonly List<Bubble> bubbles = new List<Bubble> (4);
  /// <summary>
  /// Lines held back because their speaker already had a bubble, in arrival order; Tick shows the
  /// earliest one for a speaker when that speaker's bubble ends.
  /// </summary>
  static readonly List<Line> waiting = new List<Line> (4);
  static bool warnedNoText;
  /// <summary>
  /// Clears all static state at subsystem registration, so bubbles, queued lines and the idle index
  /// start empty each play session.
  /// </summary>
  [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.SubsystemRegistration)]
  static void Reset ()
  {
    bubbles.Clear ();
    waiting.Clear ();
    warnedNoText = false;
    lastIdleIndex = -1;
  }
  [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Attach ()
  {
    // TickManager.Instance is dereferenced here, so it must exist once the first scene has loaded.
    BossPullHandler.OtherMessage += Receive;
    TickManager.Instance.RegisterTickable (new Ticker ());
  }
  public static void Receive (BossFightMessage message)
  {
    // Kind 1 is a near shout above the boss unit and kind 2 a far shout at a point; other kinds
    // are ignored, and a far shout without points is dropped since only points[0] is used.
    bool far = message.kind == 2;
    if (!far && message.kind != 1) return;
    if (far && (message.points == null || message.points.Length < 1)) return;
    string text = PickLine (message.key, FindText, n => UnityEngine.Random.Range (0, n));
    if (text == null) {
      // With no row for the key the shout is skipped, and the warning is logged only once until
      // Reset.
      if (!warnedNoText) Debug.LogWarning ($"[WARNING][{nameof (BossShoutBubble)}][{nameof (Receive)}] no text row for shout key {message.key}");
      warnedNoText = true;
      return;
    }
    if (far) {
      ShowFar (message.row, message.points[0], text, message.seconds);
      return;
    }
    // The boss id serves both as the queue key and as the network id that Show looks up in
    // NetworkClient.spawned to find the unit to follow.
    Enqueue (new Line {
      Speaker = message.boss,
      NetId = message.boss,
      Text = text,
      Seconds = Seconds (message.seconds, NEAR_SECONDS),
    });
  }
  /// <summary>
  /// Keys the line by the transform's instance id and follows the transform directly, with no
  /// network lookup.
  /// </summary>
  public static void ShowNear (Transform speaker, string text, float seconds)
  {
    if (speaker == null || string.IsNullOrEmpty (text)) return;
    Enqueue (new Line {
      Speaker = speaker.GetInstanceID (),
      Follow = speaker,
      Text = text,
      Seconds = Seconds (seconds, NEAR_SECONDS),
    });
  }
  public static bool ShowNpcIdle (Transform speaker)
  {
    // Returns false instead of queueing when the speaker already has a bubble, so idle lines never
    // pile up behind other lines.
    if (speaker == null || Speaking (speaker.GetInstanceID ())) return false;
    // lastIdleIndex is shared by all NPCs, so two idle lines in a row differ even when they come
    // from different speakers.
    string text = PickNpcIdleLine (ref lastIdleIndex, FindText, n => UnityEngine.Random.Range (0, n));
    if (string.IsNullOrEmpty (text)) return false;
    ShowNear (speaker, text, NEAR_SECONDS);
    return true;
  }
  /// <summary>Picks an index below count; never the previous one when that
  /// one is a valid index.</summary>
  public static int PickDifferentIndex (int count, int previous, Func<int, int> pick)
  {
    if (count <= 0) return -1;
    if (count == 1) return 0;
    // An out-of-range previous, such as the initial -1, allows any index.
    if (previous < 0 || previous >= count) return Mathf.Clamp (pick (count), 0, count - 1);
    // Draws from count - 1 slots and shifts those at or past previous up by one; with count 6 and
    // previous 2, j of 0 to 4 maps to 0, 1, 3, 4, 5.
    int j = Mathf.Clamp (pick (count - 1), 0, count - 2);
    return j < previous ? j : j + 1;
  }
  public static string PickNpcIdleLine (ref int previousIndex, Func<string, string> find, Func<int, int> pick)
  {
    int index = PickDifferentIndex (NPC_IDLE_LINE_COUNT, previousIndex, pick);
    if (index < 0) return null;
    // Stored before the lookup, so the next pick avoids it even when this one falls back; keys are
    // 1-based, so index 0 reads npc.quest.idle.1.
    previousIndex = index;
    string text = find != null ? find ("npc.quest.idle." + (index + 1)) : null;
    return string.IsNullOrEmpty (text) ? NPC_IDLE_FALLBACKS[index] : text;
  }
  public static void ShowFar (int helperMobId, Vector2 house, string text, float seconds)
  {
    if (string.IsNullOrEmpty (text)) return;
    // Each helper mob gets its own far speaker key, so its far lines queue apart from other mobs
    // and from near speakers.
    Enqueue (new Line {
      Speaker = FAR_SPEAKER | (uint) helperMobId,
      Far = true,
      House = house,
      Sigil = SigilFor (helperMobId),
      Text = text,
      Seconds = Seconds (seconds, FAR_SECONDS),
    });
  }
  static float Seconds (float sent, float standard)
  {
    // A duration of zero or less counts as none given: 0 becomes 2.5 s for near bubbles or 3 s for
    // far ones.
    return sent > 0f ? sent : standard;
  }
  /// <summary>
  /// Any mob id other than these four gets null, and Show then plays no sigil.
  /// </summary>
  public static string SigilFor (int mobId)
  {
    switch (mobId) {
    case 57: return "bx_brother_sigil_abelot";
    case 58: return "bx_brother_sigil_alainon";
    case 99: return "bx_brother_sigil_dalgak";
    case 100: return "bx_brother_sigil_tolgith";
    default: return null;
    }
  }
  public static string PickLine (string key, Func<string, string> find, Func<int, int> pick)
  {
    if (string.IsNullOrEmpty (key)) return null;
    // Counts rows key.1, key.2 and on until the first missing one or MAX_ROWS; with key.1 to key.3
    // present, count is 3 and the clamped pick reads one of those three. Rows after a gap are
    // never reached.
    int count = 0;
    while (count < MAX_ROWS && find (key + "." + (count + 1)) != null) count++;
    if (count == 0) return null;
    return find (key + "." + (Mathf.Clamp (pick (count), 0, count - 1) + 1));
  }
  static string FindText (string key)
  {
    Dictionary<string, Dictionary<string, string>> dictionary = LocalizationManager.Dictionary;
    // Empty values count as missing, and a found row is passed through sanitizeString.
    if (dictionary.TryGetValue (LocalizationManager.Language, out Dictionary<string, string> entries) && entries.TryGetValue (key, out string value) && !string.IsNullOrEmpty (value)) return LocalizationManager.sanitizeString (value);
    // Falls back to the English row when the current language lacks the key.
    if (!dictionary.TryGetValue ("English", out entries) || !entries.TryGetValue (key, out value) || string.IsNullOrEmpty (value)) return null;
    return LocalizationManager.sanitizeString (value);
  }
  /// <summary>One octant per 45 degrees: 0 is east counting anti-clockwise,
  /// the same order as the arrow sprites.</summary>
  public static int Octant (Vector2 direction)
  {
    // Atan2 gives -180 to 180 degrees, so this is -4 to 4; the double modulo wraps negatives, e.g.
    // (-1, -1) is -135 degrees, -3, then octant 5 (southwest).
    float octant = Mathf.Atan2 (direction.y, direction.x) * Mathf.Rad2Deg / 45f;
    return ((Mathf.RoundToInt (octant) % 8) + 8) % 8;
  }
  public static string ArrowSprite (int octant)
  {
    return ARROWS[octant];
  }
  /// <summary>Centre of a far bubble near the screen edge of the given
  /// octant.</summary>
  public static Vector2 FarCentre (Vector2 screenCentre, Vector2 view, Vector2 half, int octant)
  {
    bool vertical = octant == 2 || octant == 6;
    bool east = octant == 0 || octant == 1 || octant == 7;
    // Octants 5 to 7 go in the lower half; 0 to 4, east and west included, go in the upper half.
    bool south = octant >= 5;
    FarSides (half.x, octant, out float left, out float right);
    // East bubbles put their right reach on this band and west bubbles their left reach, at
    // FAR_BAND of the half-width from the camera centre.
    float band = view.x * FAR_BAND;
    // Vertical octants and bubbles wider than the double band are centred;
    // the others put their outer edge on the band.
    float x = vertical || left + right >= 2f * band ? (left - right) * 0.5f : east ? band - right : left - band;
    // The outer top or bottom edge sits at 52% of the half-height from the centre.
    float y = view.y * 0.52f - half.y;
    return screenCentre + new Vector2 (x, south ? -y : y);
  }

  /// <summary>How far a far bubble's drawing reaches left and right of its
  /// centre, arrow and sigil included.</summary>
  static void FarSides (float halfX, int octant, out float left, out float right)
  {
    bool vertical = octant == 2 || octant == 6;
    bool east = octant == 0 || octant == 1 || octant == 7;
    // The arrow side reaches 18 px past the box (half the arrow, the gap, 8 px) and the sigil side
    // 37 px, the sigil offset plus its half-width; an east bubble with halfX 0.5 gets left 1.24
    // and right 0.86.
    const float cross = ARROW_PX * ART_PX * 0.5f + GAP_PX * ART_PX + 8f * ART_PX;
    const float corner = ARROW_PX * ART_PX * 0.5f + GAP_PX * ART_PX + 27f * ART_PX;
    left = halfX + (vertical || east ? corner : cross);
    // Vertical bubbles put the sigil on the left and the arrow above or below, so nothing is added
    // on the right.
    right = halfX + (vertical ? 0f : east ? cross : corner);
  }

  /// <summary>Whether a far bubble placed at centre would overlap a near
  /// bubble's box or the strip below it.</summary>
  static bool CoversNear (Bubble far, Vector2 centre, int octant)
  {
    FarSides (far.Half.x, octant, out float left, out float right);
    // The far bubble counts as at least as tall as its sigil, and each near box is extended
    // downward by LINE_PX (0.2 units).
    float halfY = Mathf.Max (far.Half.y, SIGIL_HALF_PX * ART_PX);
    const float cross = LINE_PX * ART_PX;
    for (int i = 0; i < bubbles.Count; i++) {
      Bubble bubble = bubbles[i];
      if (bubble == far || bubble.Look != 0 || bubble.Root == null) continue;
      Vector2 c = bubble.Root.transform.position;
      if (centre.x - left < c.x + bubble.Half.x && centre.x + right > c.x - bubble.Half.x && centre.y - halfY < c.y + bubble.Half.y && centre.y + halfY > c.y - bubble.Half.y - cross) return true;
    }
    return false;
  }
  /// <summary>Whether this speaker already has a bubble on screen; later lines
  /// from the same speaker queue.</summary>
  public static bool Speaking (long speaker)
  {
    for (int i = 0; i < bubbles.Count; i++) if (bubbles[i].Speaker == speaker) return true;
    return false;
  }
  public static int ShownCount { get { return bubbles.Count; } }
  public static int WaitingCount { get { return waiting.Count; } }
  static void Enqueue (Line line)
  {
    if (Speaking (line.Speaker)) {
      waiting.Add (line);
      return;
    }
    Show (line);
  }
  static void Show (Line line, bool hasLastPoint = false, Vector2 lastPoint = default)
  {
    Camera camera = View ();
    list_of_resourcesDB db = list_of_resourcesDB.instance;
    // Without a camera or sprite database the line is dropped, not requeued.
    if (camera == null || db == null) return;
    Transform speaker = line.Follow;
    // A NetId of 0 means no network unit; far lines never follow anything.
    if (!line.Far && speaker == null && line.NetId != 0u && NetworkClient.spawned.TryGetValue (line.NetId, out NetworkIdentity unit) && unit != null) speaker = unit.transform;
    // A queued line whose speaker is gone still shows at the previous
    // bubble's last point.
    if (!line.Far && speaker == null && !hasLastPoint) return;
    Bubble bubble = new Bubble {
      Speaker = line.Speaker,
      Follow = speaker,
      Far = line.Far,
      Point = line.Far ? line.House : lastPoint,
      StartAt = Time.time,
      Stay = line.Seconds,
      Root = new GameObject ("BossShoutBubble"),
    };
    // The head offset is measured once here and not refreshed while the bubble follows.
    if (speaker != null) bubble.TopOffset = TopOffset (speaker);
    Transform root = bubble.Root.transform;
    bubble.Body = Piece (root, "body", ORDER);
    bubble.Tail = Piece (root, "tail", ORDER + 1);
    bubble.Tail.sprite = db.getCachedSpriteFromUi2Atlas (SPRITE_TAIL);
    bubble.Arrow = Piece (root, "arrow", ORDER + 1);
    bubble.Sigil = new GameObject ("sigil").transform;
    bubble.Sigil.SetParent (root, false);
    TextMeshPro text = new GameObject ("text").AddComponent<TextMeshPro> ();
    text.transform.SetParent (root, false);
    text.font = TMP_Settings.defaultFontAsset;
    text.color = TEXT_COLOR;
    text.alignment = TextAlignmentOptions.Center;
    text.textWrappingMode = TextWrappingModes.Normal;
    text.overflowMode = TextOverflowModes.Ellipsis;
    text.richText = false;
    text.rectTransform.pivot = new Vector2 (.5f, .5f);
    // The text area is the largest the box allows, 3.2 by 0.4 units; auto-sizing shrinks the font
    // down to FONT_SIZE_MIN and ellipsis cuts anything beyond two lines.
    text.rectTransform.sizeDelta = new Vector2 (MAX_TEXT_PX, LINE_PX * MAX_LINES) * ART_PX;
    text.enableAutoSizing = true;
    text.fontSizeMax = FONT_SIZE;
    text.fontSizeMin = FONT_SIZE_MIN;
    MeshRenderer renderer = text.GetComponent<MeshRenderer> ();
    renderer.sortingLayerName = "AlwaysAbovePlayer";
    renderer.sortingOrder = ORDER + 2;
    text.text = line.Text;
    // Forces layout now so lineCount and renderedWidth are ready for sizing the box.
    text.ForceMeshUpdate ();
    bubble.Text = text;
    int lines = Mathf.Clamp (text.textInfo.lineCount, 1, MAX_LINES);
    // Box size in art px: text width capped at 160, plus 16 padding, made even so Half.x is whole
    // pixels; rendered 1.01 units is 51 px, 67 padded, then 68, so Half.x is 0.68. Two lines give
    // height 36.
    int wide = Mathf.Min (MAX_TEXT_PX, Mathf.CeilToInt (text.renderedWidth / ART_PX));
    const int PAD = ARROW_PX;
    float width = wide + PAD;
    width += (int) width & 1;
    float height = lines * LINE_PX + ARROW_PX;
    bubble.Half = new Vector2 (width, height) * .5f * ART_PX;
    // In the body's local units, since Piece scales it by ART_SCALE: 68 px becomes 0.68 local and
    // 1.36 world.
    bubble.BodySize = new Vector2 (width, height) / SPRITE_PPU;
    bubbles.Add (bubble);
    Place (bubble, camera);
    // A new near bubble makes every far bubble re-check its placement.
    if (bubble.Look == Bubble.NEAR) for (int i = 0; i < bubbles.Count; i++) if (bubbles[i].Look == Bubble.FAR) bubbles[i].Octant = -1;
    // Starts at POP_FROM_SCALE; Animate grows it to full size.
    root.localScale = Vector3.one * POP_FROM_SCALE;
    // The sigil effect runs for the pop plus the stay, not the fade.
    if (line.Far && line.Sigil != null && VfxPlayer.Instance != null && VfxPlayer.Instance.TryGetDef (line.Sigil, out _)) {
      VfxPlayer.Instance.Play (line.Sigil, new VfxSpot {
        Follow = bubble.Sigil,
        Anchor = VfxAnchor.Body,
        Local = true,
      }, POP_SECONDS + line.Seconds);
    }
  }
  static Camera View ()
  {
    return ObjectHelper.Current != null ? ObjectHelper.Current.GetTrackedMainCamera (null) : Camera.main;
  }
  static SpriteRenderer Piece (Transform parent, string name, int order)
  {
    GameObject go = new GameObject (name);
    SpriteRenderer renderer = go.AddComponent<SpriteRenderer> ();
    renderer.transform.SetParent (parent, false);
    // One pixel of a 100 PPU sprite scaled by ART_SCALE spans ART_PX in world space.
    renderer.transform.localScale = new Vector3 (ART_SCALE, ART_SCALE, 1f);
    renderer.sortingLayerName = "AlwaysAbovePlayer";
    renderer.sortingOrder = order;
    return renderer;
  }
  static float TopOffset (Transform speaker)
  {
    // The speaker's top: a fixed minimum height, raised to its first
    // renderer's bounds and to any visible text above it.
    float top = speaker.position.y + 0.3f;
    VfxTarget target = VfxTarget.Get (speaker);
    if (target != null && target.Renderers.Length > 0 && target.Renderers[0] != null) top = Mathf.Max (top, target.Renderers[0].bounds.max.y);
    foreach (TMP_Text body in speaker.GetComponentsInChildren<TMP_Text> (false))
      if (body.enabled) top = Mathf.Max (top, body.transform.position.y + 0.1f);
    // Returned relative to the speaker plus a 3 px gap: a speaker at y 1.0 with renderer top 1.9
    // gives 0.96.
    return top - speaker.position.y + HEAD_GAP_PX * ART_PX;
  }
  static void Tick (float now)
  {
    if (bubbles.Count == 0) return;
    Camera camera = View ();
    // Walks backwards so RemoveAt skips no entry, and a bubble that Show appends during the loop
    // waits for the next tick.
    for (int i = bubbles.Count - 1; i >= 0; i--) {
      Bubble bubble = bubbles[i];
      float age = now - bubble.StartAt;
      bool dead = bubble.Root == null;
      // A bubble lives for pop, stay and fade, e.g. 0.1 + 2.5 + 0.3 = 2.9 s; a destroyed root or
      // missing camera ends it at once.
      if (!dead && camera != null && age < POP_SECONDS + bubble.Stay + FADE_SECONDS) {
        Animate (bubble, age);
        Place (bubble, camera);
        continue;
      }
      bubbles.RemoveAt (i);
      if (!dead) UnityEngine.Object.Destroy (bubble.Root);
      // The speaker's next queued line takes its place.
      for (int j = 0; j < waiting.Count; j++)
        if (waiting[j].Speaker == bubble.Speaker) {
          Line next = waiting[j];
          waiting.RemoveAt (j);
          // A near bubble hands its last point on so the next line can show even if the speaker is
          // gone; far lines use their own house point. Only one waiting line is taken per ended
          // bubble.
          Show (next, hasLastPoint: !bubble.Far, lastPoint: bubble.Point);
          break;
        }
    }
  }
  static void Animate (Bubble bubble, float age)
  {
    if (!bubble.Popped) {
      // Scale grows from 0.8 to 1 over POP_SECONDS; Popped then stops further scale writes.
      float grow = Mathf.Clamp01 (age / POP_SECONDS);
      bubble.Root.transform.localScale = Vector3.one * Mathf.Lerp (POP_FROM_SCALE, 1f, grow);
      bubble.Popped = grow >= 1f;
    }
    // Alpha stays 1 until pop plus stay, then falls linearly to 0; with Stay 2.5, age 2.75 gives
    // 0.5.
    float alpha = 1f - Mathf.Clamp01 ((age - POP_SECONDS - bubble.Stay) / FADE_SECONDS);
    if (alpha == bubble.Alpha) return;
    bubble.Alpha = alpha;
    Color color = new Color (1f, 1f, 1f, alpha);
    bubble.Body.color = color;
    bubble.Tail.color = color;
    bubble.Arrow.color = color;
    bubble.Text.alpha = alpha;
  }
  static void Place (Bubble bubble, Camera camera)
  {
    Vector2 centre = camera.transform.position;
    Vector2 view = new Vector2 (camera.orthographicSize * camera.aspect, camera.orthographicSize);
    // Near bubbles track the head point while the speaker exists; once it is gone, Point keeps its
    // last value.
    if (!bubble.Far && bubble.Follow != null) bubble.Point = (Vector2) bubble.Follow.position + new Vector2 (0f, bubble.TopOffset);
    Vector2 point = bubble.Point;
    // Far lines always take the far look, and near lines do too while their head point is outside
    // the view rectangle.
    bool far = bubble.Far || Mathf.Abs (point.x - centre.x) > view.x || Mathf.Abs (point.y - centre.y) > view.y;
    int look = far ? Bubble.FAR : Bubble.NEAR;
    SetLook (bubble, look);
    const float margin = SCREEN_MARGIN_PX * ART_PX;
    Vector2 half = bubble.Half;
    Vector2 rootPos;
    if (far) {
      int octant = Octant (point - centre);
      bool vertical = octant == 2 || octant == 6;
      float tipSide = vertical ? 0f : octant == 0 || octant == 1 || octant == 7 ? 1f : -1f;
      float arrowY = octant == 2 ? 1f : -1f;
      rootPos = FarCentre (centre, view, half, octant);
      // CoversNear runs only when the octant changes, including resets to -1 by SetLook and by new
      // near bubbles; its answer is kept in OtherBand.
      if (octant != bubble.Octant) bubble.OtherBand = CoversNear (bubble, rootPos, octant);
      // Mirrors the centre across the camera's y, into the other vertical half.
      if (bubble.OtherBand) rootPos.y = 2f * centre.y - rootPos.y;
      rootPos = Snap (rootPos);
      // Arrow sprite and child positions depend only on octant and size, so they are rebuilt only
      // on an octant change.
      if (octant != bubble.Octant) {
        bubble.Octant = octant;
        bubble.Arrow.sprite = list_of_resourcesDB.instance != null ? list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas (ArrowSprite (octant)) : null;
        const float arrowGap = ARROW_PX * ART_PX * 0.5f + GAP_PX * ART_PX;
        const float sigilGap = SIGIL_OFFSET_PX * ART_PX;
        // The arrow sits past the box edge facing the point, above for north and below for south;
        // the sigil goes on the opposite side, or left for vertical octants.
        bubble.Arrow.transform.localPosition = vertical ? new Vector3 (0f, arrowY * (half.y + arrowGap), 0f) : new Vector3 (tipSide * (half.x + arrowGap), 0f, 0f);
        bubble.Sigil.localPosition = new Vector3 ((vertical ? -1f : -tipSide) * (half.x + sigilGap), 0f, 0f);
      }
    } else {
      float spacing = BORDER_PX * ART_PX;
      float tipY = point.y + spacing;
      // The box's bottom edge sits BORDER_PX (0.16 units) above the head point.
      rootPos = new Vector2 (point.x, tipY + half.y);
      // The box moves above the local player when it would cover them, unless
      // the local player is the speaker.
      GameObject localPlayer = ObjectHelper.Current != null ? ObjectHelper.Current.LocalPlayerObject : null;
      VfxTarget player = localPlayer != null && localPlayer.transform != bubble.Follow ? VfxTarget.Get (localPlayer.transform) : null;
      if (player != null) {
        Vector3 feet = player.Feet;
        // Tests the box, plus the spacing under it, against a 0.6 by 0.8 unit area standing on the
        // player's feet; on overlap the box bottom is lifted to spacing above that area.
        if (Mathf.Abs (rootPos.x - feet.x) < half.x + OWN_HALF_WIDTH && rootPos.y + half.y > feet.y && rootPos.y - half.y - spacing < feet.y + OWN_HEIGHT) rootPos.y = feet.y + OWN_HEIGHT + spacing + half.y;
      }
      rootPos.x = Mathf.Clamp (rootPos.x, centre.x - view.x + half.x + margin, centre.x + view.x - half.x - margin);
      // Keeps the box 6 px inside the view, leaving room for the spacing under it at the bottom.
      rootPos.y = Mathf.Clamp (rootPos.y, centre.y - view.y + half.y + spacing + margin, centre.y + view.y - half.y - margin);
      rootPos = Snap (rootPos);
      bool right = point.x > rootPos.x;
      float max = half.x - 14 * ART_PX;
      // The tail aims at the speaker, pulled 4.5 px toward the centre and kept 14 px inside each
      // box edge; Half.x 0.68 allows plus or minus 0.40.
      float tipX = Mathf.Clamp (point.x - rootPos.x + (right ? -TAIL_TIP_PX : TAIL_TIP_PX) * ART_PX, -max, max);
      bubble.Tail.flipX = right;
      bubble.Tail.transform.localPosition = new Vector3 (tipX, -half.y - HEAD_GAP_PX * ART_PX, 0f);
    }
    bubble.Root.transform.position = new Vector3 (rootPos.x, rootPos.y, 0f);
  }
  static void SetLook (Bubble bubble, int look)
  {
    // Look starts at -1, so the first Place always sets the sprites; resetting Octant makes the
    // far branch rebuild its arrow and overlap check.
    if (bubble.Look == look) return;
    bubble.Look = look;
    bubble.Octant = -1;
    list_of_resourcesDB db = list_of_resourcesDB.instance;
    if (db != null) bubble.Body.sprite = db.getCachedSpriteFromUi2Atlas (look == Bubble.FAR ? SPRITE_FAR : SPRITE_NEAR);
    bubble.Body.drawMode = SpriteDrawMode.Sliced;
    bubble.Body.size = bubble.BodySize;
    bubble.Tail.enabled = look == Bubble.NEAR;
    bubble.Arrow.enabled = look == Bubble.FAR;
  }
  static Vector2 Snap (Vector2 point)
  {
    // Rounds to the 0.02 grid so bubbles line up with art pixels, e.g. 1.013 becomes 1.02.
    return new Vector2 (Mathf.Round (point.x / ART_PX) * ART_PX, Mathf.Round (point.y / ART_PX) * ART_PX);
  }
  /// <summary>
  /// -1 means no idle line picked yet.
  /// </summary>
  static int lastIdleIndex = -1;

  sealed class Bubble
  {
    public const int NEAR = 0;
    public const int FAR = 1;
    public long Speaker;
    public Transform Follow;
    public bool Far;
    /// <summary>
    /// The head point for near bubbles, the target point the arrow faces for far ones.
    /// </summary>
    public Vector2 Point;
    public float TopOffset;
    public float StartAt;
    public float Stay;
    public Vector2 Half;
    public Vector2 BodySize;
    public GameObject Root;
    public SpriteRenderer Body;
    public SpriteRenderer Tail;
    public SpriteRenderer Arrow;
    public TextMeshPro Text;
    public Transform Sigil;
    public int Look = -1;
    /// <summary>
    /// Octant the arrow was last built for; -1 forces a rebuild and an overlap check.
    /// </summary>
    public int Octant = -1;
    public float Alpha = 1f;
    /// <summary>
    /// Whether the far bubble is moved to the other vertical half to clear a near bubble.
    /// </summary>
    public bool OtherBand;
    public bool Popped;
  }

  sealed class Ticker : ITickable
  {
    public void OnTick (float deltaTime)
    {
      // Passes the current time because bubble ages are measured from StartAt.
      Tick (Time.time);
    }
  }

  struct Line
  {
    public long Speaker;
    /// <summary>
    /// Network id used to find the unit to follow; 0 means none.
    /// </summary>
    public uint NetId;
    public Transform Follow;
    public bool Far;
    public Vector2 House;
    public string Sigil;
    public string Text;
    public float Seconds;
  }
}
