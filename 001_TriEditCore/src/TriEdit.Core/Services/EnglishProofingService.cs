/*
 * Builds an offline English dictionary from a text source and uses it for spell checking,
 * definition lookup, spelling suggestions and a small set of regex grammar rules. The constructor
 * parses every entry line into _entries and _words, adds built-in and resource word lists, buckets
 * single words by length for Suggest, and loads a JSON personal word list into _personal. After
 * construction only _personal and PersonalDictionaryWarning change. Check splits text into tokens
 * and judges each with IsKnownWord, which falls back to suffix stemming through GetPossibleStems.
 * AddPersonalWordAsync saves the personal list to disk under a lock before adding the word in
 * memory.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text.Json;
using TriEdit.Core.Models;

namespace TriEdit.Core.Services;

/// <summary>Offline Oxford English dictionary, proofing and personal dictionary.</summary>
public sealed class EnglishProofingService
{
    /// <summary>
    /// A token starts with a letter and continues with letters or combining marks, and apostrophes
    /// or hyphens may join further letter runs, so "don't" and "well-known" are single tokens while
    /// digits and underscores end one.
    /// </summary>
    private static readonly Regex Words = new(@"\p{L}[\p{L}\p{M}]*(?:['’-]\p{L}[\p{L}\p{M}]*)*", RegexOptions.Compiled);
    /// <summary>
    /// The lazy first group splits at the first gap of two or more whitespace characters, so a line
    /// needs such a gap to count as an entry.
    /// </summary>
    private static readonly Regex EntryLine = new(@"^(.+?)\s{2,}(.+)$", RegexOptions.Compiled);
    private static readonly Regex Headword = new(@"^[\p{L}\p{M}'’ -]+$", RegexOptions.Compiled);
    private static readonly Regex Links = new(@"(?:https?://|www\.)\S+|[\w.+-]+@[\w.-]+\.[\p{L}]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Keyed by normalized headword; repeated headwords have their meanings joined rather than
    /// replaced.
    /// </summary>
    private readonly Dictionary<string, DictionaryEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _words = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Concurrent because AddPersonalWordAsync can add words while checks read the set; the byte
    /// value is unused, so this acts as a set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _personal = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single words grouped by length, each group sorted ordinally, so Suggest only scans lengths
    /// within two of its input.
    /// </summary>
    private readonly Dictionary<int, string[]> _suggestionsByLength;
    private readonly string? _personalPath;
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    public int EntryCount => _entries.Count;
    public int WordCount => _words.Count;
    /// <summary>
    /// Set when the personal file exists but could not be read; while set, AddPersonalWordAsync
    /// throws instead of overwriting that file with a list missing the unread words.
    /// </summary>
    public string? PersonalDictionaryWarning { get; private set; }

    /// <summary>
    /// Reads the embedded dictionary and throws InvalidDataException when it is absent; the stream
    /// can be disposed on return because the constructor reads it to the end.
    /// </summary>
    public static EnglishProofingService LoadBundled(string? personalPath = null)
    {
        using var source = typeof(EnglishProofingService).Assembly
            .GetManifestResourceStream("TriEdit.Dictionary.Oxford.txt")
            ?? throw new InvalidDataException("The Oxford dictionary is missing from the application.");
        using var reader = new StreamReader(source, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return new EnglishProofingService(reader, personalPath);
    }

    public EnglishProofingService(TextReader reader, string? personalPath = null)
    {
        _personalPath = personalPath;
        // Last accepted headword, which a following usage note is attached to.
        string? current = null;
        while (reader.ReadLine() is { } raw)
        {
            var match = EntryLine.Match(raw.Trim());
            if (!match.Success) continue;
            // Trailing digits are stripped, so numbered headwords such as "bank1" and "bank2" both
            // become "bank" and their meanings are joined at the merge step below.
            var headword = Normalize(Regex.Replace(match.Groups[1].Value, @"\d+$", ""));
            // U+007F in the meaning becomes a line break; the raw line keeps it so derived forms
            // can be located after it.
            var meaning = match.Groups[2].Value.Replace('\u007F', '\n').Trim();
            // A "usage" line whose meaning is not a noun definition is a note for the previous
            // entry and is appended with a "Usage:" prefix; with no previous entry it is dropped.
            if (headword == "usage" && !meaning.StartsWith("n.", StringComparison.OrdinalIgnoreCase))
            {
                if (current != null)
                    _entries[current] = _entries[current] with { Definition = _entries[current].Definition + "\n\nUsage: " + meaning };
                continue;
            }
            // Affixes such as "-ness" and headwords with other characters are skipped without
            // updating current, so a later usage note still goes to the previous accepted entry.
            if (!Headword.IsMatch(headword) || headword.StartsWith('-') || headword.EndsWith('-')) continue;
            current = headword;
            if (_entries.TryGetValue(headword, out var existing)) meaning = existing.Definition + "\n\n" + meaning;
            _entries[headword] = new(headword, meaning);
            AddHeadword(headword);
            // Most regular derived forms are printed within the same headword block.
            var derivedStart = raw.IndexOf('\u007F');
            // After the first U+007F, any word at the start or after a period or U+007F that is
            // followed by "n.", "adj.", "adv." or "v." is added as a known spelling, but gets no
            // entry of its own.
            if (derivedStart >= 0)
                foreach (Match forms in Regex.Matches(raw[(derivedStart + 1)..].TrimStart(),
                    @"(?:^|[.\x7f]\s*)([\p{L}\p{M}'’-]+)\s+(?:n|adj|adv|v)\."))
                    AddHeadword(Normalize(forms.Groups[1].Value));
        }
        // Input with no parsable entry fails here, so a constructed service always has at least
        // one entry.
        if (_entries.Count == 0) throw new InvalidDataException("No dictionary entries could be read.");
        // Contractions go into _words only, so they pass spell checking but Lookup finds no
        // definition for them.
        foreach (var contraction in ("a I I'm I've I'll I'd you're you've you'll you'd he's she's it's " +
            "we're we've we'll we'd they're they've they'll they'd isn't aren't wasn't weren't don't doesn't " +
            "didn't can't couldn't won't wouldn't shouldn't mustn't hasn't haven't hadn't let's that's there's " +
            "who's what's").Split(' '))
            _words.Add(Normalize(contraction));
        foreach (var commonWord in ("about add after all also an and application are as at be bold button " +
            "by can change check click close color copy current dashboard dictionary document edit file font for " +
            "from grammar header in insert is italic it keep line menu not of on open options or page paste print " +
            "right scroll selected selection size status system text the there this to tool total use user where " +
            "will with word words").Split(' '))
            _words.Add(commonWord);
        // The extra list is optional; lines starting with '#' are skipped and the rest are
        // space-separated words.
        using (var extra = typeof(EnglishProofingService).Assembly
            .GetManifestResourceStream("TriEdit.Dictionary.Extra.txt"))
        {
            if (extra != null)
            {
                using var extraReader = new StreamReader(extra, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                while (extraReader.ReadLine() is { } line)
                {
                    if (line.TrimStart().StartsWith('#')) continue;
                    foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries)) _words.Add(Normalize(word));
                }
            }
        }
        // Suggestions use single words, not multi-word headwords.
        _suggestionsByLength = _words.Where(w => !w.Contains(' '))
            .GroupBy(w => w.Length).ToDictionary(g => g.Key, g => g.Order(StringComparer.Ordinal).ToArray());
        // A missing file is not an error; blank or non-headword items are skipped and a JSON null
        // yields no words, while other exception types than the three caught propagate.
        if (personalPath != null && File.Exists(personalPath))
        {
            try
            {
                foreach (var word in JsonSerializer.Deserialize<string[]>(File.ReadAllText(personalPath)) ?? [])
                    if (!string.IsNullOrWhiteSpace(word) && Headword.IsMatch(word)) _personal.TryAdd(Normalize(word), 0);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                PersonalDictionaryWarning = "The personal dictionary could not be read. " + ex.Message;
            }
        }
    }
    /// <summary>
    /// Adds the whole headword and each space- or hyphen-separated part, so "ice-cream" also makes
    /// "ice" and "cream" known.
    /// </summary>
    private void AddHeadword(string word)
    {
        _words.Add(word);
        foreach (var part in word.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries)) _words.Add(part);
    }
    /// <summary>
    /// Every key and lookup passes through here, so curly and straight apostrophes, composed and
    /// decomposed accents, and letter case all compare equal.
    /// </summary>
    public static string Normalize(string word) => word.Trim().Replace('’', '\'').Normalize(NormalizationForm.FormC).ToLowerInvariant();

    /// <summary>
    /// Tries, in order: exact or personal match, a possessive "'s" stripped recursively, every
    /// hyphen part known, a rejection of misspelt doubled-consonant forms, and finally the stems
    /// from GetPossibleStems.
    /// </summary>
    public bool IsKnownWord(string word)
    {
        word = Normalize(word);
        if (_words.Contains(word) || _personal.ContainsKey(word)) return true;
        if (word.EndsWith("'s", StringComparison.Ordinal)) return IsKnownWord(word[..^2]);
        if (word.Contains('-')) return word.Split('-').All(IsKnownWord);
        foreach (var suffix in new[] { "ing", "ed" })
        {
            if (!word.EndsWith(suffix, StringComparison.Ordinal) || word.Length <= suffix.Length + 2) continue;
            var baseWord = word[..^suffix.Length];
            var ending = baseWord[^1];
            // The base ends in a consonant outside the listed letters and follows a vowel, the
            // pattern where the consonant is doubled before "ing" or "ed".
            bool likelyTransform = !"aeiouwxylsp".Contains(ending) && "aeiou".Contains(baseWord[^2]);
            // Example: "begining" has base "begin"; if "beginning" is known and "begine" is not,
            // the word is rejected here, since otherwise the stem "begin" would accept it.
            if (likelyTransform && _words.Contains(baseWord + ending + suffix) && !_words.Contains(baseWord + "e")) return false;
        }
        return GetPossibleStems(word).Any(stem => _words.Contains(stem) || _personal.ContainsKey(stem));
    }

    /// <summary>
    /// Yields candidate base forms that may overlap, and the caller tests each against the
    /// dictionary; "flies" yields "flie", "fli" and "fly", and words under four characters yield
    /// nothing.
    /// </summary>
    private static IEnumerable<string> GetPossibleStems(string word)
    {
        if (word.Length < 4) yield break;
        if (word.EndsWith('s')) yield return word[..^1];
        if (word.EndsWith("es", StringComparison.Ordinal)) yield return word[..^2];
        if (word.EndsWith("ies", StringComparison.Ordinal)) yield return word[..^3] + "y";
        if (word.EndsWith("ied", StringComparison.Ordinal)) yield return word[..^3] + "y";
        if (word.Length >= 5 && word.EndsWith("ly", StringComparison.Ordinal))
        {
            var baseWord = word[..^2];
            // yield break ends the whole sequence, so for words like "basicly", "truely" or
            // "happyly" the "ing"/"ed"/"er"/"est" stems below are not tried either.
            if (baseWord.EndsWith("ic", StringComparison.Ordinal) || baseWord is "true" or "due" or "whole" or "publical" ||
                (baseWord.Length > 1 && baseWord[^1] == 'y' && !"aeiou".Contains(baseWord[^2])))
                yield break;
            yield return baseWord;
            // Covers forms like "simply" to "simple"; the next lines give "happily" to "happy",
            // "basically" to "basic" and "fully" to "full".
            yield return baseWord + "le";
            if (baseWord.EndsWith('i')) yield return baseWord[..^1] + "y";
            if (baseWord.EndsWith("al", StringComparison.Ordinal)) yield return baseWord[..^2];
            if (baseWord.EndsWith('l')) yield return baseWord + "l";
        }
        foreach (var suffix in new[] { "ing", "ed", "er", "est" })
        {
            if (!word.EndsWith(suffix, StringComparison.Ordinal) || word.Length <= suffix.Length + 2) continue;
            var baseWord = word[..^suffix.Length];
            yield return baseWord;
            yield return baseWord + "e"; // hoping, hoped, safer
            // "happier" gives base "happi", which becomes "happy".
            if (baseWord.EndsWith('i')) yield return baseWord[..^1] + "y";
            if (baseWord.Length > 2 && baseWord[^1] == baseWord[^2]) yield return baseWord[..^1]; // referring, planned
        }
    }

    /// <summary>
    /// Returns the exact entry, else the entry of the first stem in GetPossibleStems order that has
    /// one, else null; _words and the personal list are not consulted.
    /// </summary>
    public DictionaryEntry? Lookup(string query)
    {
        var word = Normalize(query);
        if (_entries.TryGetValue(word, out var entry)) return entry;
        return GetPossibleStems(word).Select(stem => _entries.TryGetValue(stem, out var e) ? e : null).FirstOrDefault(e => e != null);
    }
    public IReadOnlyList<string> Suggest(string word, int count = 6, CancellationToken cancellationToken = default)
    {
        var input = Normalize(word);
        // Empty input gives nothing, and the 48-character cap bounds the scan and the row size
        // EditDistance allocates on the stack.
        if (input.Length > 48 || input.Length == 0) return Array.Empty<string>();
        var best = new List<(string Word, int Distance)>();
        // A length difference over two already means an edit distance over two, so other lengths
        // cannot qualify.
        for (int length = Math.Max(1, input.Length - 2); length <= input.Length + 2; length++)
            if (_suggestionsByLength.TryGetValue(length, out var group))
                foreach (var candidate in group)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var distance = EditDistance(input, candidate);
                    // Distance 0 is the input itself and is excluded.
                    if (distance > 0 && distance <= 2) best.Add((candidate, distance));
                }
        // Ranks by distance, then adjacent swaps first, then same first letter, then closer
        // length, then ordinal order; for "teh", "the" (a swap) ranks above "ten" although both
        // have distance 1. MatchCase uses the caller's original casing, so "Teh" gives "The".
        return best.OrderBy(c => c.Distance).ThenBy(c => !IsTransposition(input, c.Word)).ThenBy(c => c.Word[0] != input[0])
            .ThenBy(c => Math.Abs(c.Word.Length - input.Length)).ThenBy(c => c.Word, StringComparer.Ordinal).Take(count)
            .Select(c => MatchCase(word, c.Word)).ToArray();
    }
    /// <summary>
    /// Skips the common prefix and then requires one adjacent pair swapped with the rest equal;
    /// "teh" and "the" differ at index 1, the pair swaps, and the empty rest matches, giving true,
    /// while identical strings give false.
    /// </summary>
    private static bool IsTransposition(string left, string right)
    {
        if (left.Length != right.Length) return false;
        int i = 0;
        while (i < left.Length && left[i] == right[i]) i++;
        return i + 1 < left.Length && left[i] == right[i + 1] && left[i + 1] == right[i] &&
            left.AsSpan(i + 2).SequenceEqual(right.AsSpan(i + 2));
    }
    /// <summary>
    /// Computes optimal string alignment distance with unit costs for insert, delete, substitute
    /// and adjacent swap, keeping only three rows: oldest is row i-2, previous row i-1.
    /// </summary>
    private static int EditDistance(string left, string right)
    {
        Span<int> previous = stackalloc int[right.Length + 1], oldest = stackalloc int[right.Length + 1],
            current = stackalloc int[right.Length + 1];
        for (int j = 0; j <= right.Length; j++) previous[j] = j;
        for (int i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= right.Length; j++)
            {
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
                if (i > 1 && j > 1 && left[i - 1] == right[j - 2] && left[i - 2] == right[j - 1])
                    current[j] = Math.Min(current[j], oldest[j - 2] + 1); // transpositions, including internal ones
            }
            // Row i-1 must move into oldest before previous is overwritten with row i, or the swap
            // step would read the wrong row.
            previous.CopyTo(oldest);
            current.CopyTo(previous);
        }
        // With empty left the loop never runs and the first row gives right.Length.
        return previous[right.Length];
    }
    /// <summary>
    /// Accepts one normalized headword without spaces. With a path, the full sorted list including
    /// the new word is written to a ".tmp" file and moved over the real one, so a failed write
    /// leaves the old file intact; the word enters memory only after saving succeeds, and without a
    /// path it is kept in memory only.
    /// </summary>
    public async Task AddPersonalWordAsync(string word)
    {
        word = Normalize(word);
        if (word.Length == 0 || !Headword.IsMatch(word) || word.Contains(' ')) throw new ArgumentException("Enter one word.");
        await _saveLock.WaitAsync();
        try
        {
            if (_personalPath != null)
            {
                if (PersonalDictionaryWarning != null) throw new IOException(PersonalDictionaryWarning);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_personalPath))!);
                var saved = _personal.Keys.Append(word).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
                var temporaryPath = _personalPath + ".tmp";
                await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(saved));
                File.Move(temporaryPath, _personalPath, overwrite: true);
            }
            _personal.TryAdd(word, 0);
        }
        finally
        {
            _saveLock.Release();
        }
    }
    /// <summary>
    /// A null kind runs both passes; Grammar skips spelling and Spelling skips grammar.
    /// </summary>
    public IReadOnlyList<ProofingIssue> Check(string text, ProofingKind? kind = null, IReadOnlySet<string>? ignoredWords = null,
        CancellationToken cancellationToken = default)
    {
        var issues = new List<ProofingIssue>();
        var links = Links.Matches(text).Cast<Match>().ToArray();
        // Half-open overlap test: a span that touches a link at any character is ignored.
        bool Inside(int start, int length) => links.Any(m => start < m.Index + m.Length && start + length > m.Index);
        if (kind != ProofingKind.Grammar)
            foreach (Match match in Words.Matches(text))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var word = match.Value;
                if (Inside(match.Index, match.Length)) continue;
                // All-caps tokens of two or more letters are passed over as acronyms.
                if (word.Length > 1 && word.All(char.IsUpper)) continue;
                // Letters touching a digit are skipped, so the "rd" in "3rd" is not reported.
                if (match.Index > 0 && char.IsDigit(text[match.Index - 1])) continue;
                if (match.Index + match.Length < text.Length && char.IsDigit(text[match.Index + match.Length])) continue;
                // The ignored set is tested with the normalized word, so its entries must be
                // normalized too.
                if (ignoredWords?.Contains(Normalize(word)) == true) continue;
                if (!IsKnownWord(word)) issues.Add(new(match.Index, match.Length, word, ProofingKind.Spelling, "Not in dictionary"));
            }

        if (kind is not ProofingKind.Spelling)
        {
            // Reports the chosen group's span and text; a null replacement, or one equal to the
            // current text, means no issue.
            void Rule(string pattern, string message, Func<Match, string?> replace, RegexOptions options = RegexOptions.None, int group = 0)
            {
                foreach (Match match in Regex.Matches(text, pattern, options))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var target = match.Groups[group];
                    if (Inside(target.Index, target.Length)) continue;
                    var replacement = replace(match);
                    if (replacement == null || replacement == target.Value) continue;
                    issues.Add(new(target.Index, target.Length, target.Value, ProofingKind.Grammar, message, replacement));
                }
            }
            // Reports the second word of "the the" together with its leading whitespace and
            // proposes deleting it; IgnoreCase makes "The the" match too.
            Rule(@"\b(\p{L}+)\b([ \t]+\1)\b", "Repeated word", _ => "", RegexOptions.IgnoreCase, 2);
            // Replaces the whitespace and the mark with the mark alone, and only after a letter,
            // so "word ," becomes ",".
            Rule(@"(?<=\p{L})[ \t]+([,.!?;:])", "Space before punctuation", m => m.Groups[1].Value);
            Rule(@"(?<![\p{L}'’])i(?!\p{L})", "Capitalize I", _ => "I");
            // Only spaces and tabs count after the end mark, so a lowercase letter at the start of
            // a new line after a period is not reported.
            Rule(@"(?:\A[ \t]*|[.!?][ \t]+)([a-z])", "Sentence capitalization", m => m.Groups[1].Value.ToUpperInvariant(), RegexOptions.None, 1);
            // The whole "article word" span is reported, and the replacement keeps the original
            // text with only the article swapped, so correct pairs equal their match and are
            // dropped: "a apple" gives "an apple", "an user" gives "a user", "a hour" gives "an
            // hour".
            Rule(@"\b(a|an)[ \t]+([a-z]+)\b", "Check a / an", m =>
            {
                var word = m.Groups[2].Value.ToLowerInvariant();
                // IgnoreCase lets [a-z] match capitals, so capitalized following words are skipped
                // here.
                if (char.IsUpper(m.Groups[2].Value[0])) return null;
                bool vowelSound = "aeiou".Contains(word[0]);
                if (new[] { "hour", "honest", "honor", "honour", "heir" }.Any(word.StartsWith)) vowelSound = true;
                if (new[] { "uni", "use", "user", "usual", "util", "euro", "one", "once" }.Any(word.StartsWith) &&
                    !word.StartsWith("unin", StringComparison.Ordinal)) vowelSound = false;
                return MatchCase(m.Groups[1].Value, vowelSound ? "an" : "a") + m.Value[m.Groups[1].Length..];
            }, RegexOptions.IgnoreCase);
            Rule(@"\b(he|she|it)[ \t]+(are|were|have|do)\b|\b(we|they|you)[ \t]+(is|was|has|does)\b|\b(I)[ \t]+(is|are|has|does)\b",
                "Check subject and verb agreement",
                m =>
                {
                    var subject = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[5].Value;
                    var verb = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Success ? m.Groups[4].Value : m.Groups[6].Value;
                    var replacement = verb.ToLowerInvariant() switch
                    { "are" or "is" => subject.Equals("i", StringComparison.OrdinalIgnoreCase) ? "am" :
                        m.Groups[1].Success ? "is" : "are", "were" => "was", "was" => "were", "have" => "has", "has" => "have", "do" => "does", _ => "do" };
                    return verb.Equals("were", StringComparison.OrdinalIgnoreCase) ? null :
                        m.Value[..subject.Length] + m.Value[subject.Length..^verb.Length] + MatchCase(verb, replacement);
                }, RegexOptions.IgnoreCase);
        }
        // Rules producing the same span, kind and replacement yield one issue; results are sorted
        // by start, then by kind.
        return issues.DistinctBy(i => (i.Start, i.Length, i.Kind, i.Replacement)).OrderBy(i => i.Start).ThenBy(i => i.Kind).ToArray();
    }
    /// <summary>
    /// "Teh" gives "The", "TEH" gives "THE", and a single capital letter only capitalizes the first
    /// letter, so "A" with "an" gives "An"; empty input returns the replacement unchanged.
    /// </summary>
    public static string MatchCase(string original, string replacement)
    {
        if (replacement.Length == 0 || original.Length == 0) return replacement;
        if (original.Length > 1 && original.All(char.IsUpper)) return replacement.ToUpperInvariant();
        return char.IsUpper(original[0]) ? char.ToUpperInvariant(replacement[0]) + replacement[1..] : replacement;
    }
    /// <summary>
    /// The end offset is inclusive, so a caret just after a word still finds it; the first token
    /// containing the offset is returned, or null when none does.
    /// </summary>
    public static (int Start, int Length, string Text)? WordAt(string text, int offset)
    {
        foreach (Match match in Words.Matches(text))
            if (offset >= match.Index && offset <= match.Index + match.Length) return (match.Index, match.Length, match.Value);
        return null;
    }
}
