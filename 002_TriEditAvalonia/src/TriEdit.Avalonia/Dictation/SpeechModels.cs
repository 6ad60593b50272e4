using System.Net.Http;
using System.Text;
using TriEdit.Avalonia.Appearance;

namespace TriEdit.Avalonia.Dictation;

/// <summary>One of the speech models Whisper can use, the larger ones being the more accurate and the slower ones.</summary>
/// <param name="FileName">What the model is called in the Whisper project's folder on the internet.</param>
sealed record SpeechModel (string Name, string FileName, int SizeMegabytes, string Description);

/// <summary>A language dictation can be done in - the short code Whisper knows it by, and what is shown to the person.</summary>
sealed record DictationLanguage (string Code, string Name);

/// <summary>The speech models that are known about, where each one is kept, and how to download one.</summary>
static class SpeechModels
{
    /// <summary>The folder in the settings folder that the speech models are kept in, or null if TriEdit has no settings folder.</summary>
    public static string? Folder => string.IsNullOrWhiteSpace (AppearanceSettings.Folder) ? null : Path.Combine (AppearanceSettings.Folder, "Speech models");

    public static IReadOnlyList<SpeechModel> All { get; } =
    [
        new ("Fast", "ggml-tiny.bin", 75, "Quick; fine for clear speech"),
        new ("Balanced", "ggml-base.bin", 142, "Fewer mistakes"),
        new ("Accurate", "ggml-small.bin", 466, "Best results, slower"),
    ];

    /// <summary>
    /// An unknown or null name gives the first model, "Fast".
    /// </summary>
    public static SpeechModel Find (string name) => All.FirstOrDefault (model => string.Equals (model.Name, name, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    public static string? PathOf (SpeechModel model)
    {
        var folder = Folder;
        return folder is null ? null : Path.Combine (folder, model.FileName);
    }

    /// <summary>Whether the model has been downloaded already - a file that is the right size, not one that was being downloaded when TriEdit was quit.</summary>
    public static bool IsDownloaded (SpeechModel model)
    {
        var path = PathOf (model);
        // A file of 1,000,000 bytes or less at the model's path counts as not downloaded. The
        // smallest listed model is 75 megabytes, so any finished model is well above this.
        return path is not null && File.Exists (path) && new FileInfo (path).Length > 1_000_000;
    }

    public static Uri UrlOf (SpeechModel model) => new ("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + model.FileName);

    public static IReadOnlyList<DictationLanguage> Languages { get; } =
    [
        new ("auto", "Detect automatically"),
        new ("en", "English"),
        new ("ur", "Urdu"),
        new ("ar", "Arabic"),
        new ("hi", "Hindi"),
        new ("es", "Spanish"),
        new ("fr", "French"),
        new ("de", "German"),
        new ("pt", "Portuguese"),
        new ("it", "Italian"),
        new ("tr", "Turkish"),
        new ("ru", "Russian"),
        new ("zh", "Chinese"),
        new ("ja", "Japanese"),
        new ("ko", "Korean"),
    ];

    /// <summary>Downloads a model, reporting the fraction of it that has arrived - into a temporary file, so a download that is
    /// cancelled does not leave something that is mistaken for a finished model.</summary>
    public static async Task DownloadAsync (SpeechModel model, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var path = PathOf (model) ?? throw new InvalidOperationException ("There is no settings folder to keep the speech model in.");
        Directory.CreateDirectory (Path.GetDirectoryName (path)!);
        var partial = path + ".part";

        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes (30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd ("TriEdit-Dictate/1.0");

        // Returning once the headers arrive lets the body be read in pieces, with progress
        // reported as it comes.
        using var response = await client.GetAsync (UrlOf (model), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode ();

        // If the server gives no length, the listed size is used as an estimate. For "Fast" that
        // is 75 × 1024 × 1024 = 78,643,200 bytes.
        var total = response.Content.Headers.ContentLength ?? model.SizeMegabytes * 1024L * 1024L;

        using var source = await response.Content.ReadAsStreamAsync (cancellationToken);
        using (var target = File.Create (partial))
        {
            var buffer = new byte[65536];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync (buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync (buffer.AsMemory (0, read), cancellationToken);
                received += read;
                // The total may be only an estimate, so clamping keeps the fraction within 0 to 1.
                progress.Report (Math.Clamp (received / (double) total, 0, 1));
            }
        }

        // This runs only after the write block has closed the file. A cancelled or failed download
        // throws before here and leaves only the ".part" file behind. Overwriting replaces any
        // earlier file at the path, such as one too small to count as downloaded.
        File.Move (partial, path, true);
    }
}

/// <summary>What dictation was set to the last time it was used, so the same language and model are offered the next time - not saved in the letter like the speaker name.</summary>
static class DictationSettings
{
    static string? FilePath => string.IsNullOrWhiteSpace (AppearanceSettings.Folder) ? null : Path.Combine (AppearanceSettings.Folder, "dictation.json");

    /// <summary>What to offer first - the language and the model, an English, fast one if they are not remembered.</summary>
    public static (string Language, string Model) Load ()
    {
        // A missing, unreadable or malformed file, or a value that is not a string, falls through
        // to the defaults below.
        try
        {
            var path = FilePath;
            if (path is not null && File.Exists (path))
            {
                using var document = System.Text.Json.JsonDocument.Parse (File.ReadAllText (path));
                string? language = null, model = null;
                if (document.RootElement.TryGetProperty ("language", out var l))
                    language = l.GetString ();
                if (document.RootElement.TryGetProperty ("model", out var m))
                    model = m.GetString ();

                // A language not in the list falls back to English, and the model name is put
                // through Find.
                return ((language is not null && SpeechModels.Languages.Any (item => item.Code == language)) ? language : "en", SpeechModels.Find (model).Name);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
        }

        return ("en", SpeechModels.All[0].Name);
    }

    public static void Save (string language, string model)
    {
        // A failed save is ignored; the settings are simply not remembered.
        try
        {
            var path = FilePath;
            if (path is null)
                return;

            Directory.CreateDirectory (Path.GetDirectoryName (path)!);
            File.WriteAllText (path, System.Text.Json.JsonSerializer.Serialize (new Dictionary<string, string> { ["language"] = language, ["model"] = model }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
