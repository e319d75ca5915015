/*
 * Picks which playback device to target from a reported device list and recognises the error text
 * that means no device is available, with fixed chat and status lines for that case. Choose
 * returns an empty string when nothing fits. IsNoDevice treats exactly that empty or null result
 * as the no-device case, so callers use the two together.
 */
using System;
using System.Collections.Generic;

internal sealed class SpotifyDeviceInfo
{
    internal string Id = "";
    internal string Name = "";
    internal bool IsActive;
    internal bool IsRestricted;
}

internal static class SpotifyDevicePolicy
{
    internal const string NoDeviceLine = "Spotify is not playing on the PC. Open Spotify, press play, then ask again.";
    internal const string NoDeviceStatus = "Spotify has no active device. Open Spotify, press play, then try again.";
    internal const string TikTokNoDeviceLine = "Spotify has no active device. Open Spotify, press play, then try again.";
    internal const string CommandFailedLine = "Spotify could not do that just now. Try again.";

    internal static bool IsNoActiveDevice(string detail)
    {
        if (String.IsNullOrEmpty(detail)) return false;
        // Matches either marker anywhere in the detail, ignoring case, so a longer error body that
        // contains one of them still counts.
        return detail.IndexOf("NO_ACTIVE_DEVICE", StringComparison.OrdinalIgnoreCase) >= 0
            || detail.IndexOf("No active device found", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Prefers an active, unrestricted device. A single reported device is used
    // as it is; otherwise the first unrestricted device is chosen for transfer.
    internal static string Choose(IList<SpotifyDeviceInfo> devices, out bool transfer)
    {
        transfer = false;
        if (devices == null || devices.Count == 0) return "";
        foreach (SpotifyDeviceInfo d in devices)
        {
            if (d == null || String.IsNullOrEmpty(d.Id) || !d.IsActive || d.IsRestricted) continue;
            // transfer stays false here because it was reset at the top and only the second pass
            // sets it.
            return d.Id; // already active: normal play command, not transfer
        }
        // Reached only when no device is both active and unrestricted. A lone device is returned
        // even if it is inactive or restricted, and transfer stays false; a null Id becomes "".
        if (devices.Count == 1) return devices[0] == null ? "" : (devices[0].Id ?? "");
        // Example: [A inactive and restricted, B inactive] skips A and returns B's id with
        // transfer set to true.
        foreach (SpotifyDeviceInfo d in devices)
        {
            if (d == null || String.IsNullOrEmpty(d.Id) || d.IsRestricted) continue;
            transfer = true;
            return d.Id;
        }
        return "";
    }

    // Only a missing/empty id counts as no device.
    internal static bool IsNoDevice(string id)
    {
        return String.IsNullOrEmpty(id);
    }
}
