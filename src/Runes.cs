/*
 * Builds one ordered catalogue of paintable signs from fixed tables: the Elder Futhark, the
 * Younger Futhark, its short-twig forms, the Anglo-Saxon futhorc and a row of symbols. The static
 * constructor turns each table into Rune objects in that order, numbering them within their row,
 * and then attaches alternative names from a lookup keyed by art name. Other helpers read from
 * this catalogue: one loads a sign's embedded PNG by its art name, and the others build display
 * text by removing macrons and similar marks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace PotatoPainter
{
    // Every paintable sign, in four rows of runes plus the symbols, with its name, sound, letter,
    // art resource and what it stands for.
    internal static class Runes
    {
        /// <summary>
        /// Row labels are copied into Rune.Row so that callers can tell which table a sign came
        /// from. Symbols labels the non-rune row, whose Aett, Sound and Letter are empty.
        /// </summary>
        internal const string Elder     = "Elder Futhark";
        internal const string Younger   = "Younger Futhark";
        internal const string ShortTwig = "Younger Futhark, short-twig";
        internal const string Futhorc   = "Anglo-Saxon futhorc";
        internal const string Symbols   = "Symbols";

        // Other names a sign goes by in the later rows, keyed by its art.
        private static readonly Dictionary<string, string> AlsoNames = new Dictionary<string, string>
        {
            ["elder_fehu"]     = "Also fé in the Younger Futhark and feoh in the futhorc.",
            ["elder_uruz"]     = "Also úr in the Younger Futhark and ūr in the futhorc.",
            ["elder_thurisaz"] = "Also þurs in the Younger Futhark and þorn in the futhorc.",
            ["elder_raido"]    = "Also reið in the Younger Futhark and rād in the futhorc.",
            ["elder_gebo"]     = "Also ġyfu in the futhorc.",
            ["elder_wunjo"]    = "Also wynn in the futhorc.",
            ["elder_naudiz"]   = "Also nauðr in the Younger Futhark and nēod in the futhorc.",
            ["elder_isaz"]     = "Also íss in the Younger Futhark and īs in the futhorc.",
            ["elder_ihwaz"]    = "Also īw in the futhorc.",
            ["elder_pertho"]   = "Also peorþ in the futhorc.",
            ["elder_algiz"]    = "Also maðr (man) in the Younger Futhark and eolh (elk-sedge) in the futhorc.",
            ["elder_tiwaz"]    = "Also Týr in the Younger Futhark and Tīw in the futhorc.",
            ["elder_berkanan"] = "Also bjǫrk in the Younger Futhark and beorc in the futhorc.",
            ["elder_ehwaz"]    = "Also eoh in the futhorc.",
            ["elder_mannaz"]   = "Also mann in the futhorc.",
            ["elder_laguz"]    = "Also lǫgr in the Younger Futhark and lagu in the futhorc.",
            ["elder_dagaz"]    = "Also dæġ in the futhorc.",
            ["elder_othala"]   = "Also œ̄þel in the futhorc.",
            ["younger_hagall"] = "Also ġēar (year) and ior (a river creature) in the futhorc.",
            ["younger_sol"]    = "Also siġel in the futhorc.",
            ["younger_yr"]     = "Also calc in the futhorc.",
        };

        /// <summary>
        /// This tuple shape must match AddRow's parameter field for field: Name, Sound, Letter,
        /// Art, Meaning, Note. That is the only way the row can be passed to AddRow. The Elder
        /// table has an extra leading Aett field, so it is added separately.
        /// </summary>
        private static readonly (string Name, string Sound, string Letter, string Art, string Meaning, string Note)[]
            YoungerRunes =
        {
            ("Áss",     "ą",  "ᚬ", "younger_oss",    "A god, or estuary", "Stands for Óðinn, prince of Ásgarðr and lord of Valhalla."),
            ("Kaun",    "k",  "ᚴ", "younger_kaun",   "Ulcer",             "Stands for sickness, deadly to children."),
            ("Hagall",  "h",  "ᚼ", "younger_hagall", "Hail",              "Stands for cold and ruin, the coldest of grain."),
            ("Ár",      "a",  "ᛅ", "younger_ar",     "Plenty, a good year", "Stands for a good summer and thriving crops."),
            ("Sól",     "s",  "ᛋ", "younger_sol",    "Sun",               "Stands for light, the shield of the clouds and bane of ice."),
            ("Ýr",      "ʀ",  "ᛦ", "younger_yr",     "Yew, the bow",      "Stands for the bow, from the yew that stays green in winter."),
        };

        /// <summary>
        /// The art keys here begin with short_, and none of them appear in AlsoNames, so these
        /// runes keep no Also text. For example, short_hagall gets nothing, while younger_hagall
        /// does.
        /// </summary>
        private static readonly (string Name, string Sound, string Letter, string Art, string Meaning, string Note)[]
            ShortTwigRunes =
        {
            ("Áss, short-twig",     "ą",  "ᚭ", "short_oss",      "A god, or estuary", "The short-twig áss, carved in Sweden and Norway."),
            ("Hagall, short-twig",  "h",  "ᚽ", "short_hagall",   "Hail",              "The short-twig hagall, carved in Sweden and Norway."),
            ("Nauðr, short-twig",   "n",  "ᚿ", "short_naud",     "Need, constraint",  "The short-twig nauðr, carved in Sweden and Norway."),
            ("Ár, short-twig",      "a",  "ᛆ", "short_ar",       "Plenty, a good year", "The short-twig ár, carved in Sweden and Norway."),
            ("Sól, short-twig",     "s",  "ᛌ", "short_sol",      "Sun",               "The short-twig sól, carved in Sweden and Norway."),
            ("Týr, short-twig",     "t",  "ᛐ", "short_tyr",      "The god Týr",       "The short-twig Týr, carved in Sweden and Norway."),
            ("Bjǫrk, short-twig",   "b",  "ᛓ", "short_bjarkan",  "Birch",             "The short-twig bjǫrk, carved in Sweden and Norway."),
            ("Maðr, short-twig",    "m",  "ᛙ", "short_madr",     "Man",               "The short-twig maðr, carved in Sweden and Norway."),
            ("Ýr, short-twig",      "ʀ",  "ᛧ", "short_yr",       "Yew, the bow",      "The short-twig ýr, carved in Sweden and Norway."),
        };

        /// <summary>
        /// Like the short-twig row, no futhorc_ art key is in AlsoNames, so Describe shows only a
        /// meaning and a note for these.
        /// </summary>
        private static readonly (string Name, string Sound, string Letter, string Art, string Meaning, string Note)[]
            FuthorcRunes =
        {
            ("Ōs",      "o",  "ᚩ", "futhorc_os",     "Mouth",             "Stands for speech, the source of wisdom."),
            ("Ċēn",     "c",  "ᚳ", "futhorc_cen",    "Torch",             "Stands for light, a bright flame where princes sit."),
            ("Hæġl",    "h",  "ᚻ", "futhorc_haegl",  "Hail",              "Stands for change, white grain from heaven that turns to water."),
            ("Ing",     "ŋ",  "ᛝ", "futhorc_ing",    "The hero Ing",      "Stands for the hero seen among the East-Danes, who left over the waves."),
            ("Āc",      "a",  "ᚪ", "futhorc_ac",     "Oak",               "Stands for worth, feeding swine on land and proving itself at sea."),
            ("Æsc",     "æ",  "ᚫ", "futhorc_aesc",   "Ash",               "Stands for standing firm against many attacks."),
            ("Ēar",     "ea", "ᛠ", "futhorc_ear",    "Earth, the grave",  "Stands for the end, when joys and pledges pass away."),
            ("Ȳr",      "y",  "ᚣ", "futhorc_yr",     "Bow",               "Stands for trusty war gear, an honour to princes."),
            ("Gār",     "ḡ",  "ᚸ", "futhorc_gar",    "Spear",             "A later futhorc rune for a hard g."),
            ("Cweorð",  "q",  "ᛢ", "futhorc_cweorth","Meaning unknown",   "A later futhorc rune, found only in manuscripts, perhaps for writing Latin q."),
            ("Stān",    "st", "ᛥ", "futhorc_stan",   "Stone",             "A later futhorc rune, found only in manuscripts, for st."),
            ("Ruthwell rune", "k", "ᛤ", "futhorc_ruthwell", "Name unknown", "Seen only on the Ruthwell Cross, for a k sound."),
        };

        // The twenty-four, each with its aett (by the aett's first rune).
        private static readonly (string Aett, string Name, string Sound, string Letter, string Art, string Meaning, string Note)[]
            ElderRunes =
        {
            ("f", "Fehu",     "f", "ᚠ", "elder_fehu",     "Cattle, wealth",  "Stands for sharing, since hoarded wealth set kin at odds."),
            ("f", "Ūruz",     "u", "ᚢ", "elder_uruz",     "Aurochs",         "Stands for strength of will."),
            ("f", "Þurisaz",  "þ", "ᚦ", "elder_thurisaz", "Giant",           "Stands for danger and hardship."),
            ("f", "Ansuz",    "a", "ᚨ", "elder_ansuz",    "God",             "Stands for vitality."),
            ("f", "Raidō",    "r", "ᚱ", "elder_raido",    "Ride, journey",   "Stands for the long road, easier boasted of than ridden."),
            ("f", "Kauną",    "k", "ᚲ", "elder_kauna",    "Ulcer, or torch", "Stands for pain."),
            ("f", "Gebō",     "g", "ᚷ", "elder_gebo",     "Gift",            "Stands for the honour won by giving."),
            ("f", "Wunjō",    "w", "ᚹ", "elder_wunjo",    "Joy",             "Stands for a life with little pain or sorrow."),
            ("h", "Hagalaz",  "h", "ᚺ", "elder_hagalaz",  "Hail",            "Stands for ruin and disorder."),
            ("h", "Naudiz",   "n", "ᚾ", "elder_naudiz",   "Need",            "Stands for hardship that helps those who heed it."),
            ("h", "Īsaz",     "i", "ᛁ", "elder_isaz",     "Ice",             "Stands for stillness."),
            ("h", "Jēra",     "j", "ᛃ", "elder_jera",     "Year, harvest",   "Stands for the earth's yield, for rich and poor alike."),
            ("h", "Ī(h)waz",  "ï", "ᛇ", "elder_ihwaz",    "Yew tree",        "Stands for strength and steadiness."),
            ("h", "Perþō",    "p", "ᛈ", "elder_pertho",   "Meaning unknown, perhaps pear tree", "Stands for chance and play."),
            ("h", "Algiz",    "z", "ᛉ", "elder_algiz",    "Elk, or protection", "Stands for a guard, like the sedge that cuts a grasping hand."),
            ("h", "Sōwilō",   "s", "ᛊ", "elder_sowilo",   "Sun",             "Stands for success and comfort."),
            ("t", "Tīwaz",    "t", "ᛏ", "elder_tiwaz",    "The god Tīwaz",   "Stands for victory and honour."),
            ("t", "Berkanan", "b", "ᛒ", "elder_berkanan", "Birch",           "Stands for growth and fertility."),
            ("t", "Ehwaz",    "e", "ᛖ", "elder_ehwaz",    "Horse",           "Stands for trust and companionship."),
            ("t", "Mannaz",   "m", "ᛗ", "elder_mannaz",   "Man",             "Stands for support."),
            ("t", "Laguz",    "l", "ᛚ", "elder_laguz",    "Water, lake",     "Stands for the unknown."),
            ("t", "Ingwaz",   "ŋ", "ᛜ", "elder_ingwaz",   "The god Ingwaz",  "Stands for new beginnings."),
            ("t", "Dagaz",    "d", "ᛞ", "elder_dagaz",    "Day",             "Stands for hope and happiness."),
            ("t", "Ōþala",    "o", "ᛟ", "elder_othala",   "Heritage, estate", "Stands for a home with justice and plenty."),
        };

        // Boss names the boss tied to each symbol; the left and right hands have none.
        private static readonly (string Name, string Art, string Boss, string Meaning, string Note)[]
            SymbolList =
        {
            ("Hand, left",       "symbol_hand_left",      null, "A hand print",          "A left hand pressed in paint."),
            ("Hand, right",      "symbol_hand_right",     null, "A hand print",          "A right hand pressed in paint."),
            ("Vegvísir",         "symbol_vegvisir",       "Eikthyr", "Wayfinder",  "From an Icelandic book of magic staves (the Huld manuscript, about 1860): whoever carries it won't lose the way in storms or bad weather."),
            ("Huginn and Muninn","symbol_ravens",         "Eikthyr", "Thought and Memory", "Óðinn's two ravens, who fly over the world each day and bring him news. Drawn after the raven on a York penny of about 940."),
            ("Sleipnir",         "symbol_sleipnir",       "Eikthyr", "Óðinn's eight-legged horse", "The best of all horses. Drawn after the Ardre VIII picture stone from Gotland."),
            ("Gungnir",          "symbol_gungnir",        "Eikthyr", "Óðinn's spear",   "Made by the sons of Ívaldi. The sign is modern."),
            ("Yggdrasil",        "symbol_yggdrasil",      "gd_king", "The World Tree",  "The great ash whose roots and branches reach through the nine worlds."),
            ("Web of Wyrd",      "symbol_wyrd",           "gd_king", "Fate",            "Nine staves that hold every rune. A modern sign (Jan Fries, 1993)."),
            ("Troll cross",      "symbol_troll_cross",    "gd_king", "Protection",      "Worn against trolls and evil. A modern sign, first made by a smith in the late 1990s."),
            ("Mjölnir, knotwork","symbol_mjolnir_knot",   "gd_king", "Þórr's hammer",   "With a braid down the handle and a triquetra on the head, like many modern pendants."),
            ("Valknut",          "symbol_valknut",        "Bonemass", "Knot of the slain","Three linked triangles, carved on Gotland picture stones beside Óðinn and the dead. The name is modern."),
            ("Mjölnir",          "symbol_mjolnir",        "Bonemass", "Þórr's hammer",  "Drawn after a silver hammer pendant from Skåne, Sweden."),
            ("Triple Horn",      "symbol_triple_horn",    "Bonemass", "Three drinking horns", "Linked horns, carved on the Snoldelev Stone in Denmark in the 800s."),
            ("Hand, bloody",     "symbol_hand_bloody",    "Bonemass", "A bloody hand print", "Left by a hand fresh from battle."),
        };

        /// <summary>
        /// The whole catalogue holds 24 Elder, 6 Younger, 9 short-twig, 12 futhorc and 14 symbols,
        /// for 65 entries in that order. The list is filled by the static constructor through
        /// AddRow.
        /// </summary>
        internal static readonly List<Rune> All = new List<Rune>();

        /// <summary>
        /// C# runs this after the static field initializers and before any use of Runes. The tables
        /// and AlsoNames already exist at that point, and All is complete before anyone reads it.
        /// </summary>
        static Runes()
        {
            // Position relies on All being empty when this loop starts. Fehu is added at Count 0,
            // giving position 1, and Ōþala at Count 23, giving 24. If any other row were added
            // first, the modulo would shift the numbering.
            foreach (var (aett, name, sound, letter, art, meaning, note) in ElderRunes)
                All.Add(new Rune { Row = Elder, Aett = aett, Position = All.Count % 24 + 1, Name = name, Sound = sound, Letter = letter, Art = art, Meaning = meaning, Note = note });
            // AddRow appends after the Elder runes, so the order of these three calls sets the
            // order of rows in All.
            AddRow(Younger, YoungerRunes);
            AddRow(ShortTwig, ShortTwigRunes);
            AddRow(Futhorc, FuthorcRunes);
            // Symbols get positions 1 to 14 from their index, in table order, counting separately
            // from the rune rows.
            for (int i = 0; i < SymbolList.Length; i++)
            {
                // Boss is null for the two plain hand prints. Every other symbol names a boss,
                // including the bloody hand, so code that reads Boss must expect null.
                var (name, art, boss, meaning, note) = SymbolList[i];
                // Aett, Sound and Letter are set to empty strings rather than null, since a symbol
                // has no sound or rune letter.
                All.Add(new Rune { Row = Symbols, Aett = "", Position = i + 1, Name = name, Sound = "", Letter = "", Art = art, Boss = boss, Meaning = meaning, Note = note });
            }
            // This step runs last so that the lookup sees every row. Only runes whose Art exactly
            // matches a key get Also. Twenty-one entries match: eighteen Elder runes plus
            // younger_hagall, younger_sol and younger_yr. All other runes keep Also untouched,
            // which Describe tests against null.
            foreach (var r in All)
                if (AlsoNames.TryGetValue(r.Art, out var al)) r.Also = al;
        }

        /// <summary>
        /// Returns the PNG bytes embedded for a sign, or null if the assembly holds no resource
        /// with the expected name.
        /// </summary>
        internal static byte[] ArtBytes(Rune rune)
        {
            // The resource name is built from the art key. For example, Fehu looks up
            // "runes.elder_fehu.png", so the embedded file names must match the Art strings
            // exactly, including case.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("runes." + rune.Art + ".png"))
            {
                // A missing resource gives a null stream, which is passed on as a null array
                // instead of an exception. Callers have to check for it.
                if (s == null) return null;
                // The data is copied into memory because the resource stream is closed when the
                // using block ends, and the returned array must outlive it.
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // The name as shown, without macrons and hooks; Ī(h)waz becomes Ihwaz.
        internal static string Shown(Rune rune) => rune.Name == "Ī(h)waz" ? "Ihwaz" : Plain(rune.Name);
        /// <summary>
        /// Replaces macron, ogonek and dot-above letters with plain Latin ones and keeps every
        /// other character. For example, "Ūruz" becomes "Uruz", "Ċēn" becomes "Cen" and "Bjǫrk"
        /// becomes "Bjork". Letters not listed below, such as þ, æ, ð and accented vowels like Ó,
        /// pass through, so "Þurisaz" and "Óðinn" stay unchanged. The text must not be null,
        /// because the foreach over it would throw.
        /// </summary>
        internal static string Plain(string text)
        {
            var sb = new StringBuilder();
            // The loop works one UTF-16 char at a time. This is enough for the single-char
            // precomposed letters below and for the combining mark that is dropped next.
            foreach (var ch in text)
            {
                // A separate combining macron is skipped on its own, leaving the base letter it
                // sat on. For example, "œ̄þel" in the Also text becomes "œþel".
                if (ch == '\u0304') continue;
                // Each mapping keeps the case of the source letter, so the first letter of a name
                // stays capitalised.
                switch (ch)
                {
                    case 'Ā': sb.Append('A'); break;
                    // The ogonek ą, used as a Sound value (as in Áss and Kauną), is flattened
                    // along with ā. Kauną therefore shows as "Kauna".
                    case 'ā': case 'ą': sb.Append('a'); break;
                    case 'Ē': sb.Append('E'); break;
                    case 'ē': case 'ę': sb.Append('e'); break;
                    case 'Ī': sb.Append('I'); break;
                    case 'ī': sb.Append('i'); break;
                    case 'Ō': sb.Append('O'); break;
                    case 'ō': sb.Append('o'); break;
                    case 'Ū': sb.Append('U'); break;
                    case 'ū': sb.Append('u'); break;
                    // The o-with-ogonek forms cover Old Norse spellings in the notes, such as
                    // bjǫrk and lǫgr.
                    case 'Ǫ': sb.Append('O'); break;
                    case 'ǫ': sb.Append('o'); break;
                    case 'Ċ': sb.Append('C'); break;
                    case 'ċ': sb.Append('c'); break;
                    case 'Ġ': sb.Append('G'); break;
                    case 'ġ': sb.Append('g'); break;
                    case 'Ȳ': sb.Append('Y'); break;
                    case 'ȳ': sb.Append('y'); break;
                    // ḡ appears as the Sound of the futhorc Gār and becomes a plain g.
                    case 'ḡ': sb.Append('g'); break;
                    default:  sb.Append(ch); break;
                }
            }
            // Characters outside the switch were appended unchanged, so the output has the same
            // number of characters as the input, minus any dropped combining macrons.
            return sb.ToString();
        }

        // Meaning, note and any other names, one per line.
        internal static string Describe(Rune rune) =>
            Plain(rune.Meaning + "\n" + rune.Note + (rune.Also != null ? "\n" + rune.Also : ""));

        // Adds a row of runes, numbered from 1.
        internal static void AddRow(string row, (string Name, string Sound, string Letter, string Art, string Meaning, string Note)[] runes)
        {
            // Positions restart at 1 on each call, so Position is only unique within one Row. Row
            // and Position together identify a rune. Each call appends to All, so calling it again
            // with the same table would add duplicate entries.
            for (int i = 0; i < runes.Length; i++)
            {
                // The tuple is deconstructed by position, not by name. Swapping two string columns
                // in a table would silently store, say, the Letter as the Sound.
                var (name, sound, letter, art, meaning, note) = runes[i];
                // Boss is not set here, so only symbols carry it. Aett is empty for every rune row
                // except the Elder Futhark.
                All.Add(new Rune { Row = row, Aett = "", Position = i + 1, Name = name, Sound = sound, Letter = letter, Art = art, Meaning = meaning, Note = note });
            }
        }
    }
}
