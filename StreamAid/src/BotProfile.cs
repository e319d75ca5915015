/*
 * The bot's personality settings (name, vibe, reply length, emoji, topics to avoid, extra rules),
 * as edited on the Bot page, exported to a profile file and turned into prompt text by the engine.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal sealed class BotProfile
{
    internal string Name = "Stream Aid";
    internal string Vibe = "default";
    internal string CustomVibe = "";
    internal string ReplyLength = "normal";
    internal string Emoji = "off";
    internal string AvoidTopics = "";
    internal string ExtraRules = "";

    /// <summary>Folds unknown words back to the defaults and trims the free text.</summary>
    internal void Normalize()
    {
        Name = (Name ?? "").Trim(); if (Name.Length == 0) Name = "Stream Aid";
        Vibe = Pick(Vibe, "default", "default", "chill", "hype", "dry", "custom");
        ReplyLength = Pick(ReplyLength, "normal", "short", "normal", "chatty");
        Emoji = Pick(Emoji, "off", "off", "sparing");
        CustomVibe = (CustomVibe ?? "").Trim();
        AvoidTopics = (AvoidTopics ?? "").Trim();
        ExtraRules = (ExtraRules ?? "").Trim();
    }

    private static string Pick(string value, string fallback, params string[] allowed)
    {
        string v = (value ?? "").Trim().ToLowerInvariant();
        foreach (string a in allowed) if (a == v) return a;
        return fallback;
    }

    internal string ToJson()
    {
        var d = new Dictionary<string, object> {
            { "botName", Name }, { "botVibe", Vibe }, { "botCustomVibe", CustomVibe }, { "botReplyLength", ReplyLength },
            { "botEmoji", Emoji }, { "botAvoidTopics", AvoidTopics }, { "botExtraRules", ExtraRules } };
        return new JavaScriptSerializer().Serialize(d);
    }

    /// <summary>Reads a profile file; missing keys keep their defaults. Throws on text that is not a JSON object.</summary>
    internal static BotProfile FromJson(string json)
    {
        var n = AiJson.ParseJson(json);
        if (n == null || n.Obj == null) throw new FormatException("This is not a bot profile file.");
        var p = new BotProfile();
        p.Name = AiJson.JStr(n, "botName", p.Name);
        p.Vibe = AiJson.JStr(n, "botVibe", p.Vibe);
        p.CustomVibe = AiJson.JStr(n, "botCustomVibe", p.CustomVibe);
        p.ReplyLength = AiJson.JStr(n, "botReplyLength", p.ReplyLength);
        p.Emoji = AiJson.JStr(n, "botEmoji", p.Emoji);
        p.AvoidTopics = AiJson.JStr(n, "botAvoidTopics", p.AvoidTopics);
        p.ExtraRules = AiJson.JStr(n, "botExtraRules", p.ExtraRules);
        p.Normalize();
        return p;
    }

    /// <summary>The profile as prompt text.</summary>
    internal string PromptClause()
    {
        Normalize();
        string s = " Your name is " + Name + ".";
        if (Vibe == "chill") s += " Keep a chill, laid-back tone.";
        else if (Vibe == "hype") s += " Be upbeat and energetic.";
        else if (Vibe == "dry") s += " Use dry, understated humour.";
        else if (Vibe == "custom" && CustomVibe.Length > 0) s += " Tone: " + CustomVibe + ".";
        s += ReplyLength == "short" ? " Answer in one short sentence." : ReplyLength == "chatty" ? " Answer in two or three sentences." : " Answer in one or two sentences.";
        s += Emoji == "sparing" ? " An emoji now and then is fine." : " Do not use emoji.";
        if (AvoidTopics.Length > 0) s += " Do not discuss: " + AvoidTopics + ".";
        if (ExtraRules.Length > 0) s += " " + ExtraRules;
        return s;
    }
}
