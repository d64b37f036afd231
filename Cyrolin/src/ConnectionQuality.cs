/*
 * Watches round-trip samples for one bound key and decides when to suggest switching between TCP
 * and UDP, then trials the switch and reports the result. Samples feed a rolling window of 90 and
 * a time-stamped report buffer of 150, and Measure turns the window into a 95th-percentile value
 * and a stall count. Step is polled with fresh Inputs and moves through the State values,
 * returning one Command for the caller to carry out. Yes and NotNow answer the prompt, Bind resets
 * everything when the key changes, and PausedUntilUtc holds back new prompts after a dismissal or
 * a failed trial.
 */
using System;
using System.Collections.Generic;

public sealed class ConnectionQuality
{
	public const float SAMPLE_SECONDS = 2f;
	public const int WINDOW_SAMPLES = 90;
	public const int REPORT_SAMPLES = 150;
	public const int REPORT_SECONDS = 300;
	public const int STALL_MS = 300;
	public const int STALL_MEDIAN_FACTOR = 3;
	public const int BAD_STALLS = 5;
	public const int BETTER_P95_PERCENT = 80;
	public static readonly TimeSpan NOT_NOW_PAUSE = TimeSpan.FromHours(24);
	public static readonly TimeSpan WORSE_PAUSE = TimeSpan.FromDays(7);
	public const float SAFE_QUIET_SECONDS = 10f;
	public const float ASK_SECONDS = 20f;

	public readonly struct Window
	{
		public readonly int P95Ms;
		public readonly int Stalls;

		public Window(int p95Ms, int stalls)
		{
			P95Ms = p95Ms;
			Stalls = stalls;
		}

		/// <summary>
		/// A window is bad on stall count alone; its P95 never decides this.
		/// </summary>
		public bool Bad => Stalls >= BAD_STALLS;
	}

	public enum State
	{
		Watching = 0,
		Asking = 1,
		SwitchPending = 2,
		Trial = 3,
		ReturnPending = 4
	}

	public readonly struct Report
	{
		public readonly ConnectionChoice.Type From;
		public readonly ConnectionChoice.Type To;
		public readonly int BeforeP95Ms;
		public readonly int AfterP95Ms;
		public readonly bool Kept;

		public Report(ConnectionChoice.Type from, ConnectionChoice.Type to, int before,
			int after, bool kept)
		{
			From = from;
			To = to;
			BeforeP95Ms = before;
			AfterP95Ms = after;
			Kept = kept;
		}
	}

	public enum Command
	{
		None = 0,
		Ask = 1,
		CloseAsk = 2,
		Switch = 3,
		Report = 4
	}

	public struct Inputs
	{
		public DateTime NowUtc;
		public float Seconds;
		public bool Allowed;
		public bool Automatic;
		public bool OtherOffered;
		public bool Safe;
		public bool CanAsk;
		public ConnectionChoice.Type Current;
	}

	/// <summary>
	/// Sorts a copy, takes the middle element as median and index ceil(n*0.95)-1 as P95; for n=90
	/// that is sorted[45] and sorted[85]. A stall must exceed both 300 ms and three times the
	/// median, so with a median of 40 only samples above 300 count, and with a median of 150 only
	/// those above 450. An empty list gives (0, 0), which is not bad.
	/// </summary>
	public static Window Measure(IReadOnlyList<int> samples)
	{
		if (samples.Count == 0) return new Window(0, 0);
		int[] sorted = new int[samples.Count];
		for (int i = 0; i < sorted.Length; i++) sorted[i] = samples[i];
		Array.Sort(sorted);
		int median = sorted[sorted.Length / 2];
		int p95 = sorted[Math.Min(sorted.Length - 1,
			(int)Math.Ceiling(sorted.Length * 0.95) - 1)];
		int stalls = 0;
		foreach (int sample in sorted)
			if (sample > STALL_MS && sample > median * STALL_MEDIAN_FACTOR) stalls++;
		return new Window(p95, stalls);
	}

	/// <summary>
	/// After must have P95 at most 80% of before and no more stalls, in integer math without
	/// division; before 500 ms allows after up to 400 ms.
	/// </summary>
	public static bool Better(Window before, Window after)
	{
		return after.P95Ms * 100 <= before.P95Ms * BETTER_P95_PERCENT &&
			after.Stalls <= before.Stalls;
	}

	private readonly List<int> samples = new List<int>(WINDOW_SAMPLES);
	private readonly List<(int Rtt, DateTime Utc)> reportSamples =
		new List<(int, DateTime)>(REPORT_SAMPLES);

