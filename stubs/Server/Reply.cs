/*
 * Reply text for the AI stand-ins (local Ollama and the cloud chat hosts). No served package runs
 * a language model here, so a reply is built from the prompt it was sent: it quotes the viewer's
 * question and names its main words. Nothing is scripted ahead.
 */
using System.Text.RegularExpressions;

namespace Stubs;

public static class Reply
{
    static readonly HashSet<string> Small = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "what", "which", "when", "where", "who", "whom", "whose", "why", "how", "does", "did", "have", "has",
        "that", "this", "there", "their", "they", "them", "with", "from", "about", "your", "you", "into",
        "would", "could", "should", "will", "were", "been", "being", "some", "any", "tell", "please", "just",
    };

    /// <summary>The viewer's question inside a prompt: the last line with a question mark, else
    /// the last line with text; a short leading "Label:" (Viewer:, Question:, a name) is dropped.</summary>
    public static string Question(string prompt)
    {
        var lines = (prompt ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return "";
        string q = lines.LastOrDefault(l => l.Contains('?')) ?? lines[lines.Count - 1];
        var m = Regex.Match(q, @"^[\w@ .'\-\[\]]{1,30}:\s+(?<rest>.+)$");
        if (m.Success) q = m.Groups["rest"].Value;
        q = q.Trim().Trim('"');
        return q.Length > 200 ? q.Substring(0, 200) : q;
    }

    /// <summary>The reply to a prompt, cut to at most maxWords words (0 = no limit).</summary>
    public static string For(string prompt, int maxWords, out bool cut)
    {
        string q = Question(prompt);
        var topics = Regex.Matches(q, @"[\p{L}\p{N}][\p{L}\p{N}'\-]*").Select(m => m.Value)
            .Where(w => w.Length > 3 && !Small.Contains(w)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(w => w.Length).Take(3).ToList();
        string text = q.Length == 0 ? "Nothing was asked, so there is nothing to answer."
            : "You asked \"" + q + "\"" + (topics.Count > 0 ? " - that is about " + string.Join(", ", topics) + "." : ".")
              + " (stand-in model reply)";
        var words = text.Split(' ');
        cut = maxWords > 0 && words.Length > maxWords;
        return cut ? string.Join(" ", words.Take(maxWords)) : text;
    }
}
