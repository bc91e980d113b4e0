using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Translumo.Processing.Audio;

/// <summary>
/// Final plausibility screen for a completed speech translation before it reaches the UI.
///
/// Rejects a result when it is empty, when the relay reported it as not translated, when the
/// transcript holds no speech, when the translation merely echoes the source text, when the
/// model replied or commented instead of translating, when it holds no letters, or when too few
/// of its letters are in the target language's script.
///
/// Pure and deterministic, so it is unit-testable without an engine.
/// </summary>
public static class SpeechResultGuard
{
    // How much of the translation's letters must be in the target script for it to count as
    // translated rather than left in the source language.
    private const double MIN_TARGET_SCRIPT_RATIO = 0.6;

    // Compiled once — this runs on every speech translation.
    private static readonly Regex AssistantChatterRegex = new Regex(
        @"\b(please provide|could you (please )?provide|provide the (full |complete )?(text|speech|audio|line|sentence|dialogue)"
        + @"|(you'?d|you would) like (me )?(to )?translat|nothing to translate|no (speech|text|audio) (to translate|was|detected|provided)"
        + @"|as an ai\b|i('m| am) an ai\b|i can('|no)?t translate|unable to translate|here is the translation|translation:)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Target languages written in Latin script.
    private static readonly HashSet<string> LatinScriptLanguages = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "en", "it", "fr", "de", "es", "pt", "vi", "tr", "pl", "id", "cs", "da", "et", "fi", "hu",
        "lt", "lv", "nl", "ro", "sk", "sl", "sv"
    };

    /// <summary>
    /// Decides whether a translated speech line should be displayed.
    /// <paramref name="translatedFlag"/> is the relay's own report of whether the line was
    /// translated (null when absent).
    /// <paramref name="sourceIso"/> is the transcription language: target == source means the
    /// caller requested text in its own language, so the echo check and the target-script
    /// backstop are skipped.
    /// Returns false (with a human-readable <paramref name="reason"/>) when the result should be
    /// suppressed.
    /// </summary>
    public static bool ShouldDisplay(string originalText, string translatedText, bool? translatedFlag, string sourceIso, string targetIso, out string reason)
    {
        reason = null;
        var trimmed = translatedText?.Trim();

        if (string.IsNullOrEmpty(trimmed))
        {
            reason = "empty translation";
            return false;
        }

        var sourceIsTarget = !string.IsNullOrEmpty(sourceIso)
            && string.Equals(sourceIso, targetIso, System.StringComparison.OrdinalIgnoreCase);

        // The relay itself reported that this line was not translated.
        if (translatedFlag == false && !sourceIsTarget && !IsClearlyInNonLatinTarget(trimmed, targetIso))
        {
            reason = "relay reported the line as not translated";
            return false;
        }

        // No speech actually transcribed — without source text the line cannot be validated,
        // and the relay may have produced a description of the audio instead of a translation.
        // A sub-2-letter transcript ("Hm", an interjection) is as non-validatable as empty.
        if (originalText != null && CountLetters(originalText) < 2)
        {
            reason = "no speech in the transcript";
            return false;
        }

        // Unchanged output is only a bug when translating into a different language — use cases
        // with target == source legitimately get the text back unchanged.
        if (!sourceIsTarget && originalText != null &&
            string.Equals(Normalize(originalText), Normalize(trimmed),
                System.StringComparison.OrdinalIgnoreCase) &&
            !IsClearlyInNonLatinTarget(trimmed, targetIso))
        {
            reason = "translation is identical to the source text";
            return false;
        }

        // The model answered/commented instead of translating.
        if (AssistantChatterRegex.IsMatch(trimmed))
        {
            reason = "model reply instead of a translation";
            return false;
        }

        // Checked before the script ratio because TargetScriptRatio returns null for letterless
        // text, which would otherwise pass.
        if (CountLetters(trimmed) == 0)
        {
            reason = "no letters in the translation";
            return false;
        }

        // Backstop: too few letters in the target's script means the model echoed the
        // source instead of translating.
        // Example: bg→el, relay restates the Bulgarian input in Cyrillic ("да ме").
        if (!sourceIsTarget)
        {
            var scriptRatio = TargetScriptRatio(trimmed, targetIso);
            // The pattern also fails on null, so a target with no known script test or no counted
            // letters passes this backstop.
            if (scriptRatio is < MIN_TARGET_SCRIPT_RATIO)
            {
                reason = $"translation is not in the {targetIso} script ({scriptRatio:P0} of letters)";
                return false;
            }
        }

        return true;
    }

