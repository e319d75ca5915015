/*
 * Decides whether a viewer may skip the current song and which refusal text to show. Parse, Value,
 * Index and FromIndex convert the skip rule between its stored setting string, the enum and a list
 * position. The CanSkip overloads apply the rule, and the seven-argument version also weighs where
 * the track came from. RefusalFor picks the message that matches each refusing branch. IsStableKey
 * and Clean put "platform|id" keys into one form before any exact comparison.
 */
using System;

// Which song Stream Aid will skip — and for whom.
internal static class SkipPolicy {
	/// <summary>
	/// Value writes this string for RequesterAndModerators, and Parse reads it back through its
	/// default branch.
	/// </summary>
	internal const string DefaultValue = "requester_mods";
	internal const string OffRefusal = "Skipping is switched off.";
	internal const string Refusal = "Only the person who requested this song can skip it.";
	internal const string UnknownRequesterRefusal = "This song has no verified requester, so it can't be skipped.";
	internal const string UnknownProvenanceRefusal = "Stream Aid can't confirm this song's request provenance, so it can't be skipped.";
	internal const string UnrequestedRefusal = "This track can't be skipped right now.";

	/// <summary>
	/// Unknown, blank or null values fall back to RequesterAndModerators; for example " Requester "
	/// becomes "requester" and gives RequesterOnly, while "mods" gives the default rule.
	/// </summary>
	internal static SkipRule Parse(string value) {
		var v = (value ?? "").Trim().ToLowerInvariant();
		switch (v) {
			case "requester": return SkipRule.RequesterOnly;
			case "anyone": return SkipRule.Anyone;
			default: return SkipRule.RequesterAndModerators;
		}
	}

	internal static string Value(SkipRule rule) {
		switch (rule) {
			case SkipRule.RequesterOnly: return "requester";
			case SkipRule.Anyone: return "anyone";
			default: return DefaultValue;
		}
	}

	/// <summary>
	/// Positions are 0 for requester only, 1 for requester and moderators, and 2 for anyone.
	/// FromIndex is the inverse, and any other index maps to the default rule.
	/// </summary>
	internal static int Index(SkipRule rule) {
		switch (rule) {
			case SkipRule.RequesterOnly: return 0;
			case SkipRule.Anyone: return 2;
			default: return 1;
		}
	}

	internal static SkipRule FromIndex(int index) {
		switch (index) {
			case 0: return SkipRule.RequesterOnly;
			case 2: return SkipRule.Anyone;
			default: return SkipRule.RequesterAndModerators;
		}
	}

	// viewerKey: the viewer's stable key ("platform|id-or-handle"); requester:
	// the track's requester in the same key format. A track with no
	// requester gets no requester-based rights — there is nobody to match.
	internal static bool CanSkip(bool enabled, SkipRule rule, bool moderator, string viewer, string requester) {
		return CanSkip(enabled, rule, moderator, false, viewer, requester);
	}

	internal static bool CanSkip(bool enabled, SkipRule rule, bool moderator, bool ownerAction, string viewer, string requester) {
		if (!enabled) return false;
		if (rule == SkipRule.Anyone) return true;
		if (ownerAction) return true; // the host's own action
		if (rule == SkipRule.RequesterAndModerators && moderator) return true;
		var r = Clean(requester);
		var v = Clean(viewer);
		if (!IsStableKey(r) || !IsStableKey(v)) return false; // no requester / no identity — nobody to match
		return string.Equals(v, r, StringComparison.Ordinal);
	}

	internal static bool CanSkip(SkipRule rule, bool moderator, string viewer, string requester) {
		return CanSkip(true, rule, moderator, viewer, requester);
	}

	/// <summary>
	/// The host's action beats everything except a disabled switch. Unknown provenance refuses even
	/// under Anyone, while unrequested or autoplay tracks are open to every viewer. A requested
	/// track with no identity can be skipped only by a moderator under RequesterAndModerators.
	/// </summary>
	internal static bool CanSkip(bool enabled, SkipRule rule, bool moderator, bool ownerAction,
			string viewer, string requester, SkipProvenanceKind provenance) {
		if (!enabled) return false;
		if (ownerAction) return true;
		if (provenance == SkipProvenanceKind.Unknown) return false;
		if (provenance == SkipProvenanceKind.UnrequestedOrAutoplay) return true;
		if (rule == SkipRule.Anyone) return true;
		if (provenance == SkipProvenanceKind.RequestedMissingIdentity) {
			return rule == SkipRule.RequesterAndModerators && moderator;
		}
		if (rule == SkipRule.RequesterAndModerators && moderator) return true;
		var r = Clean(requester);
		var v = Clean(viewer);
		if (!IsStableKey(r) || !IsStableKey(v)) return false;
		return string.Equals(v, r, StringComparison.Ordinal);
	}

	internal static string RefusalFor(bool enabled) {
		return RefusalFor(enabled, true);
	}

	internal static string RefusalFor(bool enabled, bool requesterKnown) {
		if (!enabled) return OffRefusal;
		return requesterKnown ? Refusal : UnknownRequesterRefusal;
	}

	/// <summary>
	/// Follows the branches of the provenance-aware CanSkip; UnrequestedOrAutoplay and any other
	/// kind reach UnrequestedRefusal.
	/// </summary>
	internal static string RefusalFor(bool enabled, SkipProvenanceKind provenance, bool requesterKnown) {
		if (!enabled) return OffRefusal;
		if (provenance == SkipProvenanceKind.Unknown) return UnknownProvenanceRefusal;
		if (provenance == SkipProvenanceKind.RequestedMissingIdentity) return UnknownRequesterRefusal;
		if (provenance == SkipProvenanceKind.RequestedVerifiedIdentity) return Refusal;
		return UnrequestedRefusal;
	}

	/// <summary>
	/// A key needs text on both sides of its first '|' and a platform of exactly "twitch", "tiktok"
	/// or "testchat", with case counted. So "twitch|" and "|abc" fail, and so does "Twitch|abc".
	/// </summary>
	internal static bool IsStableKey(string key) {
		var k = Clean(key);
		int bar = k.IndexOf('|');
		if (bar <= 0 || bar >= k.Length - 1) return false;
		var platform = k.Substring(0, bar);
		return platform == "twitch" || platform == "tiktok" || platform == "testchat";
	}

	// The same viewer may arrive with surrounding whitespace or a leading '@'.
	// Normalise to one form before comparing.
	private static string Clean(string s) {
		return (s ?? "").Trim().TrimStart('@').Trim();
	}
}
