/*
 * Turns free-form CPU and GPU names into numeric performance scores. Each input is normalized
 * (lowercased, symbols stripped, glued model prefixes and suffixes split apart) and then searched
 * for whole-word occurrences of table patterns. For CPUs, each match of a family regex also
 * becomes a candidate, scored by a rule from the model number. Single-name lookups keep the
 * longest candidate, while the Find methods pick non-overlapping candidates left to right from
 * longer text. Table patterns are normalized once when the static tables are built, so lookups
 * compare normalized text with normalized text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WelriNex.Games;

public static partial class HardwareTiers
{
    /// <summary>
    /// Computes a score from a family regex match, or returns null to reject the match so that it
    /// adds no candidate.
    /// </summary>
    private delegate double? Rule(Match m);

    /// <summary>
    /// Baseline score for an i5 of each Core generation; IntelCoreRule scales it by tier and
    /// suffix, and a generation missing here makes the rule reject the model.
    /// </summary>
    private static readonly Dictionary<int, double> IntelI5ByGen = new()
    {
        [1] = 68, [2] = 86, [3] = 93, [4] = 100, [5] = 102, [6] = 112, [7] = 120,
        [8] = 125, [9] = 130, [10] = 137, [11] = 150, [12] = 175, [13] = 182, [14] = 187,
    };

    /// <summary>
    /// Known CPUs with fixed scores; an entry listing several names gives each of them the same
    /// score. Because the longest match wins, a more specific name such as "e5 2670 v2" overrides
    /// "e5 2670" in the same text.
    /// </summary>
    private static readonly IReadOnlyList<(string Name, double Score)> CpuTable = Table(
        E(68, "e5 2670"), E(70, "e5 2680"), E(73, "e5 2690"), E(64, "e5 2650"), E(66, "e5 2660"), E(62, "e5 2640"), E(58, "e5 2620"), E(80, "e5 1650"), E(82, "e5 1660"),
        E(74, "e5 2670 v2"), E(76, "e5 2680 v2"), E(80, "e5 2690 v2"), E(70, "e5 2650 v2"), E(58, "e5 2650l v2"), E(72, "e5 2660 v2"), E(78, "e5 2697 v2"), E(82, "e5 2667 v2"), E(66, "e5 2620 v2"), E(68, "e5 2630 v2"), E(70, "e5 2640 v2"), E(72, "e5 2470 v2"), E(85, "e5 1650 v2"),
        E(82, "e5 2670 v3"), E(84, "e5 2680 v3"), E(88, "e5 2690 v3"), E(79, "e5 2650 v3"), E(81, "e5 2660 v3"), E(83, "e5 2678 v3"), E(84, "e5 2666 v3"), E(83, "e5 2673 v3"), E(74, "e5 2620 v3"), E(80, "e5 2640 v3"), E(88, "e5 2667 v3"), E(82, "e5 2697 v3"), E(81, "e5 2699 v3"), E(81, "e5 2696 v3"), E(92, "e5 1650 v3"), E(90, "e5 1620 v3"), E(90, "e5 1630 v3"),
        E(87, "e5 2680 v4"), E(90, "e5 2690 v4"), E(80, "e5 2650 v4"), E(83, "e5 2660 v4"), E(84, "e5 2673 v4"), E(88, "e5 2696 v4"), E(88, "e5 2697 v4"), E(91, "e5 2697a v4"), E(87, "e5 2699 v4"), E(79, "e5 2683 v4"), E(76, "e5 2620 v4"), E(78, "e5 2630 v4"), E(82, "e5 2640 v4"), E(92, "e5 2667 v4"), E(94, "e5 2643 v4"), E(95, "e5 1650 v4"), E(95, "e5 1660 v4"),
        E(92, "e3 1230"), E(98, "e3 1230 v2"), E(100, "e3 1270 v2"), E(103, "e3 1230 v3"), E(104, "e3 1231 v3"), E(106, "e3 1240 v3"), E(106, "e3 1245 v3"), E(108, "e3 1270 v3"), E(110, "e3 1230 v5"), E(112, "e3 1240 v5"),
        E(100, "i5 4460"), E(95, "i5 4440"), E(104, "i5 4590"), E(106, "i5 4690"), E(112, "i5 4690k"), E(112, "i7 4770"), E(114, "i7 4790"), E(122, "i7 4790k"),
        E(82, "i3 2100"), E(88, "i5 2400"), E(90, "i5 2500k"), E(92, "i7 2600k"), E(98, "i5 3570k"), E(102, "i7 3770"), E(106, "i7 3770k"), E(128, "i7 6700k"),
        E(138, "i7 7700k"), E(125, "i5 8400"), E(150, "i7 8700k"), E(145, "i5 9600k"), E(160, "i9 9900k"),
        E(135, "i5 10400"), E(165, "i9 10900k"), E(150, "i5 11400"), E(175, "i5 12400"), E(195, "i5 12600k"), E(205, "i7 12700k"), E(215, "i9 12900k"),
        E(180, "i5 13400"), E(215, "i5 13600k"), E(225, "i7 13700k"), E(235, "i9 13900k"), E(185, "i5 14400"), E(220, "i5 14600k"), E(232, "i7 14700k"), E(240, "i9 14900k"),
        E(45, "core 2 quad", "q6600"), E(35, "core 2 duo"), E(30, "pentium g4560"), E(55, "phenom ii"),
        E(55, "fx 4100"), E(65, "fx 4300"), E(70, "fx 6100"), E(72, "fx 6300"), E(75, "fx 6350"), E(70, "fx 8150"), E(75, "fx 8320"), E(80, "fx 8350"), E(86, "fx 9590"),
        E(88, "ryzen 3 1200"), E(98, "ryzen 5 1600"), E(100, "ryzen 7 1700"),
        E(90, "ryzen 3 2200g"), E(108, "ryzen 5 2600"), E(115, "ryzen 7 2700x"),
        E(92, "ryzen 3 3200g"), E(100, "ryzen 5 3400g"), E(130, "ryzen 5 3600"), E(135, "ryzen 7 3700x"),
        E(150, "ryzen 5 5500"), E(160, "ryzen 5 5600"), E(165, "ryzen 5 5600x"), E(168, "ryzen 7 5700x"), E(195, "ryzen 7 5700x3d"), E(200, "ryzen 7 5800x3d"),
        E(188, "ryzen 5 7500f"), E(190, "ryzen 5 7600"), E(240, "ryzen 7 7800x3d"), E(245, "ryzen 9 7950x3d"),
        E(210, "ryzen 5 9600x"), E(255, "ryzen 7 9800x3d"), E(260, "ryzen 9 9950x3d"),
        E(140, "m1", "apple silicon"), E(145, "m1 pro", "m1 max", "m1 ultra"), E(160, "m2"), E(165, "m2 pro", "m2 max", "m2 ultra"),
        E(180, "m3"), E(185, "m3 pro", "m3 max", "m3 ultra"), E(200, "m4"), E(205, "m4 pro", "m4 max"));

    /// <summary>
    /// Known GPUs with fixed scores; Nv and Rx entries also register a brand-prefixed alias.
    /// Variants such as "gtx 1060 3 gb" beat their shorter base name by match length, not by their
    /// position in the table.
    /// </summary>
    private static readonly IReadOnlyList<(string Name, double Score)> GpuTable = Table(
        E(8, "gt 710"), E(12, "gt 730"), E(18, "gt 1030"), E(15, "gt 1030 ddr4"),
        Nv(18, "gtx 650"), Nv(25, "gtx 650 ti"), Nv(32, "gtx 660"), Nv(37, "gtx 660 ti"), Nv(42, "gtx 670"), Nv(46, "gtx 680"),
        Nv(28, "gtx 750"), Nv(32, "gtx 750 ti"), Nv(40, "gtx 760"), Nv(48, "gtx 770"), Nv(55, "gtx 780"), Nv(62, "gtx 780 ti"),
        Nv(45, "gtx 950"), Nv(52, "gtx 960"), Nv(75, "gtx 970"), Nv(88, "gtx 980"), Nv(112, "gtx 980 ti"),
        Nv(40, "gtx 1050"), Nv(50, "gtx 1050 ti"), Nv(100, "gtx 1060"), Nv(90, "gtx 1060 3 gb"), Nv(100, "gtx 1060 6 gb"),
        Nv(133, "gtx 1070"), Nv(147, "gtx 1070 ti"), Nv(162, "gtx 1080"), Nv(210, "gtx 1080 ti"),
        Nv(35, "gtx 1630"), Nv(62, "gtx 1650"), Nv(80, "gtx 1650 super"), Nv(105, "gtx 1660"), Nv(118, "gtx 1660 super"), Nv(120, "gtx 1660 ti"),
        Nv(140, "rtx 2060"), Nv(162, "rtx 2060 super"), Nv(170, "rtx 2070"), Nv(190, "rtx 2070 super"), Nv(205, "rtx 2080"), Nv(215, "rtx 2080 super"), Nv(255, "rtx 2080 ti"),
        Nv(115, "rtx 3050"), Nv(95, "rtx 3050 6 gb"), Nv(160, "rtx 3060"), Nv(200, "rtx 3060 ti"), Nv(228, "rtx 3070"), Nv(240, "rtx 3070 ti"), Nv(290, "rtx 3080"), Nv(320, "rtx 3080 ti"), Nv(330, "rtx 3090"), Nv(350, "rtx 3090 ti"),
        Nv(185, "rtx 4060"), Nv(225, "rtx 4060 ti"), Nv(280, "rtx 4070"), Nv(325, "rtx 4070 super"), Nv(345, "rtx 4070 ti"), Nv(365, "rtx 4070 ti super"), Nv(410, "rtx 4080"), Nv(420, "rtx 4080 super"), Nv(520, "rtx 4090"),
        Nv(170, "rtx 5050"), Nv(225, "rtx 5060"), Nv(260, "rtx 5060 ti"), Nv(340, "rtx 5070"), Nv(430, "rtx 5070 ti"), Nv(480, "rtx 5080"), Nv(650, "rtx 5090"),
        E(45, "hd 7850"), E(55, "hd 7870"), E(70, "hd 7970"), E(70, "r9 280x"), E(85, "r9 290"), E(70, "r9 380"), E(92, "r9 390"),
        Rx(40, "rx 460"), Rx(75, "rx 470"), Rx(88, "rx 480"), Rx(25, "rx 550"), Rx(45, "rx 560"), Rx(82, "rx 570"), Rx(95, "rx 580"), Rx(102, "rx 590"),
        E(125, "vega 56"), E(140, "vega 64"), E(165, "radeon vii"),
        Rx(85, "rx 5500 xt"), Rx(128, "rx 5600 xt"), Rx(145, "rx 5700"), Rx(160, "rx 5700 xt"),
        Rx(50, "rx 6400"), Rx(60, "rx 6500 xt"), Rx(160, "rx 6600"), Rx(180, "rx 6600 xt"), Rx(188, "rx 6650 xt"), Rx(220, "rx 6700 xt"), Rx(230, "rx 6750 xt"), Rx(270, "rx 6800"), Rx(315, "rx 6800 xt"), Rx(340, "rx 6900 xt"), Rx(360, "rx 6950 xt"),
        Rx(195, "rx 7600"), Rx(205, "rx 7600 xt"), Rx(265, "rx 7700 xt"), Rx(310, "rx 7800 xt"), Rx(330, "rx 7900 gre"), Rx(400, "rx 7900 xt"), Rx(450, "rx 7900 xtx"),
        Rx(240, "rx 9060 xt"), Rx(380, "rx 9070"), Rx(430, "rx 9070 xt"),
        E(22, "vega 8"), E(28, "vega 11"), E(55, "680m"), E(65, "780m"), E(75, "890m"),
        E(40, "radeon pro 560"), E(70, "radeon pro 5300m"), E(85, "radeon pro 5500m"),
        E(6, "hd graphics 4000", "hd 4000"), E(9, "hd graphics 4600", "hd 4600"), E(11, "hd graphics 530", "hd 530"),
        E(10, "hd graphics 620", "hd 620"), E(11, "uhd graphics 620", "uhd 620"), E(13, "uhd graphics 630", "uhd 630"), E(16, "uhd graphics 730", "uhd 730", "uhd graphics 770", "uhd 770"),
        E(7, "hd graphics"), E(30, "iris xe"), E(18, "iris plus"),
        E(50, "arc graphics"), E(45, "arc a310"), E(60, "arc a380"), E(150, "arc a580"), E(175, "arc a750"), E(190, "arc a770"), E(210, "arc b570"), E(240, "arc b580"),
        E(40, "m1", "apple silicon"), E(75, "m1 pro"), E(130, "m1 max"), E(200, "m1 ultra"),
        E(50, "m2"), E(90, "m2 pro"), E(150, "m2 max"),
        E(60, "m3"), E(95, "m3 pro"), E(190, "m3 max"),
        E(70, "m4"), E(120, "m4 pro"), E(230, "m4 max"));

    /// <summary>
    /// Pairs a score with one or more name patterns for Table, which normalizes each pattern.
    /// </summary>
    private static (double, string[]) E(double score, params string[] patterns)
    {
        return (score, patterns);
    }

    /// <summary>
    /// Adds a second pattern with the first word swapped for "geforce", so "gtx 1080" also matches
    /// "geforce 1080". The model must contain a space, or indexing element 1 of the split throws.
    /// </summary>
    private static (double, string[]) Nv(double score, string model)
    {
        return (score, [model, "geforce " + model.Split(' ', 2)[1]]);
    }

    /// <summary>
    /// Same as Nv but with "radeon": "rx 580" also matches "radeon 580", and "rx 7900 xtx" also
    /// matches "radeon 7900 xtx".
    /// </summary>
    private static (double, string[]) Rx(double score, string model)
    {
        return (score, [model, "radeon " + model.Split(' ', 2)[1]]);
    }

    /// <summary>
    /// Flattens the entries into one normalized pattern per row and keeps table order, which
    /// decides ties that remain after sorting.
    /// </summary>
    private static List<(string, double)> Table(params (double, string[])[] entries)
    {
        List<(string, double)> list = [];
        foreach ((double score, string[] patterns) in entries)
            foreach (string p in patterns)
                list.Add((Normalize(p), score));
        return list;
    }

    /// <summary>
    /// Returns the score of the single best match in a CPU name, or null when nothing matches or
    /// the name is blank.
    /// </summary>
    public static double? CpuScore(string name)
    {
        return Best(name, CpuTable, CpuRules());
    }

    public static double? GpuScore(string name)
    {
        // GPUs have no family rules, so only table patterns can match.
        double? s = Best(name, GpuTable, []);
        if (s == null)
            return null;
        string n = Normalize(name);
        // Laptop parts get 80 percent of the desktop score: "RTX 3060 Laptop GPU" gives 160 * 0.8
        // = 128. "Max-Q" normalizes to "max q", which the regex also catches.
        return MobileGpu().IsMatch(n) ? s * 0.8 : s;
    }

    /// <summary>
    /// Returns one score per non-overlapping CPU mention in free text, in order of appearance;
    /// blank text gives an empty list.
    /// </summary>
    internal static IReadOnlyList<double> FindCpuScores(string text)
    {
        return string.IsNullOrWhiteSpace(text) ? [] : FindAll(text, CpuTable, CpuRules());
    }

    /// <summary>
    /// Unlike GpuScore, this applies no mobile discount.
    /// </summary>
    internal static IReadOnlyList<double> FindGpuScores(string text)
    {
        return string.IsNullOrWhiteSpace(text) ? [] : FindAll(text, GpuTable, []);
    }

    /// <summary>
    /// Picks the longest candidate anywhere in the name. On equal length, a table entry (priority
    /// 1) beats a rule result (priority 0), and because LINQ ordering is stable, any remaining tie
    /// keeps candidate order. Example: "ryzen 7 7800x3d" matches both the table (240) and RyzenRule
    /// (237) at the same length, so 240 is returned.
    /// </summary>
    private static double? Best(string name, IReadOnlyList<(string Name, double Score)> table, IReadOnlyList<(Regex Regex, Rule Rule)> rules)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        Candidate best = Candidates(Normalize(name), table, rules).OrderByDescending(c => c.Length).ThenByDescending(c => c.Priority).FirstOrDefault();
        // With no candidates, FirstOrDefault yields the default struct, whose Length of 0 stands
        // for no match.
        return best.Length > 0 ? best.Score : null;
    }

    /// <summary>
    /// Greedy left-to-right selection: candidates are sorted by start, then longest first, then
    /// table before rule. A candidate is taken only if it starts at or after the end of the last
    /// one taken.
    /// </summary>
    private static IReadOnlyList<double> FindAll(string text, IReadOnlyList<(string Name, double Score)> table, IReadOnlyList<(Regex Regex, Rule Rule)> rules)
    {
        IOrderedEnumerable<Candidate> candidates = Candidates(Normalize(text), table, rules).OrderBy(c => c.Start).ThenByDescending(c => c.Length).ThenByDescending(c => c.Priority);
        List<double> chosen = [];
        int reach = -1;
        foreach (Candidate c in candidates)
        {
            // Skips candidates that overlap the previous pick, such as "gtx 1060" at the start of
            // an already chosen "gtx 1060 6 gb".
            if (c.Start < reach)
                continue;
            chosen.Add(c.Score);
            reach = c.Start + c.Length;
        }

        return chosen;
    }

    /// <summary>
    /// Collects every whole-word table hit and every rule match in the normalized text n, each with
    /// its start, length, score and priority.
    /// </summary>
    private static List<Candidate> Candidates(string n, IReadOnlyList<(string Name, double Score)> table, IReadOnlyList<(Regex Regex, Rule Rule)> rules)
    {
        List<Candidate> list = [];
        foreach ((string name, double score) in table)
        {
            int i = 0;
            // Advancing i by one after each hit also finds overlapping occurrences; an ordinal
            // comparison suffices because both sides are already normalized.
            while ((i = n.IndexOf(name, i, StringComparison.Ordinal)) >= 0)
            {
                int end = i + name.Length;
                // A hit counts only when it is bounded by the text edges or by non-alphanumeric
                // characters, so "gt 710" is not accepted inside "gt 7100". A '.' or '+' also
                // counts as a boundary.
                bool left = i == 0 || !char.IsLetterOrDigit(n[i - 1]);
                bool right = end == n.Length || !char.IsLetterOrDigit(n[end]);
                if (left && right)
                    list.Add(new Candidate(i, name.Length, score, 1));
                ++i;
            }
        }

        foreach ((Regex regex, Rule rule) in rules)
            foreach (Match m in regex.Matches(n))
                if (rule(m) is double score)
                    list.Add(new Candidate(m.Index, m.Length, Math.Round(score), 0));
        return list;
    }

    /// <summary>
    /// Scores Intel Core i3/i5/i7/i9 model numbers as the i5 baseline for the generation, times a
    /// tier ratio, times a suffix factor. Example "i7 12700h": five digits give generation 12
    /// (175), and i7 on generation 8 or later gives 1.10 (192.5). Suffix "h" gives 0.88, so the
    /// result is 169.4, which Candidates rounds to 169.
    /// </summary>
    private static double? IntelCoreRule(Match m)
    {
        int tier = m.Groups[1].Value[0] - '0';
        string digits = m.Groups[2].Value;
        string suffix = m.Groups[3].Value;
        int gen;
        bool eleventhPlus = false;
        // Three digits mean generation 1 ("i5 750"). Four digits starting with 1 use two digits as
        // the generation ("1135" gives 11), and other four-digit numbers use the first digit
        // ("4670" gives 4). Five digits use two digits ("12400" gives 12).
        switch (digits.Length)
        {
            case 3:
                gen = 1;
                break;
            case 4:
                if (digits[0] == '1')
                {
                    gen = int.Parse(digits[..2], CultureInfo.InvariantCulture);
                    eleventhPlus = true;
                }
                else
                {
                    gen = digits[0] - '0';
                }

                break;
            default:
                gen = int.Parse(digits[..2], CultureInfo.InvariantCulture);
                break;
        }

        // Generations outside 1 to 14, such as 0 or 15 and up, yield no candidate.
        if (!IntelI5ByGen.TryGetValue(gen, out double value))
            return null;

        double tierRatio = tier switch
        {
            3 => gen <= 7 ? 0.80 : 0.86,
            5 => 1.00,
            7 => gen <= 7 ? 1.07 : 1.10,
            9 => 1.17,
            _ => 1.00
        };
        value *= tierRatio;

        // Cases are tried from top to bottom, so the exact "k" variants and "t" are checked before
        // the prefix tests. No suffix, or an unlisted one such as "f", gives 1.00, except on
        // four-digit numbers starting with 1, which get 0.78: "i5 1135" gives 150 * 0.78 = 117.
        double factor = suffix switch
        {
            "k" or "kf" or "ks" => 1.06,
            "t" => 0.90,
            _ when suffix.StartsWith('u') || suffix.StartsWith('y') || suffix.StartsWith('g') || suffix.StartsWith('p') => 0.78,
            _ when suffix.StartsWith('h') => 0.88,
            _ when suffix.StartsWith('m') || suffix.StartsWith('q') => 0.80,
            _ => eleventhPlus ? 0.78 : 1.00
        };
        value *= factor;
        return value;
    }

    /// <summary>
    /// Scores Core Ultra names from the series digit. Series 1 is 150; series 2 is 200 for k, f or
    /// no suffix and 175 otherwise. Ultra 7 and ultra 9 then scale by 1.06 and 1.10: "ultra 9 285k"
    /// gives 220 and "ultra 7 155h" gives 159. Any other series returns null.
    /// </summary>
    private static double? CoreUltraRule(Match m)
    {
        int tier = m.Groups[1].Value[0] - '0';
        int series = m.Groups[2].Value[0] - '0';
        string suffix = m.Groups[4].Value;
        double value = series switch
        {
            1 => 150,
            2 => suffix is "k" or "f" or "" ? 200 : 175,
            _ => 0
        };
        if (value == 0)
            return null;
        value *= tier == 7 ? 1.06 : tier == 9 ? 1.10 : 1.00;
        return value;
    }

    /// <summary>
    /// Scores Ryzen chips from the first model digit, scaled by tier and suffix. Example "ryzen 7
    /// 7700x": 190 * 1.04 = 197.6, then * 1.03 = 203.5, rounded to 204. Series 3 g/ge APUs start at
    /// 100 and keep 1.00 for the suffix, while other g parts get 0.95; a leading 0 returns null.
    /// </summary>
    private static double? RyzenRule(Match m)
    {
        int tier = m.Groups[1].Value[0] - '0';
        int series = m.Groups[2].Value[0] - '0';
        string suffix = m.Groups[4].Value;
        double value = series switch
        {
            1 => 98,
            2 => 106,
            3 => suffix is "g" or "ge" ? 100 : 130,
            4 => 125,
            5 => 160,
            6 => 165,
            7 => 190,
            8 => 180,
            9 => 210,
            _ => 0
        };
        if (value == 0)
            return null;
        value *= tier == 3 ? 0.88 : tier == 7 ? 1.04 : tier == 9 ? 1.07 : 1.00;
        value *= suffix switch
        {
            "x3d" => 1.20,
            "xt" or "x" => 1.03,
            "ge" or "g" => series == 3 ? 1.00 : 0.95,
            "hx" => 0.95,
            "hs" or "h" => 0.88,
            "u" => 0.78,
            _ => 1.00
        };
        return value;
    }

    /// <summary>
    /// Scores Xeon E5 parts by version, treating no version as v1: 66, 72, 82, or 84 for v4. It
    /// adds 10 when the model starts with 1, so "e5 1620 v2" gives 82.
    /// </summary>
    private static double? XeonE5Rule(Match m)
    {
        char series = m.Groups[1].Value[0];
        int version = m.Groups[3].Success ? m.Groups[3].Value[0] - '0' : 1;
        double value = version switch
        {
            1 => 66,
            2 => 72,
            3 => 82,
            _ => 84
        };
        return series == '1' ? value + 10 : value;
    }

    /// <summary>
    /// Scores Xeon E3 parts by version, treating no version as v1; v3 and v4 share 104, and v6
    /// gives 115.
    /// </summary>
    private static double? XeonE3Rule(Match m)
    {
        int version = m.Groups[2].Success ? m.Groups[2].Value[0] - '0' : 1;
        return version switch
        {
            1 => 90,
            2 => 97,
            3 => 104,
            4 => 104,
            5 => 110,
            _ => 115
        };
    }

    /// <summary>
    /// Canonical form applied to both table patterns and inputs. Example: "Intel(R) Core(TM)
    /// i7-8700K" becomes "intel core i7 8700k", which hits the table entry scored 150.
    /// </summary>
    internal static string Normalize(string s)
    {
        string n = RequirementsParser.RemoveDiacritics(s).ToLowerInvariant().Replace("(r)", " ").Replace("(tm)", " ").Replace("\u00ae", " ").Replace("\u2122", " ");
        // Any run of characters other than a-z, 0-9, '.' and '+' becomes one space, so hyphens and
        // slashes separate words.
        n = NonAlnum().Replace(n, " ");
        // Splits glued text so that patterns match: "gtx1080ti" becomes "gtx 1080 ti", "6gb"
        // becomes "6 gb", and "2670v3" becomes "2670 v3" for the Xeon rules.
        n = GluedSuffix().Replace(n, "$1 $2");
        n = GluedPrefix().Replace(n, "$1 $2");
        n = XeonVersion().Replace(n, "$1 $2");
        // Collapses the spaces left by the replacements and trims both ends.
        return MultiSpace().Replace(n, " ").Trim();
    }

    [GeneratedRegex("[^a-z0-9.+]+")]
    private static partial Regex NonAlnum();

    [GeneratedRegex(@"(\d)(ti|xtx|xt|gb|super|gre)\b")]
    private static partial Regex GluedSuffix();

    [GeneratedRegex(@"\b(gtx|rtx|rx|gt|hd|uhd|fx)(\d)")]
    private static partial Regex GluedPrefix();

    [GeneratedRegex(@"(\d[a-z]?)(v\d)\b")]
    private static partial Regex XeonVersion();

    [GeneratedRegex(@"\s+")]
    private static partial Regex MultiSpace();

    /// <summary>
    /// GpuScore checks this against the whole normalized name, so the word can appear anywhere in
    /// it.
    /// </summary>
    [GeneratedRegex(@"\b(laptop|mobile|notebook|max q)\b")]
    private static partial Regex MobileGpu();

    private static IReadOnlyList<(Regex Regex, Rule Rule)> _cpuRules;

    /// <summary>
    /// Builds the rule list on first use and reuses it afterwards; rule order only decides ties
    /// that length and priority leave open.
    /// </summary>
    private static IReadOnlyList<(Regex Regex, Rule Rule)> CpuRules()
    {
        _cpuRules ??=
        [
            (IntelCore(), IntelCoreRule), (CoreUltra(), CoreUltraRule), (Ryzen(), RyzenRule), (XeonE5(), XeonE5Rule), (XeonE3(), XeonE3Rule)
        ];
        return _cpuRules;
    }

    /// <summary>
    /// The groups are the tier digit, a 3 to 5 digit model number, and a suffix of up to two
    /// letters plus an optional digit: "i5 1135g7" gives 5, 1135 and g7.
    /// </summary>
    [GeneratedRegex(@"\bi([3579]) (\d{3,5})([a-z]{0,2}\d?)\b")]
    private static partial Regex IntelCore();

    [GeneratedRegex(@"\bultra ([579]) (\d)(\d{2})([a-z]?)\b")]
    private static partial Regex CoreUltra();

    /// <summary>
    /// An optional "pro " is skipped. The groups are the tier, the first model digit, the remaining
    /// three digits and the optional suffix; a missing suffix leaves group 4 empty.
    /// </summary>
    [GeneratedRegex(@"\bryzen ([3579]) (?:pro )?(\d)(\d{3})(x3d|xt|x|ge|g|f|hx|hs|h|u)?\b")]
    private static partial Regex Ryzen();

    /// <summary>
    /// Group 1 is the first model digit and group 3 the version, which matches only after Normalize
    /// has split the "v" off the number.
    /// </summary>
    [GeneratedRegex(@"\be5 (\d)(\d{3})[a-z]?(?: v([1-4]))?\b")]
    private static partial Regex XeonE5();

    [GeneratedRegex(@"\be3 (\d{4})[a-z]?(?: v([1-6]))?\b")]
    private static partial Regex XeonE3();

    /// <summary>
    /// One possible match: its position and length in the normalized text, its score, and Priority
    /// 1 for table entries or 0 for rule results.
    /// </summary>
    private readonly record struct Candidate(int Start, int Length, double Score, int Priority);
}
