/*
 * Keeps one shared record of the play now running, plus pending and consumed request URIs, all
 * behind one lock. Queue code records, restores or forgets a pending request per URI. Observe
 * takes each playback reading, decides whether it starts a new play and, if so, classifies that
 * play from the pending data and stamps it "play-N". TryConsumeInstance then marks that play as
 * used, so only one skip succeeds per play. Callers only ever receive copies, so every change goes
 * through these methods.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Holds the requester recorded for a queued URI; it is "" when the key given was not stable.
/// </summary>
internal sealed class SkipPendingRequest {
	public string RequesterKey = "";
}

internal sealed class SkipProvenanceSnapshot {
	public int ProgressMs;
	public int DurationMs;
	public bool Playing;
	public long SnapshotTimestampMs;
	public bool Consumed;
	public string InstanceId = "";
	public string Uri = "";
	public SkipProvenanceKind Kind = SkipProvenanceKind.Unknown;
	public string RequesterKey = "";
	public DateTime ObservedUtc = DateTime.MinValue;
}

// Tracks whether the track now playing was requested, and by whom. Each new
// play of a track gets its own instance id, so one skip consumes one play.
internal static class SkipProvenance {
	private static readonly object gate = new object();
	/// <summary>
	/// Replaced on each new play and updated in place otherwise. It is never handed out directly,
	/// only copied while holding gate.
	/// </summary>
	private static SkipProvenanceSnapshot current = new SkipProvenanceSnapshot();
	private static readonly Dictionary<string, SkipPendingRequest> pendingRequests =
		new Dictionary<string, SkipPendingRequest>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Holds URIs whose pending request has already become a play. NoteQueueRemoval checks it so a
	/// removed current track is not recorded as pending again. Like pendingRequests, it compares
	/// URIs ignoring case.
	/// </summary>
	private static readonly HashSet<string> consumedRequests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Stays true until the first new play is classified. Together with historyPresent, it makes
	/// that first track Unknown instead of unrequested.
	/// </summary>
	private static bool firstObservation = true;
	private static long nextInstance;

	internal static SkipProvenanceSnapshot Current {
		get {
			lock (gate) {
				return Copy(current);
			}
		}
	}

	/// <summary>
	/// Recording again clears the consumed mark, so a repeat request for a track that already
	/// played counts as a new request. A later call for the same URI replaces the earlier
	/// requester.
	/// </summary>
	internal static void RecordPendingRequest(string uri, string requesterKey) {
		lock (gate) {
			var u = (uri ?? "").Trim();
			if (u.Length == 0) return;
			consumedRequests.Remove(u);
			pendingRequests[u] = new SkipPendingRequest {
				RequesterKey = SkipPolicy.IsStableKey(requesterKey) ? requesterKey.Trim() : ""
			};
		}
	}

	/// <summary>
	/// Removes the entry only when its stored requester equals the expected one, so removing
	/// another viewer's copy leaves this request in place. An unstable expected key becomes "" and
	/// matches only an entry stored with no requester.
	/// </summary>
	internal static void ForgetPendingRequest(string uri, string expectedRequesterKey) {
		lock (gate) {
			var u = (uri ?? "").Trim();
			SkipPendingRequest pending;
			if (u.Length == 0 || !pendingRequests.TryGetValue(u, out pending)) return;
			var expected = SkipPolicy.IsStableKey(expectedRequesterKey) ? (expectedRequesterKey ?? "").Trim() : "";
			if (string.Equals(pending.RequesterKey, expected, StringComparison.Ordinal)) pendingRequests.Remove(u);
		}
	}

	/// <summary>
	/// When the removed item is the track now playing, the request is kept as pending unless this
	/// play already consumed it; any other URI is forgotten. The consumed check and
	/// RecordPendingRequest each take the lock separately.
	/// </summary>
	internal static void NoteQueueRemoval(string uri, string requesterKey, string currentUri) {
		var u = (uri ?? "").Trim();
		if (string.Equals(u, (currentUri ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) {
			lock (gate) {
				if (consumedRequests.Contains(u)) return;
			}
			RecordPendingRequest(u, requesterKey);
		} else {
			ForgetPendingRequest(u, requesterKey);
		}
	}

	internal static bool TryGetPendingRequest(string uri, out string requesterKey) {
		requesterKey = "";
		lock (gate) {
			var u = (uri ?? "").Trim();
			SkipPendingRequest pending;
			if (u.Length == 0 || !pendingRequests.TryGetValue(u, out pending)) return false;
			requesterKey = pending.RequesterKey;
			return true;
		}
	}

	internal static bool IsConsumedRequest(string uri) {
		lock (gate) {
			return consumedRequests.Contains((uri ?? "").Trim());
		}
	}

	internal static SkipProvenanceSnapshot Observe(string uri, int progressMs, int durationMs, bool playing,
			bool pendingRequest, string pendingRequesterKey, bool historyPresent, DateTime nowUtc) {
		return Observe(uri, progressMs, durationMs, playing, pendingRequest, pendingRequesterKey, historyPresent, nowUtc, 0L);
	}

	/// <summary>
	/// Three guards drop a reading and return the current state unchanged: an older nowUtc, an
	/// older player timestamp, or a reading without a timestamp once a timestamp has been seen.
	/// </summary>
	internal static SkipProvenanceSnapshot Observe(string uri, int progressMs, int durationMs, bool playing,
			bool pendingRequest, string pendingRequesterKey, bool historyPresent, DateTime nowUtc, long snapshotTimestampMs) {
		lock (gate) {
			// Stale observations never overwrite a newer one.
			if (current.ObservedUtc != DateTime.MinValue && nowUtc < current.ObservedUtc) return Copy(current);
			if (current.SnapshotTimestampMs > 0L && snapshotTimestampMs > 0L && snapshotTimestampMs < current.SnapshotTimestampMs) return Copy(current);
			if (current.SnapshotTimestampMs > 0L && snapshotTimestampMs <= 0L) return Copy(current);

			var u = (uri ?? "").Trim();
			// On a new play, an explicit pendingRequesterKey wins over a stored one. Either
			// pendingRequest or a stored entry makes the play requested and moves its URI from
			// pending to consumed. For example, a pending "u" with "twitch|42" gives
			// RequestedVerifiedIdentity with RequesterKey "twitch|42".
			if (IsNewInstance(u, progressMs, durationMs, playing, snapshotTimestampMs) || current.Uri.Length == 0) {
				SkipPendingRequest pending;
				bool hasPending = pendingRequests.TryGetValue(u, out pending);
				var requester = SkipPolicy.IsStableKey(pendingRequesterKey) ? (pendingRequesterKey ?? "").Trim() : "";
				if (requester.Length == 0 && hasPending && SkipPolicy.IsStableKey(pending.RequesterKey)) requester = pending.RequesterKey;
				bool requested = pendingRequest || hasPending;
				SkipProvenanceKind kind;
				string verified = "";
				if (requested) {
					if (requester.Length > 0) {
						kind = SkipProvenanceKind.RequestedVerifiedIdentity;
						verified = requester;
					} else {
						kind = SkipProvenanceKind.RequestedMissingIdentity;
					}
					pendingRequests.Remove(u);
					consumedRequests.Add(u);
				} else if (firstObservation && historyPresent) {
					kind = SkipProvenanceKind.Unknown;
				} else {
					kind = SkipProvenanceKind.UnrequestedOrAutoplay;
				}
				// nextInstance is never reset, so ids stay distinct even after Clear or
				// ResetForTests.
				nextInstance++;
				current = new SkipProvenanceSnapshot {
					InstanceId = "play-" + nextInstance,
					Uri = u,
					Kind = kind,
					RequesterKey = verified,
					ProgressMs = progressMs,
					DurationMs = durationMs,
					Playing = playing,
					ObservedUtc = nowUtc,
					SnapshotTimestampMs = snapshotTimestampMs
				};
				firstObservation = false;
			} else {
				// On the same play only the playback fields refresh; Kind, RequesterKey,
				// InstanceId and Consumed are kept.
				current.ProgressMs = progressMs;
				current.DurationMs = durationMs;
				current.Playing = playing;
				current.ObservedUtc = nowUtc;
				if (snapshotTimestampMs > 0L) current.SnapshotTimestampMs = snapshotTimestampMs;
			}
			return Copy(current);
		}
	}

	internal static bool IsCurrentInstance(string instanceId) {
		lock (gate) {
			return !string.IsNullOrEmpty(instanceId) && string.Equals(current.InstanceId, instanceId, StringComparison.Ordinal);
		}
	}

	/// <summary>
	/// Succeeds once per play. An empty id, the id of an earlier play, or a play already consumed
	/// returns false.
	/// </summary>
	internal static bool TryConsumeInstance(string instanceId) {
		lock (gate) {
			if (string.IsNullOrEmpty(instanceId)
				|| !string.Equals(current.InstanceId, instanceId, StringComparison.Ordinal)
				|| current.Consumed) return false;
			current.Consumed = true;
			return true;
		}
	}

	/// <summary>
	/// Only the current play is reset, and pending requests, consumed URIs and firstObservation
	/// survive. The next reading therefore always counts as a new play.
	/// </summary>
	internal static void Clear() {
		lock (gate) {
			current = new SkipProvenanceSnapshot();
		}
	}

	internal static void ResetForTests() {
		lock (gate) {
			current = new SkipProvenanceSnapshot();
			pendingRequests.Clear();
			consumedRequests.Clear();
			firstObservation = true;
		}
	}

	/// <summary>
	/// A different URI always starts a new play. The same URI does so only when the reading is
	/// newer and looks like a restart. For example, last seen at 179500 of 180000 ms and now at 800
	/// ms counts, and so does paused at 60000 ms and now playing at 500 ms.
	/// </summary>
	private static bool IsNewInstance(string uri, int progressMs, int durationMs, bool playing, long snapshotTimestampMs) {
		if (current.Uri.Length == 0) return true;
		if (!string.Equals(current.Uri, uri, StringComparison.OrdinalIgnoreCase)) return true;
		bool newer = current.SnapshotTimestampMs <= 0L
			|| (snapshotTimestampMs > 0L && snapshotTimestampMs > current.SnapshotTimestampMs);
		if (!newer) return false;
		// The same track ended and started over.
		if (current.DurationMs > 0 && current.ProgressMs >= current.DurationMs - 1000 && progressMs <= 1500) return true;
		// Paused well into the track, now playing again from the top.
		if (!current.Playing && playing && progressMs <= 1000 && current.ProgressMs > 5000) return true;
		return false;
	}

	/// <summary>
	/// Copies every field, so a caller that changes the result cannot touch the shared state.
	/// </summary>
	private static SkipProvenanceSnapshot Copy(SkipProvenanceSnapshot s) {
		return new SkipProvenanceSnapshot {
			InstanceId = s.InstanceId,
			Uri = s.Uri,
			Kind = s.Kind,
			RequesterKey = s.RequesterKey,
			ProgressMs = s.ProgressMs,
			DurationMs = s.DurationMs,
			Playing = s.Playing,
			ObservedUtc = s.ObservedUtc,
			SnapshotTimestampMs = s.SnapshotTimestampMs,
			Consumed = s.Consumed
		};
	}
}