	/// <summary>
	/// Keeps only samples stamped within 300 seconds of nowUtc, so a buffer of 150 can return fewer
	/// entries.
	/// </summary>
	public List<int> ReportSamples(DateTime nowUtc)
	{
		var fresh = new List<int>(reportSamples.Count);
		foreach ((int rtt, DateTime utc) in reportSamples)
			if ((nowUtc - utc).TotalSeconds <= REPORT_SECONDS) fresh.Add(rtt);
		return fresh;
	}
	private Window before;
	private float askedAt;
	private ConnectionChoice.Type from, to;
	private string boundTo;

	public State Now { get; private set; }
	public DateTime PausedUntilUtc { get; set; }
	public Report LastReport { get; private set; }
	public IReadOnlyList<int> Samples => samples;

	public void AddSample(int rttMs)
	{
		AddSample(rttMs, DateTime.UtcNow);
	}

	/// <summary>
	/// Negative RTTs are clamped to 0, and each buffer drops its oldest entry once full.
	/// </summary>
	public void AddSample(int rttMs, DateTime atUtc)
	{
		if (samples.Count == WINDOW_SAMPLES) samples.RemoveAt(0);
		samples.Add(Math.Max(0, rttMs));
		if (reportSamples.Count == REPORT_SAMPLES) reportSamples.RemoveAt(0);
		reportSamples.Add((Math.Max(0, rttMs), atUtc));
	}

	public void ClearSamples()
	{
		samples.Clear();
	}

	// A new key starts a new window. Returns true when a check was under way
	// for the previous key.
	public bool Bind(string key)
	{
		if (key == boundTo) return false;
		// Reports true only when a key was already bound and a prompt, switch or trial was in
		// progress; the same key returns early and keeps all samples.
		bool changed = boundTo != null && Now != State.Watching;
		boundTo = key;
		Now = State.Watching;
		samples.Clear();
		reportSamples.Clear();
		return changed;
	}

	public void Yes()
	{
		if (Now == State.Asking) Now = State.SwitchPending;
	}

	public void NotNow(DateTime nowUtc)
	{
		if (Now != State.Asking) return;
		PausedUntilUtc = nowUtc + NOT_NOW_PAUSE;
		Now = State.Watching;
		samples.Clear();
	}

	public Command Step(Inputs input)
	{
		// Turning the feature off or leaving automatic mode drops any state back to Watching and
		// asks the caller to close an open prompt.
		if (!input.Allowed || !input.Automatic)
		{
			bool closed = Now == State.Asking;
			Now = State.Watching;
			return closed ? Command.CloseAsk : Command.None;
		}

		switch (Now)
		{
			case State.Watching:
				// A prompt needs a full 90-sample window, an offered alternative, permission to
				// ask and an expired pause.
				if (!input.OtherOffered || !input.CanAsk ||
					input.NowUtc < PausedUntilUtc || samples.Count < WINDOW_SAMPLES)
					return Command.None;
				Window measured = Measure(samples);
				if (!measured.Bad) return Command.None;
				before = measured;
				askedAt = input.Seconds;
				Now = State.Asking;
				return Command.Ask;
			case State.Asking:
				// Seconds is the caller's clock; with no answer for 20 seconds the prompt counts
				// as NotNow and pauses prompts for 24 hours.
				if (input.Seconds - askedAt < ASK_SECONDS) return Command.None;
				NotNow(input.NowUtc);
				return Command.CloseAsk;
			case State.SwitchPending:
				if (!input.Safe || !input.OtherOffered) return Command.None;
				from = input.Current;
				to = Other(from);
				Now = State.Trial;
				// Clears the window so the trial is judged only on samples taken after the switch.
				samples.Clear();
				return Command.Switch;
			case State.Trial:
				if (samples.Count < WINDOW_SAMPLES) return Command.None;
				// If the connection is no longer the trial target, after is set to before, so the
				// report repeats the old P95 and kept is false.
				Window after = input.Current == to ? Measure(samples) : before;
				bool kept = input.Current == to && Better(before, after);
				LastReport = new Report(from, to, before.P95Ms, after.P95Ms, kept);
				if (kept) Now = State.Watching;
				else
				{
					// A rejected trial pauses prompts for 7 days; if still on the trial type,
					// ReturnPending later emits Switch back once Safe.
					PausedUntilUtc = input.NowUtc + WORSE_PAUSE;
					Now = input.Current == to ? State.ReturnPending : State.Watching;
				}
				samples.Clear();
				return Command.Report;
			case State.ReturnPending:
				if (!input.Safe || !input.OtherOffered) return Command.None;
				Now = State.Watching;
				return Command.Switch;
		}
		return Command.None;
	}

	/// <summary>
	/// Any type other than TCP maps to TCP.
	/// </summary>
	public static ConnectionChoice.Type Other(ConnectionChoice.Type type)
	{
		return type == ConnectionChoice.Type.TCP
			? ConnectionChoice.Type.UDP
			: ConnectionChoice.Type.TCP;
	}
}
