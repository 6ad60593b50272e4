/*
 * Checks three services: temperature unit conversion, which needs offsets and not only scale
 * factors; a top-word count that ignores case and skips short or common words; and the bundled
 * English dictionary's word list, its spelling check and its meaning lookup.
 */
using TriEdit.Core.Services;

namespace TriEdit.Tests.Core;

public class ServicesTests
{
    [Fact]
    public void Temperatures_convert_through_their_offsets()
    {
        // 100 °C is 212 °F and -40 °F is 233.15 K, compared to nine decimal places. A scale-only
        // conversion would get both wrong.
        Assert.Equal(212, UnitConverter.Convert("Temperature", "°C", "°F", 100), 9);
        Assert.Equal(233.15, UnitConverter.Convert("Temperature", "°F", "K", -40), 9);
    }

    [Fact]
    public void Word_counts_skip_short_and_common_words()
    {
        // Cat, cat and CAT count as one word, while the, on, and and a are dropped. Only three
        // words remain even though up to five are allowed.
        Assert.Equal([("cat", 3), ("hat", 1), ("sat", 1)], WordFrequency.Top("The cat sat on the hat. Cat! And a CAT", 5));
    }

    [Fact]
    public void BundledDictionary_KnowsTheWordListAndLooksUpMeanings()
    {
        var service = EnglishProofingService.LoadBundled();

        Assert.True(service.IsKnownWord("zucchini"));
        // Only the misspelt word is reported, so the one-letter article passes the check.
        Assert.Single(service.Check("a zucchinii", TriEdit.Core.Models.ProofingKind.Spelling));
        // An inflected form still finds an entry; a null result would make StartsWith fail.
        Assert.StartsWith("n. a piece of ground", service.Lookup("gardens")?.Definition);
    }
}