    // True when the target is a non-Latin script language and its script is clearly present.
    private static bool IsClearlyInNonLatinTarget(string text, string targetIso)
    {
        // Latin targets return false here, so for them the relay flag and the echo check always
        // apply.
        if (LatinScriptLanguages.Contains(targetIso ?? string.Empty)) return false;
        var ratio = TargetScriptRatio(text, targetIso);
        return ratio is not null && ratio >= MIN_TARGET_SCRIPT_RATIO;
    }

    // Fraction of letters in the translation that belong to the target language's own script.
    // Null when the script is unknown to this guard or the text has no letters.
    private static double? TargetScriptRatio(string text, string targetIso)
    {
        // Unknown ISO codes, including null, yield no test and make the ratio null.
        var test = GetScriptTest(targetIso);
        if (test == null) return null;
        var letters = 0;
        var inScript = 0;
        // Combining marks count as their base character's script: an Indic reply with nukta /
        // matra signs or a Greek reply with an uncombined accent mark is still script-matching
        // text, not foreign-script carry-through.
        foreach (var c in text)
        {
            // Marks are counted as letters so they raise both the total and, when inside the
            // block, the in-script count.
            if (!char.IsLetter(c) && !IsCombiningMark(c)) continue;
            letters++;
            if (test(c)) inScript++;
        }
        // Example: 6 of 8 counted characters in the target block gives 0.75, which clears the 0.6
        // threshold.
        return letters == 0 ? null : (double)inScript / letters;
    }

    // Unicode block(s) per target ISO language (BMP ranges).
    private static System.Func<char, bool> GetScriptTest(string iso) => (iso ?? string.Empty).ToLowerInvariant() switch
    {
        // Cyrillic (+ Supplement)
        "ru" or "be" or "bg" or "uk" => static c => c >= '\u0400' && c <= '\u052F',
        // Greek (+ ancient/polytonic block)
        "el" => static c => c >= '\u0370' && c <= '\u03FF' || c >= '\u1F00' && c <= '\u1FFF',
        // Arabic script (+ Supplement + Presentation Forms A/B)
        "ar" or "fa" or "ur" => static c => c >= '\u0600' && c <= '\u06FF'
            || c >= '\u0750' && c <= '\u077F'
            || c >= '\uFB50' && c <= '\uFDFF' || c >= '\uFE70' && c <= '\uFEFF',
        // Devanagari (+ Extended)
        "hi" or "mr" => static c => c >= '\u0900' && c <= '\u097F' || c >= '\uA8E0' && c <= '\uA8FF',
        "bn" => static c => c >= '\u0980' && c <= '\u09FF',
        "pa" => static c => c >= '\u0A00' && c <= '\u0A7F',
        "ta" => static c => c >= '\u0B80' && c <= '\u0BFF',
        "te" => static c => c >= '\u0C00' && c <= '\u0C7F',
        "th" => static c => c >= '\u0E00' && c <= '\u0E7F',
        // Hangul (+ Jamo)
        "ko" => static c => c >= '\uAC00' && c <= '\uD7AF' || c >= '\u1100' && c <= '\u11FF'
            || c >= '\u3130' && c <= '\u318F',
        // Japanese kana + CJK ideographs
        "ja" => static c => c >= '\u3040' && c <= '\u30FF' || c >= '\u4E00' && c <= '\u9FFF'
            || c >= '\u3400' && c <= '\u4DBF',
        // Chinese: CJK ideographs + Extension A + Compatibility Ideographs
        "zh" => static c => c >= '\u4E00' && c <= '\u9FFF' || c >= '\u3400' && c <= '\u4DBF'
            || c >= '\uF900' && c <= '\uFAFF',
        _ when LatinScriptLanguages.Contains(iso ?? string.Empty) => static c => c >= 'A' && c <= 'Z'
            || c >= 'a' && c <= 'z' || c >= '\u00C0' && c <= '\u024F' || c >= '\u1E00' && c <= '\u1EFF',
        _ => null
    };

    private static bool IsCombiningMark(char c)
    {
        var category = char.GetUnicodeCategory(c);
        return category == System.Globalization.UnicodeCategory.NonSpacingMark
            || category == System.Globalization.UnicodeCategory.SpacingCombiningMark;
    }

    private static int CountLetters(string text)
    {
        var n = 0;
        // Only char.IsLetter counts, so a transcript of digits or punctuation alone reads as
        // having no speech.
        foreach (var c in text) if (char.IsLetter(c)) n++;
        return n;
    }

    // Compare ignoring case, whitespace and punctuation, so "microphone checks!" vs
    // "Microphone, checks" count as equal (the model echoing with slightly different spacing).
    private static string Normalize(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
