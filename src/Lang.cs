/*
 * Holds the plugin's English and German texts, hands them to Jotunn's localization once at start,
 * and reads them back through the game's Localization with optional formatting. Left and In turn a
 * number of seconds into a time phrase whose wording depends on the glass's Readout. Exact gives a
 * clock reading, and any other setting gives a rounded phrase chosen by TimeText.Rough. An unknown
 * span yields an empty string, so the caller can drop the whole sentence.
 */
using System;
using System.Collections.Generic;
using Hourglass.Core;
using Jotunn.Managers;

namespace Hourglass
{
    /// <summary>Registers the plugin's own tokens and reads every text.</summary>
    public static class Lang
    {
        /// <summary>
        /// Each row is token, English text, German text. The {n} placeholders are filled by T with
        /// string.Format, so both languages of a row must use the same indices. hg_alldone_fire and
        /// hg_alldone_full use only {1}, so they need two arguments like hg_alldone_load; with only
        /// one, the format fails and T shows the raw text.
        /// </summary>
        private static readonly (string token, string en, string de)[] Texts =
        {
            ("hg_piece_hourglass_wood",
             "Hourglass",
             "Sanduhr"),
            ("hg_piece_hourglass_wood_desc",
             "A sandglass in a turned wooden cradle. Set it on or next to a smelter, kiln, oven, spit, " +
             "fermenter, beehive or fire: the sand runs with the work in hand, and the glass turns itself " +
             "over when a piece is done.",
             "Eine Sanduhr in einer gedrechselten Holzwiege. Stell sie auf oder neben Schmelzofen, Meiler, " +
             "Ofen, Bratspieß, Gärbottich, Bienenstock oder Feuer: Der Sand rinnt mit der Arbeit, und das " +
             "Glas dreht sich um, wenn ein Stück fertig ist."),
            ("hg_piece_hourglass_wood_wall",
             "Wall hourglass",
             "Wandsanduhr"),
            ("hg_piece_hourglass_wood_wall_desc",
             "A sandglass hung in a wooden bracket, for a wall or beam beside the work. It watches the " +
             "nearest station and turns over when a piece is done.",
             "Eine Sanduhr in einer Holzhalterung, für Wand oder Balken neben der Arbeit. Sie beobachtet " +
             "die nächste Station und dreht sich um, wenn ein Stück fertig ist."),
            ("hg_piece_hourglass_bronze",
             "Bronze hourglass",
             "Bronzene Sanduhr"),
            ("hg_piece_hourglass_bronze_desc",
             "A sandglass in a cast bronze cradle, with quarter marks on the posts. It watches the nearest " +
             "station and turns over when a piece is done.",
             "Eine Sanduhr in einer gegossenen Bronzewiege, mit Viertelmarken an den Säulen. Sie beobachtet " +
             "die nächste Station und dreht sich um, wenn ein Stück fertig ist."),
            ("hg_piece_hourglass_bronze_wall",
             "Bronze wall hourglass",
             "Bronzene Wandsanduhr"),
            ("hg_piece_hourglass_bronze_wall_desc",
             "A sandglass with quarter marks, hung in a bronze bracket for a wall or beam. It watches the " +
             "nearest station and turns over when a piece is done.",
             "Eine Sanduhr mit Viertelmarken in einer Bronzehalterung, für Wand oder Balken. Sie beobachtet " +
             "die nächste Station und dreht sich um, wenn ein Stück fertig ist."),
            ("hg_none",              "No station within {0} m",
                                     "Keine Station im Umkreis von {0} m"),
            ("hg_next",              "Watch another station ({0} in reach)",
                                     "Andere Station beobachten ({0} in Reichweite)"),
            ("hg_msg_watch",         "The glass watches: {0}",
                                     "Die Sanduhr beobachtet: {0}"),
            ("hg_msg_only",          "There is no other station in reach.",
                                     "Keine andere Station in Reichweite."),
            ("hg_runs",              "the sand runs",
                                     "der Sand rinnt"),
            ("hg_waiting",           "{0} more waiting",
                                     "danach noch {0}"),
            ("hg_idle",              "run out – nothing to do",
                                     "abgelaufen – nichts zu tun"),
            ("hg_idle_fire",         "run out – the fire is out",
                                     "abgelaufen – das Feuer ist aus"),
            ("hg_done",              "done – ready to take",
                                     "fertig – kann entnommen werden"),
            ("hg_done_full",         "full – ready to take",
                                     "voll – kann entnommen werden"),
            ("hg_stopped",           "stands still – {0}",
                                     "steht still – {0}"),
            ("hg_burn",              "done – burns {0}",
                                     "fertig – brennt {0} an"),
            ("hg_burn_glance",       "done – take it out before it burns",
                                     "fertig – herausnehmen, bevor es anbrennt"),
            ("hg_left",              "{0} left",
                                     "noch {0}"),
            ("hg_in",                "in {0}",
                                     "in {0}"),
            ("hg_alldone_load",      "{0} more, all done {1}",
                                     "{0} weitere, alles fertig {1}"),
            ("hg_alldone_fire",      "fire out {1}",
                                     "Feuer erlischt {1}"),
            ("hg_alldone_full",      "full {1}",
                                     "voll {1}"),
            ("hg_fuel_short",        "{0} runs out {1}",
                                     "{0} ist {1} aufgebraucht"),
            ("hg_fuel",              "fuel",
                                     "Brennstoff"),
            ("hg_ready",             "{0} done",
                                     "{0} fertig"),
            ("hg_ready_burn",        "{0} done, burns {1}",
                                     "{0} fertig, brennt {1} an"),
            ("hg_rough_moment_left",     "a few seconds left",         "noch wenige Sekunden"),
            ("hg_rough_moment_in",       "in a few seconds",           "in wenigen Sekunden"),
            ("hg_rough_underminute_left","under a minute left",        "noch keine Minute"),
            ("hg_rough_underminute_in",  "in under a minute",          "in weniger als einer Minute"),
            ("hg_rough_aboutminute_left","about a minute left",        "noch etwa eine Minute"),
            ("hg_rough_aboutminute_in",  "in about a minute",          "in etwa einer Minute"),
            ("hg_rough_minutes_left",    "about {0} minutes left",     "noch etwa {0} Minuten"),
            ("hg_rough_minutes_in",      "in about {0} minutes",       "in etwa {0} Minuten"),
            ("hg_rough_hour_left",       "about an hour left",         "noch etwa eine Stunde"),
            ("hg_rough_hour_in",         "in about an hour",           "in etwa einer Stunde"),
            ("hg_rough_hours_left",      "about {0} hours left",       "noch etwa {0} Stunden"),
            ("hg_rough_hours_in",        "in about {0} hours",         "in etwa {0} Stunden"),
            ("hg_stall_nofuel",      "no fuel",
                                     "kein Brennstoff"),
            ("hg_stall_nowind",      "no wind",
                                     "kein Wind"),
            ("hg_stall_noroof",      "it needs a roof",
                                     "es braucht ein Dach"),
            ("hg_stall_smoke",       "the smoke cannot get out",
                                     "der Rauch zieht nicht ab"),
            ("hg_stall_nofire",      "no fire beneath",
                                     "kein Feuer darunter"),
            ("hg_stall_biome",       "the bees do not like this land",
                                     "den Bienen gefällt die Gegend nicht"),
            ("hg_stall_crowded",     "too much built around it",
                                     "zu eng zugebaut"),
            ("hg_stall_noroot",      "no sap to draw",
                                     "kein Saft zu zapfen"),
            ("hg_stall_off",         "put out",
                                     "gelöscht"),
            ("hg_stall_exposed",     "too open, it starts over until it has walls around it",
                                     "zu offen, es beginnt von vorn, bis es Wände ringsum hat"),
        };

