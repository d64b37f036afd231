/*
 * Places the quest detail panel next to its anchor group and builds the HUD's chat, bug-report,
 * combat-mode and combat-action widgets. Placement runs across frames on one QuestDetailPlacement:
 * ProcessQuestDetail reads the inputs and resets the state when they change,
 * BuildQuestDetailCandidates measures and collects candidate rectangles, and ApplyQuestDetail
 * writes one candidate at a time into the panel's style. After each write, the layout must settle
 * (QuestDetailSettled) before its measured bounds are judged. A rejected result gets one
 * grid-snapped retry from CorrectQuestDetail, and then the next candidate is tried until one is
 * accepted or none are left. The widget builders read Data and register click and hold handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using Cyrolin.UI;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
public sealed partial class HudView : IDisposable
{
		/// <summary>
		/// Returns false only when a measurement fails. Candidates and rejections collect in local
		/// lists and reach the state only at the end, so a failed build leaves the state unchanged
		/// and built stays false for a retry.
		/// </summary>
		private bool BuildQuestDetailCandidates(QuestDetailPlacement state)
		{
			var input = state.inputs;
			// Vertical candidates use this width, capped at 480 and otherwise the safe width less
			// 16, in unscaled units. For example, safe width 1016 at scale 2 gives min(480, 500) =
			// 480; at scale 4 it gives 250.
			float preferred = Mathf.Min(480f, (input.safe.width - 16f) / input.scale);
			var candidates = new List<QuestDetailCandidate>();
			var rejections = new List<string>();
			foreach (var direction in new[] { "left", "right", "above", "below" })
			{
				bool horizontal = direction == "left" || direction == "right";
				bool left = direction == "left";
				// edge is the side of the group, 8 units out, that the panel grows from. outer is
				// the safe-area limit, 8 units in, that the panel must not cross.
				var edge = left ? input.group.xMin - 8f : input.group.xMax + 8f;
				var outer = left ? input.safe.xMin + 8f : input.safe.xMax - 8f;
				// Each protected rectangle's near side, plus outer, gives a width measured from
				// edge. Widths that are not positive, or that would pass outer, are dropped. Every
				// candidate in one direction shares edge and outer, so the grouping keeps only the
				// narrowest fitting width. For example, edge 292, outer 8 and bounds ending at 100
				// and 250 give widths 192, 42 and 284; all three fit, so 42 is kept.
				var widths = horizontal
					? input.bounds.Select(rect => left ? rect.xMax : rect.xMin).Append(outer).Select(value => left ? edge - value : value - edge).Distinct().Select(width => new QuestDetailCandidate { direction = direction, width = width, edge = edge, outer = outer }).Where(candidate => candidate.width > 0f && (left ? candidate.edge - candidate.width >= candidate.outer : candidate.edge + candidate.width <= candidate.outer))
						.GroupBy(candidate => new { candidate.outer, candidate.edge }).Select(group => group.OrderBy(candidate => candidate.width).First()).OrderByDescending(candidate => candidate.width).ToArray()
					: new[] { new QuestDetailCandidate { direction = direction, width = preferred, edge = edge, outer = outer } };
				foreach (var item in widths)
				{
					float width = item.width;
					// Measures the text at this width. Any failure aborts the whole build, so
					// partial results are never stored.
					if (!MeasureQuestDetail(state, width, out var raw, out var height))
						return false;
					item.measurement = raw;
					bool produced = false;
					// The default reason applies when QuestDetailRects yields no rectangle. A
					// width at or below input.horizontal means the text has no room.
					string rejected = width <= input.horizontal ? "no text space" : "no finite clear edge";
					foreach (var desired in QuestDetailRects(input, item, new Vector2(width * input.scale, height)))
					{
						var rejection = QuestDetailReject(input, desired);
						if (rejection != null)
							rejected = rejection;
						else
						{
							// Every rectangle that passes the reject check becomes its own
							// candidate, so one width can produce several.
							candidates.Add(new QuestDetailCandidate { direction = direction, width = width, edge = edge, outer = item.outer, origin = item.origin, measurement = raw, desired = desired });
							produced = true;
						}
					}
					// A width is logged as rejected only when none of its rectangles survived, and
					// the log keeps the last reason seen.
					if (!produced)
						rejections.Add($"{direction} width={QuestDetailFloat(width)} raw={QuestDetailVector(raw)} source=own-width-text rejected={rejected}");
				}
			}
			state.candidates.AddRange(candidates);
			state.rejections.AddRange(rejections);
			// Marks the build as done so ProcessQuestDetail does not rebuild until the inputs
			// change.
			state.built = true;
			return true;
		}
		/// <summary>
		/// Reports true only when the panel's layout, world bounds and label content rect are valid
		/// and match a sample taken on an earlier frame. At least two frames after a write are
		/// therefore needed. actual is always set, even when false is returned.
		/// </summary>
		private bool QuestDetailSettled(QuestDetailPlacement state, out Rect actual)
		{
			actual = QuestDetailLocalBounds(state.panel);
			var layoutRect = state.panel.layout;
			var contentRect = state.label.contentRect;
			if (!QuestDetailBoundsValid(layoutRect) || !QuestDetailBoundsValid(actual) || !QuestDetailBoundsValid(contentRect))
				return false;
			// Retained layout settles asynchronously. Never sample in the frame that applied a write.
			if (Time.frameCount <= state.appliedFrame)
				return false;
			// Uses the comparison from before this frame's sample is stored. A fresh sample, with
			// sampleFrame at -1, or a second call in the same frame, can never count as stable.
			bool stable = state.sampleFrame >= 0 && Time.frameCount > state.sampleFrame && layoutRect.Equals(state.sampleLayout) && actual.Equals(state.sampleWorld) && contentRect.Equals(state.sampleContent);
			// Stores the sample at most once per frame, so repeated calls in one frame still
			// compare against the earlier frame.
			if (state.sampleFrame != Time.frameCount)
			{
				state.sampleFrame = Time.frameCount;
				state.sampleLayout = layoutRect;
				state.sampleWorld = actual;
				state.sampleContent = contentRect;
			}
			return stable;
		}
		/// <summary>
		/// Writes the candidate's width, left and top as pixel styles and sets the scale from the
		/// inputs. Then it restarts the settle cycle.
		/// </summary>
		private void ApplyQuestDetail(QuestDetailPlacement state, QuestDetailCandidate candidate)
		{
			var changes = new List<string>();
			// Always writes the value. A change is logged only when the current style is a keyword
			// or is not exactly this pixel value.
			void Set(string name, StyleLength current, float value, Action<float> write)
			{
				var authored = QuestDetailFloat(value);
				if (current.keyword != StyleKeyword.Undefined || !QuestDetailExactPixel(current, value))
					changes.Add($"{name}:{QuestDetailLength(current)}->{authored}px");
				write(value);
			}
			// The style width is the unscaled candidate width. The scale set below makes the
			// rendered width equal width times scale.
			Set("width", state.panel.style.width, candidate.width, value => state.panel.style.width = value);
			Set("left", state.panel.style.left, candidate.desired.x, value => state.panel.style.left = value);
			Set("top", state.panel.style.top, candidate.desired.y, value => state.panel.style.top = value);
			var scale = new Scale(new Vector3(state.inputs.scale, state.inputs.scale, 1f));
			// Writes scale only when it differs, to avoid a needless style change.
			if (state.panel.style.scale.keyword != StyleKeyword.Undefined || !state.panel.style.scale.value.Equals(scale))
			{
				changes.Add($"scale:{QuestDetailVector(state.panel.style.scale.value.value)}->{QuestDetailVector(scale.value)}");
				state.panel.style.scale = scale;
			}
			// Resetting sampleFrame to -1 and recording appliedFrame make QuestDetailSettled wait
			// at least one frame and then take a fresh pair of samples.
			state.applied = true; state.complete = false; state.appliedFrame = Time.frameCount; state.sampleFrame = -1;
			RequestQuestDetail(state, "settle");
		}
		/// <summary>
		/// Tries one correction from the measured bounds. It sets corrected first, so a later
		/// failure counts as the correction having been spent; only a failed remeasure clears it
		/// again. Returns true only when a corrected rectangle passes every check and is applied.
		/// </summary>
		private bool CorrectQuestDetail(QuestDetailPlacement state, QuestDetailCandidate candidate, Rect actual)
		{
			var input = state.inputs;
			candidate.corrected = true;
			// bias is how far the rendered width goes past width times scale, never negative.
			float bias = Mathf.Max(0f, actual.width - candidate.width * input.scale);
			// Compensate after the grid snap so accepted geometry does not add the measured bias twice.
			float biasGridPixels = Mathf.Ceil(bias * input.grid) / input.grid;
			// For example, width 200 at scale 1.5 expects 300. If actual is 301.3, bias is 1.3;
			// with grid 2, ceil(2.6) / 2 = 1.5, so width becomes 200 - 1.5 / 1.5 = 199.
			float width = candidate.width - biasGridPixels / input.scale;
			if (candidate.direction == "left" || candidate.direction == "right")
			{
				// start and end bound the strip between outer and edge in increasing x, whichever
				// side the panel is on.
				float start = candidate.direction == "left" ? candidate.outer : candidate.edge;
				float end = candidate.direction == "left" ? candidate.edge : candidate.outer;
				float move = Mathf.Ceil((QuestDetailGridX(input, Mathf.Max(start, actual.x), true) - actual.x) * input.grid) / input.grid;
				candidate.origin = actual.x + move;
				// Caps the width so the origin plus the scaled width plus bias stays within end,
				// and floors it to the grid so rounding cannot push it over.
				width = Mathf.Floor(Mathf.Min(width, (end - candidate.origin - bias) / input.scale) * input.grid) / input.grid;
			}
			var size = actual.size;
			var measurement = candidate.measurement;
			bool narrowed = width < candidate.width;
			if (narrowed)
			{
				// A failed remeasure clears corrected so ProcessQuestDetail reports the result as
				// inconclusive instead of rejecting the candidate.
				if (!MeasureQuestDetail(state, width, out measurement, out float heightValue))
				{
					candidate.corrected = false;
					return false;
				}
				// Returns without clearing corrected, so the caller moves on to the next
				// candidate.
				if (width <= input.horizontal || heightValue <= 0f)
					return false;
				// The predicted size keeps the measured bias, because the rendered panel is
				// expected to run over by the same amount again.
				size = new Vector2(width * input.scale + bias, heightValue);
			}
			foreach (var desired in QuestDetailRects(input, candidate, size))
			{
				if (QuestDetailReject(input, desired) != null)
					continue;
				float horizontal = desired.x - actual.x;
				float vertical = desired.y - actual.y;
				// Tries the floor and the ceiling of each offset on the grid. Distinct drops the
				// duplicate when the offset already lies on the grid.
				var horizontalSnaps = new[] { Mathf.Floor(horizontal * input.grid), Mathf.Ceil(horizontal * input.grid) }.Distinct();
				var verticalSnaps = new[] { Mathf.Floor(vertical * input.grid), Mathf.Ceil(vertical * input.grid) }.Distinct();
				foreach (float x in horizontalSnaps)
				{
					foreach (float y in verticalSnaps)
					{
						float moveX = x / input.grid;
						float moveY = y / input.grid;
						var rect = new Rect(actual.x + moveX, actual.y + moveY, size.x, size.y);
						// Each snapped rectangle must pass the general check and also stay in its
						// direction's band: between outer and edge horizontally, or 8 units clear
						// of the group vertically.
						if (QuestDetailReject(input, rect) != null || candidate.direction == "left" && (rect.xMin < candidate.outer || rect.xMax > candidate.edge) ||
							candidate.direction == "right" && (rect.xMin < candidate.edge || rect.xMax > candidate.outer) ||
							candidate.direction == "above" && rect.yMax > input.group.yMin - 8f ||
							candidate.direction == "below" && rect.yMin < input.group.yMax + 8f)
							continue;
						candidate.width = width;
						candidate.measurement = measurement;
						candidate.source = narrowed ? "own-width-text-after-inward-width" : "settled-size";
						// The new rectangle is found in measured coordinates, but the move is
						// added to the current style left and top, because ApplyQuestDetail writes
						// style values.
						candidate.desired = new Rect(state.panel.style.left.value.value + moveX, state.panel.style.top.value.value + moveY, size.x, size.y);
						ApplyQuestDetail(state, candidate);
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Advances placement by one step per call and depends on being called again after each
		/// RequestQuestDetail. It ends in one of three ways: complete, noFit, or waiting to settle.
		/// </summary>
		private void ProcessQuestDetail(QuestDetailPlacement state)
		{
			if (!ReadQuestDetailInputs(state, out var input, out var rejection))
			{
				state.complete = false;
				QuestDetailSummary(state, rejection); return;
			}
			// Any change in inputs discards all candidates and progress. The panel's current
			// styles stay as they are until the next candidate is applied.
			if (!input.Same(state.inputs))
			{
				state.scratch = state.inputs ?? new QuestDetailInputs();
				state.inputs = input;
				state.candidates.Clear(); state.rejections.Clear();
				state.next = 0; state.applied = state.complete = state.noFit = state.built = false; state.sampleFrame = -1;
				QuestDetailSummary(state, "inputs-changed");
			}
			// A failed build returns without setting built, so the next call tries again.
			if (!state.built && !BuildQuestDetailCandidates(state))
				return;
			if (state.noFit)
				return;
			if (state.applied)
			{
				// Keeps asking for settle passes until two matching samples are seen.
				if (!QuestDetailSettled(state, out var actual))
				{
					RequestQuestDetail(state, "settle");
					QuestDetailSummary(state, "settle");
					return;
				}
				var current = state.candidates[state.next];
				// Accepts when the settled bounds pass the reject check. questDetailScale is
				// recorded only on the first acceptance.
				if (QuestDetailReject(input, actual) is not { } finalRejection)
				{
					if (!state.complete)
					{
						state.complete = true;
						questDetailScale = input.scale;
						QuestDetailSummary(state, "accept");
					}
					return;
				}
				state.complete = false;
				// After an applied layout has settled, try one correction derived from its measured pixels.
				if (!current.corrected && CorrectQuestDetail(state, current, actual))
					return;
				// Reached only when a remeasure failed. The candidate stays applied and
				// uncorrected, so the next call settles and tries the correction again.
				if (!current.corrected)
				{
					QuestDetailCancellation(state, "inconclusive");
					return;
				}
				current.rejection = finalRejection + " actual=" + QuestDetailRect(actual);
				state.rejections.Add($"{current.direction} width={QuestDetailFloat(current.width)} {current.rejection}");
				// Records why the candidate was rejected and moves to the next one. Clearing
				// applied lets the code below apply it in this same call.
				state.next++; state.applied = false;
			}
			if (state.next < state.candidates.Count)
				ApplyQuestDetail(state, state.candidates[state.next]);
			else
			{
				// noFit stops all later calls until the inputs change. The warning is logged
				// whatever the build symbols.
				state.noFit = true; QuestDetailSummary(state, "finite-no-fit");
				Debug.LogWarning("[WARNING][HudView][FitQuestDetail] Finite candidates rejected; placement is not accepted. safe=" +
					QuestDetailRect(input.safe) + " group=" + QuestDetailRect(input.group) + " scale=" + QuestDetailFloat(input.scale) + " protected=" + QuestDetailProtected(input) + " rejections=" + string.Join(";", state.rejections));
			}
		}
		/// <summary>
		/// Round-trip formatting in the invariant culture keeps logged numbers exact and the same
		/// in every locale.
		/// </summary>
		private static string QuestDetailFloat(float value) => value.ToString("R", CultureInfo.InvariantCulture);
		private static string QuestDetailRect(Rect r) => "(" + QuestDetailFloat(r.x) + "," + QuestDetailFloat(r.y) + "," + QuestDetailFloat(r.width) + "," + QuestDetailFloat(r.height) + ")";
		private static string QuestDetailVector(Vector2 v) => "(" + QuestDetailFloat(v.x) + "," + QuestDetailFloat(v.y) + ")";
		private static string QuestDetailVector(Vector3 v) => "(" + QuestDetailFloat(v.x) + "," + QuestDetailFloat(v.y) + "," + QuestDetailFloat(v.z) + ")";
		private static string QuestDetailLength(StyleLength v) { return v.keyword + ":" + v.value.unit + ":" + QuestDetailFloat(v.value.value); }
		private static bool QuestDetailExactPixel(StyleLength v, float value) => v.value.unit == LengthUnit.Pixel && v.value.value.Equals(value);
		/// <summary>
		/// Pairs each name with the bounds at the same index, so bounds must be at least as long as
		/// names.
		/// </summary>
		private static string QuestDetailProtected(QuestDetailInputs input) => string.Join(";", input.names.Select((name, i) => name + "=" + QuestDetailRect(input.bounds[i])));
		/// <summary>
		/// Calls to this and the other UNITY_EDITOR-conditional methods below are compiled only
		/// when that symbol is defined. Elsewhere the call and the evaluation of its arguments are
		/// dropped.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void QuestDetailTrace(QuestDetailPlacement state, string phase, string detail) {}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void QuestDetailSummary(QuestDetailPlacement state, string result) {}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private static void QuestDetailEnqueue(QuestDetailPlacement state) {}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void QuestDetailQueue(QuestDetailPlacement state, bool joined) {}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void QuestDetailEntry(QuestDetailPlacement state, TimerState timer, bool current) {}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void QuestDetailCancellation(QuestDetailPlacement state, string reason)
		{
			QuestDetailRequestCount(state); QuestDetailCallback(state); QuestDetailOperationCount(state);
		}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private static void QuestDetailRequestCount(QuestDetailPlacement state) {}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private static void QuestDetailCallback(QuestDetailPlacement state) {}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private static void QuestDetailOperationCount(QuestDetailPlacement state) {}
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private static void QuestDetailWriteCount(QuestDetailPlacement state, int count) { }
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private static void QuestDetailResetCounts(QuestDetailPlacement state) { }
		/// <summary>
		/// Centres a 96-high slot 116 above the bottom. Its width is width less 24, capped at 310
		/// and at least 48. For example, width 1000 gives 310 at x 345; width 60 gives 48 at x 6.
		/// </summary>
		private Rect ChatSlot()
		{
			float w = Mathf.Max(48f, Mathf.Min(310f, width - 24f));
			return new Rect((width - w) / 2f, height - 116f, w, 96f);
		}
		private void Chat()
		{
			var slot = ChatSlot();
			float w = slot.width;
			var root = Widget("chat", slot.x, slot.y, slot.width, slot.height);
			// Clears the per-row caches before the rebuild so rows from an earlier, longer message
			// list do not linger.
			Array.Clear(chatMessageLabels, 0, chatMessageLabels.Length);
			Array.Clear(chatMessageSources, 0, chatMessageSources.Length);
			Array.Clear(chatMessageRendered, 0, chatMessageRendered.Length);
			root.style.opacity = Data.chatOpacity;
			// Shows at most two messages. Rows are 53 apart and 49 high, which leaves a 4-unit
			// gap, and the first row is dimmed.
			for (int i = 0; i < Mathf.Min(2, Data.chat.Length); i++)
			{
				var message = Data.chat[i];
				var row = Node(root, $"hud-chat-{i}", null);
				Place(row, 0f, i * 53, w, 49f);
				row.style.overflow = Overflow.Hidden;
				var back = new HudDrawing("chat-back", false);
				back.AddToClassList("hud-fill");
				row.Add(back);
				if (i == 0)
					row.style.opacity = 0.72f;
				row.style.borderLeftWidth = 1f;
				InventoryPresentation.BindPalette(row, "border-left", "--ui-chat-mint",
					colour => row.style.borderLeftColor = colour);
				var heading = Node(row, "hud-chat-heading", "hud-chat-heading");
				// Sender data takes precedence for the name, badges and role. The message's own
				// fields are the fallback, and an empty string is the last resort.
				var nameLabel = new Label(message.sender?.NameMarkup ?? message.name ?? "") { enableRichText = true, pickingMode = PickingMode.Ignore };
				MenuTextStyles.SetFontSize(nameLabel, 16f, 16f);
				nameLabel.AddToClassList("chat-name");
				nameLabel.AddToClassList("hud-ellipsis");
				heading.Add(nameLabel);
				// Message badge names are resolved through Art, and any that resolve to null are
				// dropped.
				var badges = message.sender?.Badges ?? message.badges.Select(Art).Where(sprite => sprite != null).ToArray();
				foreach (var badge in badges)
				{
					var image = new Image { sprite = badge, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
					image.AddToClassList("chat-badge");
					heading.Add(image);
				}
				var roleLabel = new Label(message.sender?.Context ?? message.role ?? "") { enableRichText = false, pickingMode = PickingMode.Ignore };
				MenuTextStyles.SetFontSize(roleLabel, 16f, 16f);
				roleLabel.AddToClassList("hud-chat-context");
				roleLabel.AddToClassList("hud-ellipsis");
				heading.Add(roleLabel);
				// The body is the other way round: the message text comes first and the sender's
				// body is the fallback.
				var source = message.message ?? message.sender?.Body ?? "";
				var rendered = ItemLinkNames.FormatEnchantSprites(source);
				var copy = Text(row, rendered, 8f, 26f, w - 16f, 23f, 16);
				copy.AddToClassList("hud-ellipsis");
				copy.AddToClassList("chat-copy");
				copy.emojiFallbackSupport = true;
				// The three caches share the row index, so the label, raw source and rendered text
				// for a row stay matched.
				chatMessageLabels[i] = copy;
				chatMessageSources[i] = source;
				chatMessageRendered[i] = rendered;
				copy.EnableInClassList("chat-player-copy", message.sender?.IsPlayer ?? false);
				ItemLinkChips.Sync(copy);
			}
		}
		/// <summary>
		/// Opening the bug report is skipped while Editing.
		/// </summary>
		private void ReportButton(float left, float top)
		{
			var button = Control(Widget("report", left, top, 52f, 52f), "hud-report", null, () =>
			{
				if (!Editing)
					BugReportPanelController.Instance?.RequestOpen("Report bug");
			}, false);
			MenuTooltipHost.Ask(button, true);
			// The binder returns an empty string; its real effect is to set the localized tooltip.
			localization.Bind(button, () => { button.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.bugreport.entry", "Report"); return string.Empty; });
			Icon(button, "bug_report_v3", 6f, 6f, PartyHeaderHeight, PartyHeaderHeight);
		}
		/// <summary>
		/// On PC the report button sits 16 from the right at y 170, and the mode button sits 8 to
		/// its left. For example, width 1280 gives report x 1212 and mode x 1152. Otherwise the
		/// mode button's position depends on ChatFits.
		/// </summary>
		private void CombatMode()
		{
			bool desktop_layout = HudLayoutRules.PcHud;
			float chat_y = 170f;
			float report_x = width - 16f - 52f;
			if (desktop_layout)
				ReportButton(report_x, chat_y);
			var modeHost = desktop_layout ? Widget("mode", report_x - 8f - 52f, chat_y, 52f, 52f) : Widget("mode", width - (ChatFits ? 192 : 220), ChatFits ? 194 : 76, 52f, 52f);
			ModeButton(modeHost);
		}
		private void ModeButton(VisualElement modeHost)
		{
			// Cancels and unregisters the previous hold manipulator so rebuilds do not stack
			// handlers.
			if (modeHold != null)
			{
				modeHold.Cancel(); presses.Remove(modeHold); modeHold = null;
			}
			fire = null;
			// The button is still built when hidden, so it can be shown without a rebuild.
			modeHost.style.display = Data.ShowPvpMode ? DisplayStyle.Flex : DisplayStyle.None;
			var button = Control(modeHost, "hud-mode", null, null, false);
			if (Data.pvpAvailable && Data.mode == "PK")
			{
				ApplyBackgroundToken(button, "--color-danger");
				fire = new HudDrawing("fire", false);
				button.Add(fire);
				Place(fire, 14f, QuestLineRoom, 24f, 24f);
			}
			Icon(button, "hud_v3_skull_" + Data.mode.ToLowerInvariant(), 14f, 14f, 24f, 24f);
			// A locked button only sends a locked notice, and checks the lock again at click time.
			// It gets no hold manipulator.
			if (Data.pvpModeLocked)
			{
				button.AddToClassList("hud-mode-locked");
				button.clicked += () => { if (CombatAllowed() && Data.pvpModeLocked) Request("mode-area-locked"); };
				return;
			}
			// Removes the default click so only the hold manipulator drives the button.
			button.clickable = null;
			var progress = new HudDrawing("hold", false) { Value = 0f };
			button.Add(progress); progress.AddToClassList("hud-fill");
			// The second callback moves Hunt to Passive and any other mode to Hunt. The third asks
			// for PK when eligible and not already in PK, sends a notice when not eligible, and
			// does nothing when already in PK. The progress callback repaints the fill.
			var hold = new HudPressManipulator(() => CombatAllowed() && Data.pvpAvailable,
				() => Request("mode:" + (Data.mode == "Hunt" ? "Passive" : "Hunt")),
				() => { if (Data.mode != "PK" && Data.pkEligible) Request("mode:PK"); else if (!Data.pkEligible) Request("mode-unavailable"); },
				0.35f, value => { progress.Value = value; progress.MarkDirtyRepaint(); });
			button.AddManipulator(hold); presses.Add(hold); modeHold = hold;
		}
		private void Combat()
		{
			CombatMode();
			// Six slots show both skill sets; three show only the active set through SkillIndex. A
			// missing skill becomes an empty slot.
			for (int slot = 0; slot < (Data.sixSkills ? 6 : 3); slot++)
			{
				int actual_slot = SkillIndex(slot);
				float size = HudLayoutRules.SkillSize(slot);
				var rect = HudLayoutRules.SkillRect(slot, width, height);
				Ability(Widget("skill" + slot, rect.x, rect.y, size, size), "hud-skill-" + slot, actual_slot < Data.skills.Length ? Data.skills[actual_slot] : null, actual_slot, size, true, SkillKeyHint(slot));
			}
			for (int i = 0; i < 2; i++)
				Ability(Widget(i == 0 ? "hp-potion" : "mp-potion", width - 132f + i * 60, height - 240f, 52f, 52f), "hud-potion-" + i, i < Data.potions.Length ? Data.potions[i] : null, i, 52f, false, PotionKeyHint(i));
			// The loot button appears only when the hud.loot.button preference is 1, which is not
			// the default. Swap is hidden with six skills.
			foreach (var (id, left, top, size, caption) in new[] { ("swap", width - 200f, height - 80f, 52f, (string)null), ("target", width - 140f, height - 88f, 60f, "Attack"), ("loot", width - 72f, height - 88f, 60f, "Loot") })
				if (id != "loot" || PlayerPrefs.GetInt("hud.loot.button", 0) == 1)
					if (id != "swap" || !Data.sixSkills)
					{
						var button = Control(Widget(id, left, top, size, size), "hud-" + id, caption, () => Request(id), id != "swap");
						if (id == "target") localization.Bind(button.Q<Label>("caption"), () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.skills.screen.attack", "Attack"));
						var icon = Icon(button, "hud_v3_" + id, size * 0.15f, size * 0.15f, size * 0.7f, size * 0.7f);
						if (id == "swap")
						{
							icon.name = "hud-swap-icon";
							FlipSwapIcon(icon);
						}
						button.AddToClassList("hud-icon-action");
						// Each action gets the key hint for its own binding.
						KeyHint(button, KeyName(id == "swap" ? "skill_swap" : id == "target" ? "auto_aim" : "pick_up_item"), "hud-key", size);
					}
			Joystick();
		}
		/// <summary>
		/// For example, with skillSet 1, slot 2 maps to 5, and slot 4 stays 4.
		/// </summary>
		private int SkillIndex(int slot)
		{
			// Only the first three slots follow the active skill set.
			return slot < 3 ? slot + Data.skillSet * 3 : slot;
		}
		private static string PotionKeyHint(int potion) => KeyName(potion == 0 ? "hp_potion" : "mp_potion");
		/// <summary>
		/// Mirrors the swap icon horizontally while skill set 1 is active.
		/// </summary>
		private void FlipSwapIcon(VisualElement icon)
		{
			if (icon != null)
				icon.style.scale = new Scale(new Vector3(Data.skillSet == 1 ? -1f : 1f, 1f, 1f));
		}
}
}
