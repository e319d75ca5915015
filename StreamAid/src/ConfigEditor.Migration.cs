/*
 * Upgrades a saved config file in place. MigrateAiTimeouts runs once per file: below configSchema
 * 3 it replaces known old timeout values with the current ones, zeroes the follow-up seconds and
 * stamps schema 3. MigrateTikTokWording swaps exact old message strings for the current one and
 * writes the file only if something changed. Values that are not in the old lists are kept, and
 * all errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal partial class ConfigEditor
{
    /// <summary>
    /// A configSchema that is missing or cannot be parsed counts as 0. Example: ollama.timeoutMs
    /// 9000 becomes 20000, while 10000 stays as it is.
    /// </summary>
    private void MigrateAiTimeouts()
    {
        try
        {
            if (cfgPath.Length == 0 || !File.Exists(cfgPath)) return;
            var root = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfgPath));
            if (root == null) return;
            int schema = 0;
            object sv;
            if (root.TryGetValue("configSchema", out sv) && sv != null) int.TryParse(Convert.ToString(sv), out schema);
            if (schema >= 3) return;
            bool changed = false;
            changed |= RaiseIfOld(root, "budgetMs", new int[] { 12000, 14000, 16000 }, 25000);
            var ollama = GetObj(root, "ollama");
            changed |= RaiseIfOld(ollama, "timeoutMs", new int[] { 8000, 9000 }, 20000);
            changed |= RaiseIfOld(ollama, "cpuTimeoutMs", new int[] { 8000, 14000 }, 30000);
            changed |= RaiseIfOld(ollama, "maxStartMs", new int[] { 7000, 12000 }, 30000);
            var breaker = GetObj(root, "circuitBreaker");
            // This replacement lowers the value, from 120 to 30.
            changed |= RaiseIfOld(breaker, "ollamaSeconds", new int[] { 120 }, 30);
            var mem = GetObj(root, "viewerMemory");
            if (mem != null)
            {
                object fv;
                int followUps;
                if (mem.TryGetValue("followUpSeconds", out fv) && int.TryParse(Convert.ToString(fv), out followUps) && followUps != 0)
                {
                    mem["followUpSeconds"] = 0;
                    changed = true;
                }
            }
            // The schema is stamped and the file is written even when nothing changed, so the pass
            // never repeats. The status message appears only when a value changed.
            root["configSchema"] = 3;
            File.WriteAllText(cfgPath, js.Serialize(root));
            if (changed) SetBarStatus("The local AI timeouts were raised to suit a slower first start.");
        }
        catch {}
    }

    private void MigrateTikTokWording()
    {
        try
        {
            if (cfgPath.Length == 0 || !File.Exists(cfgPath)) return;
            var root = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfgPath));
            if (root == null) return;
            bool changed = ReplaceExact(root, "tiktokEventReaderRequired",
                new string[] {
                    "This rule needs the TikTok event reader.",
                    "This rule needs the TikTok event reader. Turn on Event reader and sign in to TikTok.",
                    "This rule needs a TikTok account. Log in to TikTok."
                },
                "Stream Aid is not signed in. Log in to TikTok to read chat.");
            if (!changed) return;
            File.WriteAllText(cfgPath, js.Serialize(root));
            SetBarStatus("The old TikTok wording was updated to the current plain wording.");
        }
        catch {}
    }

    /// <summary>
    /// Only a case-sensitive exact match is replaced, so a message that was trimmed or edited
    /// stays.
    /// </summary>
    private static bool ReplaceExact(Dictionary<string, object> d, string key, string[] oldValues, string now)
    {
        if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
        string cur = Convert.ToString(d[key]);
        foreach (string old in oldValues)
        {
            if (!string.Equals(cur, old, StringComparison.Ordinal)) continue;
            d[key] = now;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sets now whenever the current value equals one of the listed values, even when now is lower.
    /// Values stored as strings also parse. A null section returns false, so missing sections are
    /// skipped.
    /// </summary>
    private static bool RaiseIfOld(Dictionary<string, object> d, string key, int[] oldDefaults, int now)
    {
        if (d == null) return false;
        object v; if (!d.TryGetValue(key, out v) || v == null) return false;
        int cur; if (!int.TryParse(Convert.ToString(v), out cur)) return false;
        foreach (int old in oldDefaults) { if (cur == old) { d[key] = now; return true; } }
        return false;
    }
}
