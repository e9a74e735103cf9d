/*
 * Produces a busy label from feed rows and a stream of elapsed-seconds text. ObserveElapsed emits
 * at once and then every second on the given scheduler; Elapsed runs it on the task pool and
 * delivers on the main thread.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>Busy label with an elapsed-time text that ticks every second.</summary>
public sealed record WorkActivity(string AccessibleName, DateTimeOffset LastStepUtc)
{
	public IObservable<string> Elapsed =>
		ReactiveUI.Primitives.LinqExtensions.ObserveOn(ObserveElapsed(TaskPoolScheduler.Default), RxSchedulers.MainThreadScheduler);

	internal IObservable<string> ObserveElapsed(IScheduler clock)
	{
		// Truncated and clamped at zero: 2.9 seconds shows 2, and a stamp ahead of the clock shows
		// 0.
		string TimeText() => AdeText.Format("ElapsedSeconds", Math.Max(0L, (long)(clock.Now - LastStepUtc).TotalSeconds));
		return Observable.Interval(TimeSpan.FromSeconds(1), clock).Select(_ => TimeText()).StartWith(TimeText());
	}

	internal static WorkActivity From(IReadOnlyList<FeedRowViewModel> rows, DateTimeOffset lastStepUtc)
	{
		// Scans back from the newest row only as far as the latest user or end row, naming the
		// newest in-progress tool with text.
		for (var index = rows.Count - 1; index >= 0; index--)
		{
			var row = rows[index].Value;
			if (row.Kind is "user" or "end") break;
			if (row is { Kind: "tool", Status: "in_progress", Text: not null } && !string.IsNullOrWhiteSpace(row.Text))
				return new(AdeText.Format("ExecutingCommand", rows[index].CommandPreview), lastStepUtc);
		}
		return new(AdeText.Get("WorkingEllipsis"), lastStepUtc);
	}
}
