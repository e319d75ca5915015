/// <summary>Outcome of a clip request.</summary>
internal enum ClipOutcome { Saved, RequestedNoFile, NoFolder, MeldOffline }