        /// <summary>
        /// Builds one dictionary per language from the same table, so every token gets a text in
        /// both languages.
        /// </summary>
        public static void Register()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            var en = new Dictionary<string, string>();
            var de = new Dictionary<string, string>();
            // A token listed twice keeps the texts of its last row, because the dictionary indexer
            // overwrites the earlier value.
            foreach (var (token, e, d) in Texts) { en[token] = e; de[token] = d; }
            loc.AddTranslation("English", en);
            loc.AddTranslation("German", de);
        }

        /// <summary>Reads a text by token (without the '$'), with optional parameters.</summary>
        public static string T(string token, params object[] args)
        {
            // Before the game's Localization exists, the bare token without '$' is returned
            // instead of a translation.
            var s = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // Without arguments the text is returned as is, so literal braces in it never reach
            // string.Format.
            if (args == null || args.Length == 0) return s;
            // A text whose placeholders do not match the arguments, for example {1} with one
            // argument, throws FormatException. The unformatted text is then returned instead of
            // the call failing.
            try { return string.Format(s, args); }
            catch (FormatException) { return s; }
        }

        /// <summary>Reads a text that is already a token or a plain string.</summary>
        public static string L(string token)
        {
            // Unlike T, no '$' is added here, so the caller supplies it for a token, and a plain
            // string is passed to Localize as it stands.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>"45 seconds left" in the glass's own reading of the time.</summary>
        public static string Left(float seconds, Readout r) => Span(seconds, r, "left");

        /// <summary>"in 45 seconds" in the glass's own reading of the time.</summary>
        public static string In(float seconds, Readout r) => Span(seconds, r, "in");

        /// <summary>
        /// A span of time in the chosen register. Returns "" when it is unknown,
        /// so the caller can drop the whole sentence.
        /// </summary>
        private static string Span(float seconds, Readout r, string form)
        {
            // Infinity or NaN count as an unknown time, and returning an empty string lets the
            // caller omit the phrase.
            if (float.IsInfinity(seconds) || float.IsNaN(seconds)) return "";

            // form is "left" or "in", so this picks hg_left or hg_in. For example, 45 seconds with
            // form "in" becomes the hg_in text filled with TimeText.Clock(45).
            if (r == Readout.Exact)
                return T("hg_" + form, TimeText.Clock(seconds));

            int n;
            // Every readout other than Exact lands here, Glance included. Rough sorts the seconds
            // into a span and sets n for the spans that carry a count.
            switch (TimeText.Rough(seconds, out n))
            {
                case RoughSpan.Moment:      return T("hg_rough_moment_" + form);
                case RoughSpan.UnderMinute: return T("hg_rough_underminute_" + form);
                case RoughSpan.AboutMinute: return T("hg_rough_aboutminute_" + form);
                // Worked example: if Rough returns Minutes with n = 5 and form is "left", the
                // token hg_rough_minutes_left yields "about 5 minutes left".
                case RoughSpan.Minutes:     return T("hg_rough_minutes_" + form, n);
                // n = 1 takes the singular text "about an hour left", because the plural text
                // would read "about 1 hours".
                case RoughSpan.Hours:       return n == 1 ? T("hg_rough_hour_" + form) : T("hg_rough_hours_" + form, n);
                // Any span value not listed above also gives an empty string, the same result as
                // an unknown time.
                default:                    return "";
            }
        }
    }
}
