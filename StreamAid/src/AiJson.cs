/*
 * Pulls values out of JSON text from AI services without a JSON library, and prepares text going
 * the other way. GetResponse scans straight to one quoted field of a reply line. ParseJson builds
 * a tree of JNode values through ParseValue, ParseObject, ParseArray and ParseString, which all
 * move one shared index passed by reference. JGet walks that tree by a dotted path, and the JStr,
 * JBool, JInt and JStrArray readers return the caller's default when the path is missing or the
 * node is of the wrong kind. Sanitize, Escape, TruncateSafe and CleanList tidy strings for output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

internal static class AiJson {
// --- tiny helpers ---

internal static string Sanitize(string s) {
 // Newlines and tabs become single spaces so words stay apart, and every other control character
 // is dropped; for example "a\r\nb" gives "a  b" with two spaces.
 if (s == null) return ""; var sb = new StringBuilder();
 foreach (var c in s) { if (c == '\n' || c == '\r' || c == '\t') { sb.Append(' '); continue; } if (!char.IsControl(c)) sb.Append(c); }
 return sb.ToString();
}
internal static string Escape(string s) {
 if (s == null) return ""; var sb = new StringBuilder();
 foreach (var c in s) { if (c == '"') sb.Append("\\\""); else if (c == '\\') sb.Append("\\\\"); else if (c == '\n') sb.Append("\\n"); else if (c == '\r') sb.Append("\\r"); else if (c == '\t') sb.Append("\\t"); else if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c); }
 return sb.ToString();
}
internal static string GetResponse(string json) { // pull "response":"..." from an Ollama JSON line; unescape
 // Takes the first textual occurrence of the quoted key anywhere in the line; null means the key
 // is absent or its value does not start as a string.
 int i = json.IndexOf("\"response\"");
 if (i < 0) return null;
 int q = json.IndexOf(':', i); if (q < 0) return null; q++;
 while (q < json.Length && (json[q] == ' ' || json[q] == '\t')) q++;
 // Only a value that opens with a quote is accepted, so a number or null value returns null rather
 // than text.
 if (q >= json.Length || json[q] != '"') return null; q++;
 var sb = new StringBuilder();
 while (q < json.Length) {
  char c = json[q];
  // An escape needs a following character; a backslash in the last position falls to the plain
  // branch and is copied as is.
  if (c == '\\' && q + 1 < json.Length) { char n = json[q + 1];
   if (n == 'n') { sb.Append('\n'); q += 2; } else if (n == 'r') { sb.Append('\r'); q += 2; } else if (n == 't') { sb.Append('\t'); q += 2; } else if (n == '"') { sb.Append('"'); q += 2; } else if (n == '\\') { sb.Append('\\'); q += 2; } else if (n == '/') { sb.Append('/'); q += 2; } else if (n == 'u' && q + 5 < json.Length) { int code = Convert.ToInt32(json.Substring(q + 2, 4), 16); sb.Append((char)code); q += 6; } else { sb.Append(c); q++; }
  } else if (c == '"') break; else { sb.Append(c); q++; }
 }
 // An unterminated string returns whatever was read up to the end of the line.
 return sb.ToString();
}
// --- mini JSON parser ---

internal static string JsonStr(string json, string path) { // get the string at a dotted path, or "" when missing
 // ParseJson yields null on unparseable input and JGet passes null through, so a malformed reply
 // and a missing key both give the empty string.
 var root = ParseJson(json); var n = JGet(root, path); return (n != null && n.Str != null) ? n.Str : "";
}
/// <summary>
/// One parsed value: Obj for objects, Arr for arrays, Str for strings, while numbers, booleans and
/// null use Num, Bool and IsNull, so a node with none of Obj, Arr or Str set is read as a scalar.
/// </summary>
internal sealed class JNode {
    public Dictionary<string, JNode> Obj;
    public List<JNode> Arr;
    public string Str;
    public double Num;
    public bool Bool;
    public bool IsNull;
    internal static JNode Null() { return new JNode { IsNull = true }; }
}

internal static JNode ParseJson(string s) {
 if (s == null) return null; int i = 0;
 try { return ParseValue(s, ref i); } catch { return null; }
}
internal static void SkipWs(string s, ref int i) { while (i < s.Length && (s[i] == ' ' || s[i] == '\n' || s[i] == '\r' || s[i] == '\t')) i++; }
internal static JNode ParseValue(string s, ref int i) {
 // Running out of input where a value is expected gives a null node rather than an error.
 SkipWs(s, ref i); if (i >= s.Length) return JNode.Null();
 char c = s[i];
 if (c == '{') return ParseObject(s, ref i);
 if (c == '[') return ParseArray(s, ref i);
 if (c == '"') return new JNode { Str = ParseString(s, ref i) };
 // Literals are recognised by their first letter alone and skipped by fixed length, four for true
 // and null, five for false.
 if (c == 't') { i += 4; return new JNode { Bool = true }; }
 if (c == 'f') { i += 5; return new JNode { Bool = false }; }
 if (c == 'n') { i += 4; return JNode.Null(); }
 // number
 int start = i; while (i < s.Length && "-+.eE0123456789".IndexOf(s[i]) >= 0) i++;
 if (i == start) throw new FormatException();
 // Number characters are collected into one run and parsed with the invariant culture; a run that
 // does not parse as a double leaves Num at 0.
 var node = new JNode(); double d; if (double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) node.Num = d;
 return node;
}
internal static JNode ParseObject(string s, ref int i) {
 // Keys match case-insensitively, so JGet finds "Text" under the path "text", and a repeated key
 // keeps its last value.
 var o = new JNode { Obj = new Dictionary<string, JNode>(StringComparer.OrdinalIgnoreCase) };
 i++; // {
 // Commas are skipped rather than required, and a missing closing brace ends the object at the end
 // of input.
 while (i < s.Length) { SkipWs(s, ref i); if (i >= s.Length) break; if (s[i] == '}') { i++; break; } if (s[i] == ',') { i++; continue; }
  // A missing colon is tolerated; the value is parsed from wherever the index stands.
  string key = ParseString(s, ref i); SkipWs(s, ref i); if (i < s.Length && s[i] == ':') i++;
  var v = ParseValue(s, ref i); o.Obj[key] = v;
 }
 return o;
}
internal static JNode ParseArray(string s, ref int i) {
 var a = new JNode { Arr = new List<JNode>() };
 i++; // [
 while (i < s.Length) { SkipWs(s, ref i); if (i >= s.Length) break; if (s[i] == ']') { i++; break; } if (s[i] == ',') { i++; continue; }
  a.Arr.Add(ParseValue(s, ref i));
 }
 return a;
}
internal static string ParseString(string s, ref int i) {
 var sb = new StringBuilder();
 // When the next token is not a quote, the empty string comes back and the index stays on that
 // token.
 SkipWs(s, ref i); if (i >= s.Length || s[i] != '"') return "";
 i++; // opening quote
 while (i < s.Length) {
  char c = s[i]; if (c == '"') { i++; break; }
  if (c == '\\' && i + 1 < s.Length) {
   char n = s[i + 1];
   // Unlike GetResponse, this decoder also handles \b and \f, and an unknown escape keeps the
   // escaped character and drops the backslash, so \x becomes x.
   if (n == 'n') { sb.Append('\n'); i += 2; }
   else if (n == 'r') { sb.Append('\r'); i += 2; }
   else if (n == 't') { sb.Append('\t'); i += 2; }
   else if (n == 'b') { sb.Append('\b'); i += 2; }
   else if (n == 'f') { sb.Append('\f'); i += 2; }
   else if (n == '"') { sb.Append('"'); i += 2; }
   else if (n == '\\') { sb.Append('\\'); i += 2; }
   else if (n == '/') { sb.Append('/'); i += 2; }
   else if (n == 'u' && i + 5 < s.Length) { int code = Convert.ToInt32(s.Substring(i + 2, 4), 16); sb.Append((char)code); i += 6; }
   else { sb.Append(n); i += 2; }
  } else { sb.Append(c); i++; }
 }
 return sb.ToString();
}
internal static JNode JGet(JNode root, string path) {
 if (root == null || string.IsNullOrEmpty(path)) return root;
 // Each segment is a key for an object or a zero-based index for an array, so
 // "candidates.0.content" goes key, index, key; any miss or out-of-range index gives null.
 var cur = root; var parts = path.Split('.');
 foreach (var p in parts) {
  if (cur == null) return null;
  if (cur.Obj != null) { JNode n; if (!cur.Obj.TryGetValue(p, out n)) return null; cur = n; }
  else if (cur.Arr != null) { int idx; if (!int.TryParse(p, out idx) || idx < 0 || idx >= cur.Arr.Count) return null; cur = cur.Arr[idx]; }
  else return null;
 }
 return cur;
}
internal static string JStr(JNode root, string path, string def) { var n = JGet(root, path); return (n != null && n.Str != null) ? n.Str : def; }
/// <summary>
/// A string or null node gives the default, but a number node is read through Bool and so gives
/// false.
/// </summary>
internal static bool JBool(JNode root, string path, bool def) { var n = JGet(root, path); return (n != null && n.Str == null && !n.IsNull) ? n.Bool : def; }
/// <summary>
/// The double is cast to int, which truncates toward zero, so 2.9 gives 2 and -2.9 gives -2; a bool
/// node gives 0.
/// </summary>
internal static int JInt(JNode root, string path, int def) { var n = JGet(root, path); return (n != null && n.Str == null && !n.IsNull) ? (int)n.Num : def; }

internal static string[] CleanList(string[] items) {
 var res = new List<string>();
 // Null, blank and "System."-prefixed entries are dropped; the rest are kept trimmed and in their
 // order.
 foreach (var it in items) { string x = (it ?? "").Trim(); if (x.Length == 0 || x.StartsWith("System.", StringComparison.Ordinal)) continue; res.Add(x); }
 return res.ToArray();
}

internal static string TruncateSafe(string s, int max) {
 // Null comes back as the empty string, and a string already within max comes back unchanged.
 if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
 int n = max;
 if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--; // don't end on a high surrogate (emoji split)
 // With max 3 and a high surrogate at index 2 the result has length 2, so it never ends on half a
 // surrogate pair.
 return s.Substring(0, n);
}
internal static string[] JStrArray(JNode root, string path, string[] def) {
 var n = JGet(root, path);
 // A non-array node gives the default, while an array with no string items gives an empty array.
 if (n == null || n.Arr == null) return def;
 var list = new List<string>();
 foreach (var it in n.Arr) { if (it != null && it.Str != null) list.Add(it.Str); }
 return list.ToArray();
}
}
