/*
 * Keeps a first-in, first-out queue of HUD notices in which only the head counts down, plus a
 * table of per-group cooldowns that blocks repeats. Callers pass a resolver rather than text. The
 * queue resolves it on enqueue to size the display time and to merge a repeat of the same text
 * into the existing entry, and again whenever the text is read. The enqueue paths differ only in
 * whether they raise a repeat count, record a cooldown, or tag the entry with its group. The host
 * calls Advance with elapsed seconds to age the head.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyrolin.UI.Hud
{
    // Holds the oldest notice so a new one cannot redirect a line being read.
    // Callers localize lazily, so repeating the same message cannot grow unbounded.
    public sealed class HudNoticeQueue
    {
        public const float RepeatCooldownSeconds = 600f;
        /// <summary>
        /// Tips pass this as their requested display seconds, and the length of the text can still
        /// stretch it.
        /// </summary>
        public const float ShortRepeatCooldownSeconds = 4f;
        /// <summary>
        /// Oldest first: index 0 is the notice on screen and the only one whose Remaining is aged.
        /// </summary>
        private readonly List<Notice> _notices = new List<Notice>();
        /// <summary>
        /// Maps a group key to the clock time before which that group may not enqueue again;
        /// expired entries stay here but are ignored.
        /// </summary>
        private readonly Dictionary<string, float> _suppressedUntil =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// When set, this replaces the real-time clock for every cooldown check.
        /// </summary>
        internal Func<float> Clock;
        private float Now =>
            Clock == null ? Time.realtimeSinceStartup : Clock();

        public Notice Current => _notices.Count == 0 ? null : _notices[0];
        public int PendingCount => Mathf.Max(0, _notices.Count - 1);
        public bool IsSuppressed(string groupKey)
        {
            if (string.IsNullOrEmpty(groupKey)) { return false; }
            // A recorded cooldown blocks only while it still lies in the future.
            if (_suppressedUntil.TryGetValue(groupKey, out float until) && Now < until)
                return true;
            // A queued notice tagged with the group also blocks it. Only TryEnqueueWhileAbsent
            // tags notices, so this check is what keeps that path to one entry.
            foreach (Notice notice in _notices)
            {
                if (notice.groupKey == groupKey)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Display time is the larger of the requested seconds (3 when not finite) and 0.065 s per
        /// character clamped to 3–30 s. A 100-character text with 4 s requested gives max(4, 6.5) =
        /// 6.5 s, and a 20-character text with 5 s gives max(5, 3) = 5 s.
        /// </summary>
        private static float ComputeDuration(string key, float seconds) =>
            Mathf.Max(float.IsFinite(seconds) ? seconds : 3f,
                Mathf.Clamp(key.Length * 0.065f, 3f, 30f));

        public bool TryEnqueueOnce(
            string groupKey,
            Func<string> resolve,
            float seconds,
            float cooldownSeconds = RepeatCooldownSeconds)
        {
            return EnqueueOnce(groupKey, resolve, seconds, cooldownSeconds, null, null);
        }

        // A tip shown at most once per repeat cooldown, carrying its own
        // visibility predicate and icon.
        internal bool TryEnqueueTipOnce(string groupKey, Func<string> resolve, Func<bool> canShow, string icon)
        {
            return EnqueueOnce(groupKey, resolve, ShortRepeatCooldownSeconds,
                RepeatCooldownSeconds, canShow, icon);
        }

        private bool EnqueueOnce(
            string groupKey,
            Func<string> resolve,
            float seconds,
            float cooldownSeconds,
            Func<bool> canShow,
            string icon)
        {
            if (resolve == null || string.IsNullOrEmpty(groupKey)) { return false; }
            // This is checked before resolving, so a blocked group never pays for resolving its
            // text.
            if (IsSuppressed(groupKey)) { return false; }
            string key = resolve();
            if (string.IsNullOrWhiteSpace(key)) { return false; }

            float duration = ComputeDuration(key, seconds);
            // The block never ends before the notice's own display time. A 600 s cooldown with a
            // 6.5 s duration blocks for 600 s, while a zero or negative cooldown blocks for 6.5 s.
            _suppressedUntil[groupKey] = Now + Mathf.Max(
                Mathf.Max(0f, cooldownSeconds),
                duration
            );
            // The notice is queued without its group key, so the cooldown alone blocks repeats on
            // this path; resolve runs a second time inside.
            EnqueueInternal(resolve, seconds, false, null, canShow, icon);
            return true;
        }

        public bool TryEnqueueWhileAbsent(string groupKey, Func<string> resolve, float seconds)
        {
            if (resolve == null || string.IsNullOrEmpty(groupKey) || IsSuppressed(groupKey))
                return false;
            // No cooldown is recorded. The group is blocked only while its tagged notice is still
            // queued, and may enqueue again once that notice expires or is dismissed.
            return EnqueueInternal(resolve, seconds, false, groupKey);
        }

        public void ResetSuppression(string groupKey)
        {
            // This clears only the cooldown; a notice of the group still in the queue keeps
            // IsSuppressed true.
            if (!string.IsNullOrEmpty(groupKey))
                _suppressedUntil.Remove(groupKey);
        }

        public void ResetSuppressionPrefix(string prefix)
        {
            if (string.IsNullOrEmpty(prefix) || _suppressedUntil.Count == 0) { return; }
            // Matches are collected first and removed afterwards, so the dictionary is not changed
            // while its keys are being enumerated. The list is allocated only when a key matches.
            List<string> keys = null;
            foreach (string key in _suppressedUntil.Keys)
            {
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) { continue; }
                keys ??= new List<string>();
                keys.Add(key);
            }
            if (keys == null) { return; }
            for (int i = 0; i < keys.Count; i++)
                _suppressedUntil.Remove(keys[i]);
        }

        public void Enqueue(Func<string> resolve, float seconds)
        {
            // These notices are ungrouped and counted: a repeat of text already queued raises that
            // entry's Count instead of adding a line.
            EnqueueInternal(resolve, seconds, true);
        }

        // Drops the current tip once its `canShow` predicate says it may not show.
        internal void DiscardHiddenTip()
        {
            Notice notice = Current;
            // Only the head is tested. A notice with no predicate is kept, because a null canShow
            // yields null, not false.
            if (notice != null && notice.canShow?.Invoke() == false) { _notices.RemoveAt(0); }
        }

        private bool EnqueueInternal(
            Func<string> resolve,
            float seconds,
            bool incrementCount,
            string groupKey = null,
            Func<bool> canShow = null,
            string icon = null)
        {
            if (resolve == null) { return false; }

            string key = resolve();
            if (string.IsNullOrWhiteSpace(key)) { return false; }

            float requestedDuration = ComputeDuration(key, seconds);
            foreach (Notice existing in _notices)
            {
                // Equality covers `groupKey` and `icon` being null together.
                if (existing.groupKey != groupKey || existing.icon != icon) continue;
                // Text matches either on the key cached at enqueue or on what the older resolver
                // returns now.
                if (existing.key != key && existing.resolve() != key) { continue; }
                if (incrementCount) { existing.Count++; }
                // The newest resolver replaces the old one, and the display time only ever grows.
                existing.resolve = resolve;
                existing.duration = Mathf.Max(existing.duration, requestedDuration);
                // The timer restarts unless this is the head with others waiting, so a repeat
                // cannot hold the visible notice while later ones wait. Take a head with duration
                // 3 and 1 s left that is repeated with 5 s requested: if it is alone it gets 5 s
                // left, and with two waiting it keeps its 1 s.
                if (existing != Current || PendingCount == 0)
                    existing.Remaining = existing.duration;
                return true;
            }

            // New text goes to the back, behind every notice already waiting.
            _notices.Add(new Notice
            {
                key = key,
                groupKey = groupKey,
                resolve = resolve,
                duration = requestedDuration,
                Remaining = requestedDuration,
                canShow = canShow,
                icon = icon
            });
            return true;
        }

        public void Advance(float seconds)
        {
            // A zero, negative or non-finite step is ignored.
            if (Current == null || !float.IsFinite(seconds) || seconds <= 0f) { return; }
            Current.Remaining -= seconds;
            // Time left over after the head expires is not carried into the next notice.
            if (Current.Remaining <= 0f) { _notices.RemoveAt(0); }
        }

        public void Dismiss(Func<string> resolve)
        {
            if (resolve == null) { return; }
            string key = resolve();
            // Every match by text is removed, whatever its group or icon, and cooldowns are left
            // as they are.
            _notices.RemoveAll(notice => notice.key == key || notice.resolve() == key);
        }

        public void Clear()
        {
            _notices.Clear();
            // Every cooldown is forgotten as well, so the once-only groups can show again straight
            // away.
            _suppressedUntil.Clear();
        }

        public sealed class Notice
        {
            internal Func<string> resolve;
            internal string key;
            internal string groupKey;
            internal float duration;
            // null keeps the queue's always-renderable behaviour, so every
            // ordinary notice is untouched; a tip supplies its own predicate.
            internal Func<bool> canShow;
            // The icon a tip carries; null for ordinary notices.
            internal string icon;
            public float Remaining { get; internal set; }
            /// <summary>
            /// Text is resolved on every read. Each &lt;br&gt;, &lt;br/&gt; or &lt;br /&gt; becomes
            /// a newline, in any letter case, and any other angle-bracket tag is stripped, so
            /// "A&lt;br/&gt;B &lt;b&gt;C&lt;/b&gt;" reads as A, a newline, then "B C".
            /// </summary>
            public string Text => System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(resolve?.Invoke() ?? "", "<br\\s*/?\\s*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase), "<[^>]+>", "");
            /// <summary>
            /// The count starts at 1, and only the merge path of Enqueue raises it.
            /// </summary>
            public int Count { get; internal set; } = 1;
        }
    }
}
