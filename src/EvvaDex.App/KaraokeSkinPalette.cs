/*
 * Recolours a karaoke interface built around a set of lime-green base colours into one of several
 * skins. Three tables map each base hex value to its counterpart for the midnight-blue,
 * gloss-black and studio-light skins. The media-centre skin checks a short override list first and
 * then falls back to the gloss table. Apply writes a colour and a frozen brush for each base key
 * into a WPF ResourceDictionary, then the named panel, button and edge brushes, and then lets
 * three skins replace some of those brushes with fixed gradients. KaraokeStatusBrushConverter runs
 * the same lookup inside a multi-binding, so status brushes follow the studio-light skin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace EvvaDex.App;

public static class KaraokeSkinPalette
{
    /// <summary>
    /// Keys are base hex values with no '#', matched case-insensitively; values are their
    /// midnight-blue replacements, for example "C2F64A" becomes "6FB4FF". Apply also uses this
    /// table's key set to decide which KaraokeColor/KaraokeBrush resources exist, so a base colour
    /// left out of this table gets no resource. The last nine entries map to themselves, so those
    /// hues pass through this skin unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> MidnightColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["080D08"] = "070E19", ["080E08"] = "070E19", ["090F0A"] = "08101D",
        ["0B100C"] = "091321", ["0B130A"] = "091321", ["0C100D"] = "0A1423",
        ["0C100E"] = "0A1423", ["0C1011"] = "091321", ["0C130D"] = "0A1526",
        ["0D130F"] = "0A1526", ["0D160D"] = "0B192D", ["0E160E"] = "0C192B",
        ["0F1510"] = "0C1829", ["101310"] = "091321", ["162006"] = "081B2D",
        ["171B18"] = "101A2A", ["172007"] = "081B2D", ["172018"] = "122035",
        ["191F1A"] = "122035", ["1A211B"] = "152238", ["1A2716"] = "142C47",
        ["1B201B"] = "141E30", ["222922"] = "1C2C43", ["222D1D"] = "182E47",
        ["242B24"] = "1D2D42", ["252A25"] = "1D2D42", ["252D22"] = "1B2C43",
        ["26311F"] = "1D3552", ["26351B"] = "1A3452", ["27361C"] = "1C3755",
        ["293127"] = "20354B", ["29351E"] = "20374F", ["293723"] = "213D5E",
        ["2C3827"] = "263F5B", ["343B32"] = "2A3C54", ["344925"] = "294D74",
        ["353C33"] = "30445F", ["363B35"] = "2A3C54",
        ["394631"] = "3F536D", ["3C4735"] = "415670", ["3D5426"] = "315B83",
        ["3E522B"] = "355D83", ["3F4C35"] = "405672", ["41562D"] = "375D82",
        ["46612B"] = "365D83", ["4A5347"] = "4F6680", ["4B5844"] = "516D88",
        ["4C6037"] = "526F8E", ["4F6435"] = "53799C", ["505949"] = "5A6E86",
        ["50633D"] = "547697", ["51692E"] = "4A76A3", ["52613F"] = "567494",
        ["536447"] = "587491", ["536C38"] = "507BA3", ["536F37"] = "517DA6",
        ["55634A"] = "607890", ["56604B"] = "5A728D", ["59614F"] = "63778E",
        ["5C704A"] = "6A87A7", ["608B29"] = "367CBB", ["627153"] = "6B829C",
        ["628B24"] = "3E7CB6", ["64823E"] = "638DB5", ["668443"] = "638DB5",
        ["677D52"] = "718BA7", ["6C8E43"] = "6596C1", ["6F8A4E"] = "739ABD",
        ["789949"] = "73A4D1", ["809465"] = "819CB7", ["8C9785"] = "91A0B4",
        ["95C52E"] = "4B93DE", ["99A791"] = "A1B0C3", ["A6BA96"] = "A9BED7",
        ["A9B2A6"] = "AEBCCC", ["AABC99"] = "ADC3DC", ["ADB9A3"] = "B5C4D7",
        ["B0BCAB"] = "B1C3D8", ["B5C7A5"] = "B6CEE8", ["B7EC40"] = "75B7FF",
        ["B8C8AA"] = "BCCFE3", ["BACBAB"] = "BBD1E7", ["BBCBB0"] = "C0D1E5",
        ["BDCBB2"] = "C0D1E5", ["BFCDB1"] = "C4D5E9", ["C0CAB9"] = "C4D1E2",
        ["C0CDB6"] = "C6D5E7", ["C0F04D"] = "6FB4FF", ["C1DC9D"] = "B3D5F8",
        ["C2F64A"] = "6FB4FF", ["D0DDBF"] = "D0DFF0", ["D1DEC1"] = "D1E0F1",
        ["D2DEBF"] = "D1E0F1", ["D2EEAF"] = "B8D9FA", ["D4FF81"] = "A7D3FF",
        ["D5DFCE"] = "D8E2EE", ["D5EAC1"] = "C8E0FA", ["D6E0CF"] = "D9E4F1",
        ["D7EDA9"] = "C0DFFF", ["DBFAAA"] = "C2E0FF", ["DEFF92"] = "C9E3FF",
        ["E5EFDE"] = "E2ECF7", ["EDF3E8"] = "EBF2FC", ["EFF4E9"] = "EEF4FC",
        ["EFF5E9"] = "EEF5FD", ["F0F4ED"] = "EDF3FA", ["F0F6E9"] = "EDF5FD",
        ["F0FFD0"] = "DCEEFF", ["F0FFD2"] = "DCEEFF", ["F4F7EE"] = "F1F6FC",
        ["F4F8EF"] = "F1F6FD", ["F5F5F5"] = "F3F7FC",
        ["2F2D1C"] = "2F2D1C", ["7D7942"] = "7D7942", ["DBDDC0"] = "DBDDC0",
        ["E6E7A0"] = "E6E7A0", ["69E69B"] = "69E69B", ["FFD166"] = "FFD166",
        ["FF6B6B"] = "FF6B6B", ["AAB2C0"] = "AAB2C0", ["FF9584"] = "FF9584"
    };

    /// <summary>
    /// Replacements for the gloss-black skin, which turn the greens into near-neutral greys, for
    /// example "080D08" becomes "030405". ColorFor also falls back to this table for media-centre
    /// colours that its own override list does not name. As in the midnight table, the last nine
    /// entries map to themselves.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> GlossColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["080D08"] = "030405", ["080E08"] = "030405", ["090F0A"] = "050607",
        ["0B100C"] = "060708", ["0B130A"] = "060708", ["0C100D"] = "070809",
        ["0C100E"] = "070809", ["0C1011"] = "050607", ["0C130D"] = "08090B",
        ["0D130F"] = "08090B", ["0D160D"] = "0A0C0F", ["0E160E"] = "0B0D10",
        ["0F1510"] = "090B0D", ["101310"] = "050607", ["162006"] = "0B0D10",
        ["171B18"] = "090A0C", ["172007"] = "0B0D10", ["172018"] = "101216",
        ["191F1A"] = "0C0E10", ["1A211B"] = "0F1114", ["1A2716"] = "1C2025",
        ["1B201B"] = "0A0C0E", ["222922"] = "1A1D21", ["222D1D"] = "171A1E",
        ["242B24"] = "181A1D", ["252A25"] = "181A1D", ["252D22"] = "171A1E",
        ["26311F"] = "262B31", ["26351B"] = "23272D", ["27361C"] = "24292F",
        ["293127"] = "24282D", ["29351E"] = "272C32", ["293723"] = "2B3037",
        ["2C3827"] = "25292F", ["343B32"] = "33373D", ["344925"] = "383F48",
        ["353C33"] = "383D44", ["363B35"] = "33373D",
        ["394631"] = "434A54", ["3C4735"] = "464E59", ["3D5426"] = "3F4752",
        ["3E522B"] = "3B424C", ["3F4C35"] = "48515D", ["41562D"] = "3E4650",
        ["46612B"] = "424B57", ["4A5347"] = "737B87", ["4B5844"] = "737B87",
        ["4C6037"] = "6C7784", ["4F6435"] = "758190", ["505949"] = "69737F",
        ["50633D"] = "707B88", ["51692E"] = "818D9B", ["52613F"] = "788593",
        ["536447"] = "7C8794", ["536C38"] = "8793A1", ["536F37"] = "8A97A5",
        ["55634A"] = "8D98A5", ["56604B"] = "737E8B", ["59614F"] = "88939F",
        ["5C704A"] = "9CA6B2", ["608B29"] = "5A6675", ["627153"] = "87929F",
        ["628B24"] = "414B58", ["64823E"] = "929EAB", ["668443"] = "929EAB",
        ["677D52"] = "8D99A7", ["6C8E43"] = "A0ACB9", ["6F8A4E"] = "A5AFBB",
        ["789949"] = "B3BCC6", ["809465"] = "B1BAC4", ["8C9785"] = "ADB7C4",
        ["95C52E"] = "ADB7C4", ["99A791"] = "B8C0CB", ["A6BA96"] = "C0C8D2",
        ["A9B2A6"] = "BAC3CF", ["AABC99"] = "C2CBD6", ["ADB9A3"] = "C6CED8",
        ["B0BCAB"] = "C0C9D4", ["B5C7A5"] = "CFD6DF", ["B7EC40"] = "D1D8E1",
        ["B8C8AA"] = "D0D7E0", ["BACBAB"] = "D2DAE3", ["BBCBB0"] = "D4DCE5",
        ["BDCBB2"] = "D4DCE5", ["BFCDB1"] = "D8DFE7", ["C0CAB9"] = "D5DCE5",
        ["C0CDB6"] = "D9E0E8", ["C0F04D"] = "DEE3EA", ["C1DC9D"] = "D6E0EC",
        ["C2F64A"] = "DEE3EA", ["D0DDBF"] = "DFE5EC", ["D1DEC1"] = "E0E6EE",
        ["D2DEBF"] = "E0E6EE", ["D2EEAF"] = "E0E7F0", ["D4FF81"] = "F2F6FC",
        ["D5DFCE"] = "E1E6ED", ["D5EAC1"] = "E5EAF2", ["D6E0CF"] = "E2E8F0",
        ["D7EDA9"] = "E9EFF7", ["DBFAAA"] = "F2F5FA", ["DEFF92"] = "F6F8FC",
        ["E5EFDE"] = "EAF0F7", ["EDF3E8"] = "F0F3F8", ["EFF4E9"] = "F0F4F9",
        ["EFF5E9"] = "F1F5FA", ["F0F4ED"] = "F1F4F8", ["F0F6E9"] = "F2F5FA",
        ["F0FFD0"] = "FFFFFF", ["F0FFD2"] = "FFFFFF", ["F4F7EE"] = "F5F7FB",
        ["F4F8EF"] = "F5F8FC", ["F5F5F5"] = "F7F9FC",
        ["2F2D1C"] = "2F2D1C", ["7D7942"] = "7D7942", ["DBDDC0"] = "DBDDC0",
        ["E6E7A0"] = "E6E7A0", ["69E69B"] = "69E69B", ["FFD166"] = "FFD166",
        ["FF6B6B"] = "FF6B6B", ["AAB2C0"] = "AAB2C0", ["FF9584"] = "FF9584"
    };

    /// <summary>
    /// Replacements for the studio-light skin, which reverse lightness: dark base colours become
    /// pale surfaces ("080D08" becomes "DDE5ED") and light ones become dark text tones ("F5F5F5"
    /// becomes "243548"). Unlike the other two tables, the last nine entries get darker
    /// counterparts here, for example "FFD166" becomes "895400". KaraokeStatusBrushConverter
    /// depends on this when it recolours status brushes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LightColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["080D08"] = "DDE5ED", ["080E08"] = "DDE5ED", ["090F0A"] = "DDE5ED",
        ["0B100C"] = "FFFFFF", ["0B130A"] = "E4EAF0", ["0C100D"] = "FFFFFF",
        ["0C100E"] = "F8FAFC", ["0C1011"] = "E8EDF2", ["0C130D"] = "FFFFFF",
        ["0D130F"] = "FFFFFF", ["0D160D"] = "F5F8FB", ["0E160E"] = "FFFFFF",
        ["0F1510"] = "FFFFFF", ["101310"] = "E8EDF2", ["162006"] = "FFFFFF",
        ["171B18"] = "E8EDF2", ["172007"] = "FFFFFF", ["172018"] = "FFFFFF",
        ["191F1A"] = "E8EDF2", ["1A211B"] = "E4EAF0", ["1A2716"] = "E7F1FA",
        ["1B201B"] = "F0F3F6", ["222922"] = "F2F5F8", ["222D1D"] = "EEF4F9",
        ["242B24"] = "F8FAFC", ["252A25"] = "F8FAFC", ["252D22"] = "F7F9FC",
        ["26311F"] = "DCEAF7", ["26351B"] = "E7F1FA", ["27361C"] = "E7F1FA",
        ["293127"] = "D5DDE5", ["29351E"] = "EEF4F9", ["293723"] = "E7F1FA",
        ["2C3827"] = "EEF2F6", ["343B32"] = "FFFFFF", ["344925"] = "DCEAF7",
        ["353C33"] = "FFFFFF", ["363B35"] = "FFFFFF",
        ["394631"] = "94A4B4", ["3C4735"] = "879BAE", ["3D5426"] = "DCEAF7",
        ["3E522B"] = "E7F1FA", ["3F4C35"] = "8A9CAF", ["41562D"] = "E7F1FA",
        ["46612B"] = "1763A6", ["4A5347"] = "8899AB", ["4B5844"] = "8899AB",
        ["4C6037"] = "829DB5", ["4F6435"] = "8199AE", ["505949"] = "7A8EA3",
        ["50633D"] = "8396A9", ["51692E"] = "1763A6", ["52613F"] = "8396A9",
        ["536447"] = "8396A9", ["536C38"] = "8BA2B7", ["536F37"] = "8BA2B7",
        ["55634A"] = "1763A6", ["56604B"] = "8396A9", ["59614F"] = "8193A6",
        ["5C704A"] = "748CA3", ["608B29"] = "BCD8F1", ["627153"] = "7A8EA3",
        ["628B24"] = "1763A6", ["64823E"] = "819DB6", ["668443"] = "819DB6",
        ["677D52"] = "8193A6", ["6C8E43"] = "1763A6", ["6F8A4E"] = "1763A6",
        ["789949"] = "1763A6", ["809465"] = "73899E", ["8C9785"] = "586573",
        ["95C52E"] = "114F89", ["99A791"] = "586573", ["A6BA96"] = "4B5968",
        ["A9B2A6"] = "4B5968", ["AABC99"] = "4B5968", ["ADB9A3"] = "586573",
        ["B0BCAB"] = "4B5968", ["B5C7A5"] = "4B5968", ["B7EC40"] = "1763A6",
        ["B8C8AA"] = "3F5368", ["BACBAB"] = "3F5368", ["BBCBB0"] = "4B5968",
        ["BDCBB2"] = "4B5968", ["BFCDB1"] = "586573", ["C0CAB9"] = "4B5968",
        ["C0CDB6"] = "4B5968", ["C0F04D"] = "1763A6", ["C1DC9D"] = "24537C",
        ["C2F64A"] = "1763A6", ["D0DDBF"] = "3F5368", ["D1DEC1"] = "3F5368",
        ["D2DEBF"] = "3F5368", ["D2EEAF"] = "F8FAFC", ["D4FF81"] = "114F89",
        ["D5DFCE"] = "243548", ["D5EAC1"] = "24537C", ["D6E0CF"] = "243548",
        ["D7EDA9"] = "24537C", ["DBFAAA"] = "F8FAFC", ["DEFF92"] = "226BAD",
        ["E5EFDE"] = "243548", ["EDF3E8"] = "243548", ["EFF4E9"] = "243548",
        ["EFF5E9"] = "243548", ["F0F4ED"] = "243548", ["F0F6E9"] = "243548",
        ["F0FFD0"] = "1763A6", ["F0FFD2"] = "1763A6", ["F4F7EE"] = "243548",
        ["F4F8EF"] = "243548", ["F5F5F5"] = "243548",
        ["2F2D1C"] = "FFF5D9", ["7D7942"] = "A17B2A", ["DBDDC0"] = "614915",
        ["E6E7A0"] = "704900", ["69E69B"] = "176738", ["FFD166"] = "895400",
        ["FF6B6B"] = "B42332", ["AAB2C0"] = "526170", ["FF9584"] = "A52A1C"
    };

    /// <summary>
    /// Builds the skin in two passes: it first writes every mapped colour and brush plus the shared
    /// named brushes, then a skin-specific block overwrites some of those names. Assigning through
    /// the indexer adds or replaces an entry, so calling Apply again with another skin replaces the
    /// earlier values in place.
    /// </summary>
    public static void Apply(ResourceDictionary resources, KaraokeSkinOption skin)
    {
        // A null dictionary throws here; a null skin does not throw, because skin?.Id passes null
        // on to FromId.
        ArgumentNullException.ThrowIfNull(resources);
        // Every comparison below, and every ColorFor call made from Apply, sees the option that
        // FromId resolves rather than the argument as passed.
        skin = KaraokeSkinOption.FromId(skin?.Id);
        // Each base key yields two resources, for example "KaraokeColor080D08" holding a Color and
        // "KaraokeBrush080D08" holding a frozen brush of the same mapped colour.
        foreach (var key in MidnightColors.Keys)
        {
            resources["KaraokeColor" + key] = ColorFor(skin, key);
            resources["KaraokeBrush" + key] = BrushFor(skin, key);
        }

        // The leading '#' is harmless because ColorFor strips it. These accent and muted brushes
        // are never overwritten below, so they always keep the table-mapped colour.
        resources["HostAccent"] = BrushFor(skin, "#C2F64A");
        resources["HostMuted"] = BrushFor(skin, "#A9B2A6");
        resources["StudioAccent"] = BrushFor(skin, "#C2F64A");
        resources["StudioMuted"] = BrushFor(skin, "#B0BCAB");
        // Each stop's colour goes through the skin table while its offset stays fixed. Under
        // midnight blue, for example, the top stop "363B35" becomes "2A3C54". These four gradients
        // and the edge brushes survive only for skins that none of the branches below match.
        resources["HostMetal"] = Gradient(skin, ("363B35", 0), ("252A25", .035), ("1B201B", .55), ("171B18", 1));
        resources["HostButtonMetal"] = Gradient(skin, ("353C33", 0), ("222922", .48), ("1A211B", 1));
        resources["HostPrimaryMetal"] = Gradient(skin, ("DEFF92", 0), ("B7EC40", .50), ("95C52E", 1));
        resources["StudioMetal"] = Gradient(skin, ("343B32", 0), ("242B24", .05), ("191F1A", 1));
        resources["HostPanelEdge"] = BrushFor(skin, "#4A5347");
        resources["StudioPanelEdge"] = BrushFor(skin, "#4B5844");
        resources["StudioButtonMetal"] = BrushFor(skin, "#2C3827");

        // These branches must run after the shared assignments, because they work by overwriting
        // them. Their colours are literal values from FinishGradient and never pass through a
        // lookup table.
        if (skin == KaraokeSkinOption.MediaCentre)
        {
            // One static 90-degree black polish with an exceptionally narrow
            // wet/glossed lower lens. It deliberately has no raised lower-left
            // corner rise; the large body remains the same deep black in both
            // positions and both directional patterns are frozen for zero motion.
            resources["HostMetal"] = FinishGradient(
                ("303033", 0),
                ("19191C", .012),
                ("121214", .23),
                ("09090B", .24),
                ("060607", .85),
                ("111113", 1));
            // The studio key gets the same frozen brush object as the host key instead of a second
            // copy.
            resources["StudioMetal"] = resources["HostMetal"];
            resources["HostButtonMetal"] = FinishGradient(
                ("414145", 0),
                ("29292D", .08),
                ("202023", .46),
                ("111113", .50),
                ("0B0B0D", .90),
                ("232326", 1));
            resources["StudioButtonMetal"] = resources["HostButtonMetal"];
            resources["HostPrimaryMetal"] = FinishGradient(
                ("655778", 0),
                ("392D49", .08),
                ("2D233B", .46),
                ("1E1728", .50),
                ("17121E", .90),
                ("443354", 1));
            // Media centre uses a plain solid edge colour, RGB 56, 56, 62, rather than a gradient.
            resources["HostPanelEdge"] = new SolidColorBrush(Color.FromRgb(56, 56, 62));
            resources["StudioPanelEdge"] = resources["HostPanelEdge"];
        }
        else if (skin == KaraokeSkinOption.GlossBlack)
        {
            // A static true monochrome wet side-lens.  One near-vertical
            // darkest-to-brightest transition divides the control from its
            // bright left rim to a near-black lens/right body, without
            // exposing the lighter bottom-left base or returning to a central
            // wet peak.  Colours never animate.
            var metal = FinishGradient(
                ("656B73", 0),
                ("292D32", .012),
                ("1B1E23", .13),
                ("15181C", .23),
                ("070809", .235),
                ("020304", .70),
                ("111418", .985),
                ("3B4149", 1));
            // One gradient instance serves both the host and the studio panel.
            resources["HostMetal"] = metal;
            resources["StudioMetal"] = metal;
            var button = FinishGradient(
                ("646B75", 0),
                ("414750", .06),
                ("2B3038", .46),
                ("111419", .49),
                ("050709", .88),
                ("303740", 1));
            resources["HostButtonMetal"] = button;
            resources["StudioButtonMetal"] = button;
            resources["HostPrimaryMetal"] = FinishGradient(
                ("FFFFFF", 0),
                ("E9EEF5", .08),
                ("D3DBE5", .46),
                ("A6B1C0", .49),
                ("CCD5E0", .94),
                ("F1F5FB", 1));
            // In gloss black the panel edge is itself a vertical gradient, bright at the top and
            // bottom and dark in the middle.
            var edge = FinishGradient(
                ("E7ECF3", 0),
                ("8E98A6", .08),
                ("454D58", .30),
                ("2C333C", .72),
                ("B2BDCB", 1));
            resources["HostPanelEdge"] = edge;
            resources["StudioPanelEdge"] = edge;
        }
        else if (skin == KaraokeSkinOption.StudioLight)
        {
            // A single static white-to-off-white/silver sweep: no central
            // spotlight, dark lens or silver crescent, and no value movement in
            // either direction.  The accent is a restrained ink blue so active
            // controls remain visible without celebratory colour.
            var panel = FinishGradient(
                ("FFFFFF", 0),
                ("F8FAFC", .04),
                ("F0F3F6", .58),
                ("E8EDF2", 1));
            resources["HostMetal"] = panel;
            resources["StudioMetal"] = panel;
            var button = FinishGradient(
                ("FFFFFF", 0),
                ("F7F9FC", .08),
                ("EEF2F6", .55),
                ("E4EAF0", 1));
            resources["HostButtonMetal"] = button;
            resources["StudioButtonMetal"] = button;
            // These three stops are the same blues that LightColors gives for the source stops of
            // the shared primary gradient ("DEFF92", "B7EC40", "95C52E"), so this keeps those
            // colours and only sets its own stop positions.
            resources["HostPrimaryMetal"] = FinishGradient(
                ("226BAD", 0),
                ("1763A6", .50),
                ("114F89", 1));
            var edge = FinishGradient(
                ("9AAABA", 0),
                ("8396A9", .16),
                ("A6B4C2", .66),
                ("7A8EA3", 1));
            resources["HostPanelEdge"] = edge;
            resources["StudioPanelEdge"] = edge;
        }
    }

    /// <summary>
    /// Turns a base hex value into the colour for the given skin. Media centre takes its own path;
    /// the other skins look up one table. A value with no table entry, or a skin with no table,
    /// comes back unchanged.
    /// </summary>
    public static Color ColorFor(KaraokeSkinOption skin, string limeHex)
    {
        // Accepts input such as " #c2f64a " and reduces it to "C2F64A" so it matches the table
        // keys. A null limeHex throws at Trim.
        var normalized = limeHex.Trim().TrimStart('#').ToUpperInvariant();
        if (skin == KaraokeSkinOption.MediaCentre)
        {
            // Explicit overrides win over the gloss table. For example, "C2F64A" becomes "A79AFF";
            // "080D08" is not listed, so it falls to the gloss value "030405"; a hex found in
            // neither stays as given.
            normalized = normalized switch
            {
                "C0F04D" or "C2F64A" or "B7EC40" => "A79AFF",
                "172007" or "162006" => "FFFFFF",
                "101310" or "0C1011" => "050506",
                "3D5426" or "344925" or "3E522B" => "302539",
                "505949" or "394631" or "4A5347" or "4B5844" => "38383E",
                "222922" or "1A211B" => "171719",
                "F0F4ED" or "EFF5E9" => "F5F5F7",
                _ => GlossColors.TryGetValue(normalized, out var glossReplacement) ? glossReplacement : normalized
            };
            // A string that is not valid hex makes ConvertFromString throw, and the same holds at
            // the second conversion below.
            return (Color)ColorConverter.ConvertFromString("#" + normalized);
        }

        // Here skin may be null, since skin?.Id is passed to FromId. For example, with midnight
        // blue "B7EC40" becomes "75B7FF". An option that matches none of the three tables leaves
        // colours as given.
        var active = KaraokeSkinOption.FromId(skin?.Id);
        var colours = active == KaraokeSkinOption.MidnightBlue ? MidnightColors
            : active == KaraokeSkinOption.GlossBlack ? GlossColors
            : active == KaraokeSkinOption.StudioLight ? LightColors
            : null;
        if (colours is not null && colours.TryGetValue(normalized, out var replacement)) normalized = replacement;
        return (Color)ColorConverter.ConvertFromString("#" + normalized);
    }

    /// <summary>
    /// Wraps the mapped colour in a brush that is frozen, which makes it read-only and lets one
    /// instance be shared by every element that references the resource.
    /// </summary>
    public static SolidColorBrush BrushFor(KaraokeSkinOption skin, string limeHex)
    {
        var brush = new SolidColorBrush(ColorFor(skin, limeHex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds a skin-aware gradient: each stop's base hex is first mapped through ColorFor.
    /// </summary>
    private static LinearGradientBrush Gradient(KaraokeSkinOption skin, params (string Color, double Offset)[] stops)
        => CreateGradient(stops.Select(stop => (ColorFor(skin, stop.Color), stop.Offset)));

    /// <summary>
    /// Builds a fixed gradient: each hex, written without '#', is parsed as given and bypasses
    /// every skin table.
    /// </summary>
    private static LinearGradientBrush FinishGradient(params (string Hex, double Offset)[] stops)
        => CreateGradient(stops.Select(stop => ((Color)ColorConverter.ConvertFromString("#" + stop.Hex), stop.Offset)));

    /// <summary>
    /// Runs from top (0,0) to bottom (0,1) in bounding-box coordinates, so offsets between 0 and 1
    /// read as fractions of the element's height. Stops are added in the order given, and the
    /// finished brush is frozen.
    /// </summary>
    private static LinearGradientBrush CreateGradient(IEnumerable<(Color Colour, double Offset)> stops)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        foreach (var (colour, offset) in stops) brush.GradientStops.Add(new GradientStop(colour, offset));
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Multi-binding converter: the first value is a brush and the second is the active skin; it
/// outputs a studio-light version of the brush or returns it unchanged.
/// </summary>
public sealed class KaraokeStatusBrushConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // If the binding gives fewer than two values, or the first is not a brush, UnsetValue
        // tells WPF that no value was produced.
        if (values.Length < 2 || values[0] is not Brush original) return DependencyProperty.UnsetValue;
        // Only a solid brush under the studio-light skin is recoloured. Gradients, other skins or
        // a missing skin value return the original brush object.
        if (values[1] is not KaraokeSkinOption skin || skin != KaraokeSkinOption.StudioLight
            || original is not SolidColorBrush originalColour) return original;
        var c = originalColour.Color;
        // Formats the RGB as six upper-case hex digits to match the table keys; for example, a
        // brush of FF6B6B maps to "B42332" under studio light.
        var themeColour = KaraokeSkinPalette.ColorFor(skin, $"{c.R:X2}{c.G:X2}{c.B:X2}");
        // ColorFor works only with six-digit RGB, so the original alpha is copied back; a
        // half-transparent 80FF6B6B therefore becomes 80B42332.
        themeColour.A = c.A;
        // Opacity is a property of the brush, separate from the colour's alpha, so it is copied as
        // well to keep the same visual transparency.
        var brush = new SolidColorBrush(themeColour) { Opacity = original.Opacity };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Only one-way bindings work: a two-way binding that pushes a value back gets a
    /// NotSupportedException.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException("Karaoke status colours are presentation only.");
}
