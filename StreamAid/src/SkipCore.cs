/*
 * Joins play tracking and skip policy. Decide passes one playback reading to
 * SkipProvenance.Observe, then hands the resulting kind and verified requester to the
 * provenance-aware CanSkip. Execute acts on an allowed decision by consuming the play before it
 * runs the provider.
 */
using System;

/// <summary>
/// Holds every input for one skip attempt. SkipWho goes through SkipPolicy.Parse, so a blank value
/// means the default rule.
/// </summary>
internal sealed class SkipContext {
	public int ProgressMs;
	public int DurationMs;
	public long SnapshotTimestampMs;
	public bool Playing;
	public bool PendingRequest;
	public bool HistoryPresent;
	public bool Enabled;
	public bool IsModerator;
	public bool OwnerAction;
	public string Uri = "";
	public string PendingRequesterKey = "";
	public string SkipWho = SkipPolicy.DefaultValue;
	public string ViewerKey = "";
	public DateTime NowUtc = DateTime.UtcNow;
}

internal sealed class SkipDecision {
	public bool Allowed;
	public SkipProvenanceKind Provenance;
	public string RequesterKey = "";
	public string Message = "";
	public string InstanceId = "";
}

internal static class SkipCore {
	internal static SkipDecision Decide(SkipContext context) {
		var snapshot = SkipProvenance.Observe(context.Uri, context.ProgressMs, context.DurationMs, context.Playing,
			context.PendingRequest, context.PendingRequesterKey, context.HistoryPresent, context.NowUtc, context.SnapshotTimestampMs);
		// Only a verified requester is passed on; every other kind passes "", so a stray key
		// cannot grant requester rights.
		var requester = snapshot.Kind == SkipProvenanceKind.RequestedVerifiedIdentity ? snapshot.RequesterKey : "";
		bool allowed = SkipPolicy.CanSkip(context.Enabled, SkipPolicy.Parse(context.SkipWho), context.IsModerator,
			context.OwnerAction, context.ViewerKey, requester, snapshot.Kind);
		var decision = new SkipDecision {
			Allowed = allowed,
			Provenance = snapshot.Kind,
			RequesterKey = requester,
			InstanceId = snapshot.InstanceId
		};
		// Message is filled only on refusal and stays "" when the skip is allowed.
		if (!allowed) decision.Message = SkipPolicy.RefusalFor(context.Enabled, snapshot.Kind, requester.Length > 0);
		return decision;
	}

	internal static string Execute(SkipContext context, Action provider) {
		SkipDecision decision;
		return Execute(context, provider, out decision);
	}

	// One skip per play: the instance is consumed before the provider runs.
	internal static string Execute(SkipContext context, Action provider, out SkipDecision decision) {
		decision = Decide(context);
		if (!decision.Allowed) return decision.Message;
		// When another caller consumed this play first, or a newer play replaced it, the skip is
		// refused and the provider never runs.
		if (!SkipProvenance.TryConsumeInstance(decision.InstanceId)) return SkipPolicy.UnknownProvenanceRefusal;
		if (provider != null) provider();
		return "Skipped!";
	}
}
