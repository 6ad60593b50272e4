using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using PortAudio = PortAudioSharp.PortAudio;
using SampleFormat = PortAudioSharp.SampleFormat;
using Stream = PortAudioSharp.Stream;
using StreamCallbackFlags = PortAudioSharp.StreamCallbackFlags;
using StreamCallbackResult = PortAudioSharp.StreamCallbackResult;
using StreamCallbackTimeInfo = PortAudioSharp.StreamCallbackTimeInfo;
using StreamFlags = PortAudioSharp.StreamFlags;
using StreamParameters = PortAudioSharp.StreamParameters;
using WhisperFactory = Whisper.net.WhisperFactory;
using WhisperProcessor = Whisper.net.WhisperProcessor;

namespace TriEdit.Avalonia.Dictation;

/// <summary>Picks out the pieces of speech from a stream of the microphone's sound - a recording of a single piece that is dictated is simply that
/// piece, and dictation of as much as a whole letter finds the pauses on its own. A piece starts when the sound gets properly louder than it has
/// been, and it ends either at a pause long enough to be a pause between sentences or when it has gone on for longer than anyone pauses for.</summary>
sealed class SpeechSegmenter
{
    public const int SampleRate = 16000;
    const int FrameLength = 480; // 30 ms - short enough to time a pause by, long enough for the loudness to mean something

    public event Action<float[]>? Utterance;

    /// <summary>Feed it the sound as it comes in, in whatever lumps the microphone hands it across in.</summary>
    public void Feed (ReadOnlySpan<float> samples)
    {
        _pending.AddRange (samples.ToArray ());
        var used = 0;
        while (_pending.Count - used >= FrameLength)
        {
            var frame = _pending.GetRange (used, FrameLength).ToArray ();
            used += FrameLength;
            Frame (frame);
        }
        _pending.RemoveRange (0, used);
    }

    /// <summary>Ends whatever piece of speech is being gathered - call it when the microphone is switched off, so a word that was being said then is still written down.</summary>
    public void Flush ()
    {
        if (_speaking && _utterance.Count >= SampleRate * 0.4)
            Utterance?.Invoke (_utterance.ToArray ());

        Reset ();
    }

    const int PreRollFrames = 10;  // the sound just before speech is deemed to have started - so the first syllable is not missing
    const int StartFrames = 3;     // this much loud, after silence, to say that someone had started speaking
    const int EndFrames = 24;      // this much quiet, at the end of something said, to say that they had finished - long enough not to split a sentence at a comma
    const int MaxFrames = 666;     // about twenty seconds, the most that is sent to the model at once - where a pause is hard to find, a breath must be

    void Frame (float[] frame)
    {
        double total = 0;
        foreach (var s in frame)
            total += s * s;

        var level = Math.Sqrt (total / frame.Length);
        var threshold = Math.Max (0.01, _noiseFloor * 3.2);
        var loud = level > threshold;

        if (!_speaking)
        {
            // learning how loud the room is while nothing is being said, so that the microphone's own hiss does not start anything
            if (!loud)
                _noiseFloor = _noiseFloor * 0.95 + level * 0.05;

            _preRoll.Enqueue (frame);
            while (_preRoll.Count > PreRollFrames)
                _preRoll.Dequeue ();

            _loudFrames = loud ? _loudFrames + 1 : 0;
            if (_loudFrames < StartFrames)
                return;

            _speaking = true;
            _quietFrames = 0;
            _frames = 0;
            foreach (var early in _preRoll)
                _utterance.AddRange (early);
            _preRoll.Clear ();
            return;
        }

        _utterance.AddRange (frame);
        _frames++;
        _quietFrames = loud ? 0 : _quietFrames + 1;

        if (_quietFrames >= EndFrames || _frames >= MaxFrames)
            Flush ();
    }

    void Reset ()
    {
        _utterance.Clear ();
        _speaking = false;
        _loudFrames = 0;
        _quietFrames = 0;
        _frames = 0;
    }

    readonly List<float> _pending = [];
    readonly Queue<float[]> _preRoll = new ();
    readonly List<float> _utterance = [];
    double _noiseFloor = 0.004;
    bool _speaking;
    int _loudFrames, _quietFrames, _frames;
}

/// <summary>Turns the sound from the microphone into text with Whisper, as it is being said - a piece of speech is picked out as it is spoken,
/// and once it is, it is written down on its own while the person who is speaking goes on to the next piece.</summary>
/// <remarks>The pieces are written down one at a time, one after the other - the model is at work on one piece while the next is being said into
/// the microphone, and whatever has been said is the next thing that is picked up. It is the <em>text</em> of each one that arrives, <see cref="TextRecognized"/>,
/// which is then added to the letter where the cursor is.</remarks>
sealed class DictationEngine : IAsyncDisposable
{
    /// <param name="modelPath">The Whisper model file - one of the <c>SpeechModels</c>.</param>
    /// <param name="language">The language to expect, or <c>auto</c> to work it out from the first piece of speech of each person - which is then needed for the Urdu, where the same words would otherwise be written in Urdu characters one time and in our own characters the next.</param>
    public static async Task<DictationEngine> StartAsync (string modelPath, string language)
    {
        var engine = new DictationEngine ();
        try
        {
            // loading the model is the slow part - reading it off the disk, then putting it into the form that the processor uses; done on another thread, so that nothing is frozen while it happens
            await Task.Run (() => engine.LoadModel (modelPath, language));

            engine.OpenMicrophone ();

            // written down one piece of speech at a time, on another thread - while the model is at work on one, the microphone is gathering the next
            engine._worker = Task.Run (engine.TranscribeLoopAsync);

            return engine;
        }
        catch
        {
            await engine.DisposeAsync ();
            throw;
        }
    }

    /// <summary>Writes down what is in one recording from start to finish - that is what dictating a whole letter is, after the pauses are found.</summary>
    public static async Task<string> TranscribeFileAsync (string modelPath, string wavePath, string language)
    {
        var engine = new DictationEngine ();
        try
        {
            await Task.Run (() => engine.LoadModel (modelPath, language));

            var samples = ReadWave (wavePath);
            var pieces = new List<float[]> ();
            var segmenter = new SpeechSegmenter ();
            segmenter.Utterance += pieces.Add;
            for (var i = 0; i < samples.Length; i += 1600)
                segmenter.Feed (samples.AsSpan (i, Math.Min (1600, samples.Length - i)));

            // a piece that is still should not be lost for ending at the end of the recording, where no pause follows it
            segmenter.Feed (new float[SpeechSegmenter.SampleRate]);
            segmenter.Flush ();

            var text = new List<string> ();
            foreach (var piece in pieces)
                text.Add (await engine.TranscribeAsync (piece));

            return string.Join (" ", text.Where (part => part.Length > 0));
        }
        finally
        {
            if (engine is not null)
                await engine.DisposeAsync ();
        }
    }

    /// <summary>Whether a microphone can be used at all - and which one, if so.</summary>
    public static string? ProbeMicrophone ()
    {
        PortAudio.Initialize ();
        try
        {
            var device = PortAudio.DefaultInputDevice;
            return device == PortAudio.NoDevice ? "no microphone" : PortAudio.GetDeviceInfo (device).name;
        }
        finally
        {
            PortAudio.Terminate ();
        }
    }

    /// <summary>Says words that are added to the letter as they are spoken.</summary>
    public event Action<string>? TextRecognized;

    /// <summary>Tells the person that something has gone wrong - a problem with the microphone, not being able to understand what has been said.</summary>
    public event Action<Exception>? Failed;

    public bool IsListening => _stream is not null;

    void LoadModel (string modelPath, string language)
    {
        _factory = WhisperFactory.FromPath (modelPath);

        // a little to spare if there is a good deal of the processor to spare, never all of it - and the words near a piece's end are not helped by weighing the words near its beginning
        var builder = _factory.CreateBuilder ()
            .WithThreads (Math.Clamp (Environment.ProcessorCount / 2, 1, 8))
            .WithNoContext ();

        builder = language == "auto" ? builder.WithLanguageDetection () : builder.WithLanguage (language);

        _processor = builder.Build ();
    }

    void OpenMicrophone ()
    {
        PortAudio.Initialize ();
        _portAudioStarted = true;

        var device = PortAudio.DefaultInputDevice;
        if (device == PortAudio.NoDevice)
            throw new InvalidOperationException ("No microphone was found. Connect one, or allow TriEdit to use it in your system's privacy settings.");

        var info = PortAudio.GetDeviceInfo (device);
        var parameters = new StreamParameters
        {
            device = device,
            channelCount = 1,
            sampleFormat = SampleFormat.Float32,
            suggestedLatency = info.defaultLowInputLatency,
            hostApiSpecificStreamInfo = IntPtr.Zero,
        };

        // the microphone is asked for the model's sixteen kilohertz, which the operating system - or PortAudio, or the driver - sometimes refuses; and some
        // that refuse say so only when it is the microphone opening that is asked about, rather than its callback being started, or its writing
        // beginning - so the exception is caught here, and the microphone asked for again at whatever it can be spoken to at, with what it was spoken to at
        // noted, so that the audio that comes later - and any that was already let in - is changed to sixteen kilohertz in good time
        _callback = OnAudio;
        try
        {
            _stream = new Stream (parameters, null, SpeechSegmenter.SampleRate, SpeechSegmenter.SampleRate / 10, StreamFlags.ClipOff, _callback, null);
            _inputRate = SpeechSegmenter.SampleRate;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _inputRate = info.defaultSampleRate > 0 ? info.defaultSampleRate : 48000;
            _stream = new Stream (parameters, null, _inputRate, (uint) (_inputRate / 10), StreamFlags.ClipOff, _callback, null);
        }

        _stream.Start ();
    }

    StreamCallbackResult OnAudio (IntPtr input, IntPtr output, uint frameCount, ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, IntPtr userData)
    {
        if (input == IntPtr.Zero || frameCount == 0)
            return StreamCallbackResult.Continue;

        var samples = new float[frameCount];
        Marshal.Copy (input, samples, 0, (int) frameCount);

        lock (_feedLock)
            _segmenter.Feed (Math.Abs (_inputRate - SpeechSegmenter.SampleRate) < 1 ? samples : Resample (samples));

        return StreamCallbackResult.Continue;
    }

    /// <summary>Changes what a microphone that is opened at 48 or 44.1 kilohertz sends in - the model only understands sixteen - pieces of it are joined
    /// to the next ones with a position that is carried over, so that the running is steady - what is left over from one piece is used in the next one,
    /// so that it all joins up.</summary>
    float[] Resample (float[] samples)
    {
        var step = _inputRate / SpeechSegmenter.SampleRate;
        var joined = new List<float> ((int) (samples.Length / step) + 2);

        while (_resamplePosition < samples.Length - 1)
        {
            var position = (int) _resamplePosition;
            var fraction = _resamplePosition - position;
            joined.Add ((float) (samples[position] * (1 - fraction) + samples[position + 1] * fraction));
            _resamplePosition += step;
        }

        _resamplePosition -= samples.Length;
        return [.. joined];
    }

    async Task TranscribeLoopAsync ()
    {
        try
        {
            await foreach (var piece in _utterances.Reader.ReadAllAsync ())
            {
                var text = await TranscribeAsync (piece);
                if (text.Length > 0)
                    TextRecognized?.Invoke (text);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Failed?.Invoke (ex);
        }
    }

    /// <returns>What was said in a piece of speech - nothing, if the model could make nothing of it, and the bracketed comments it often makes of a sound that is not words are taken out.</returns>
    async Task<string> TranscribeAsync (float[] samples)
    {
        if (_processor is null)
            return string.Empty;

        var parts = new List<string> ();
        await foreach (var segment in _processor.ProcessAsync (samples))
        {
            var text = segment.Text.Trim ();
            if (text.Length > 0 && !Annotation.IsMatch (text))
                parts.Add (text);
        }

        return string.Join (" ", parts).Trim ();
    }

    /// <summary>Switches the microphone off - and writes down what was being recorded then, so that a word spoken just before has not been lost.</summary>
    public async Task StopAsync ()
    {
        var stream = _stream;
        if (stream is not null)
        {
            _stream = null;
            try
            {
                stream.Stop ();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }

            stream.Dispose ();
        }

        lock (_feedLock)
            _segmenter.Flush ();

        _utterances.Writer.TryComplete ();
        if (_worker is not null)
            await _worker;
    }

    public async ValueTask DisposeAsync ()
    {
        await StopAsync ();

        if (_processor is not null)
            await _processor.DisposeAsync ();

        _processor = null;

        _factory?.Dispose ();
        _factory = null;

        if (_portAudioStarted)
        {
            _portAudioStarted = false;
            try
            {
                PortAudio.Terminate ();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }
    }

    /// <summary>A recording, as sixteen-thousand-a-second sound whatever it was first recorded at - so that the same model is used to write it down as if it had come off the microphone.</summary>
    internal static float[] ReadWave (string path)
    {
        using var reader = new BinaryReader (File.OpenRead (path));
        if (new string (reader.ReadChars (4)) != "RIFF")
            throw new InvalidDataException ("Not a WAV file.");

        reader.ReadInt32 ();

        if (new string (reader.ReadChars (4)) != "WAVE")
            throw new InvalidDataException ("Not a WAV file.");

        var channels = 1;
        var rate = SpeechSegmenter.SampleRate;
        var bitsPerSample = 16;
        var format = 1;
        byte[]? data = null;

        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string (reader.ReadChars (4));
            var size = reader.ReadInt32 ();

            if (id == "fmt ")
            {
                format = reader.ReadInt16 ();
                channels = reader.ReadInt16 ();
                rate = reader.ReadInt32 ();
                reader.ReadInt32 ();
                reader.ReadInt16 ();
                bitsPerSample = reader.ReadInt16 ();
                if (format == unchecked ((short) 0xFFFE) && size >= 26)
                {
                    // the extensible format keeps the real format tag at the start of its sub-format
                    reader.BaseStream.Seek (8, SeekOrigin.Current);
                    format = reader.ReadInt16 ();
                    reader.BaseStream.Seek (size - 26, SeekOrigin.Current);
                }
                else
                    reader.BaseStream.Seek (size - 16, SeekOrigin.Current);
            }
            else if (id == "data")
                data = reader.ReadBytes (size);
            else
                reader.BaseStream.Seek (size + (size & 1), SeekOrigin.Current);
        }

        if (data is null)
            throw new InvalidDataException ("The WAV file has no sound data.");

        var bytesPerSample = bitsPerSample / 8;
        var count = data.Length / (bytesPerSample * channels);
        var mixed = new float[count];

        for (var i = 0; i < count; i++)
        {
            double sum = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var at = (i * channels + channel) * bytesPerSample;
                sum += format == 3 && bitsPerSample == 32 ? BitConverter.ToSingle (data, at) : bitsPerSample switch
                {
                    8 => (data[at] - 128) / 128.0,
                    16 => BitConverter.ToInt16 (data, at) / 32768.0,
                    24 => (data[at] | (data[at + 1] << 8) | ((sbyte) data[at + 2] << 16)) / 8388608.0,
                    32 => BitConverter.ToInt32 (data, at) / 2147483648.0,
                    _ => 0,
                };
            }

            mixed[i] = (float) (sum / channels);
        }

        if (rate == SpeechSegmenter.SampleRate)
            return mixed;

        var step = rate / (double) SpeechSegmenter.SampleRate;
        var resampled = new float[(int) (mixed.Length / step)];
        for (var i = 0; i < resampled.Length; i++)
        {
            var from = i * step;
            var at = (int) from;
            var next = Math.Min (at + 1, mixed.Length - 1);
            var fraction = from - at;
            resampled[i] = (float) (mixed[at] * (1 - fraction) + mixed[next] * fraction);
        }

        return resampled;
    }

    /// <summary>The model marks a sound that was not words as something like <c>[BLANK_AUDIO]</c> or <c>(music)</c> - which would otherwise be written into the letter as itself.</summary>
    static readonly Regex Annotation = new (@"^\s*[\[\(\*][^\]\)\*]*[\]\)\*]\s*$", RegexOptions.Compiled);

    readonly SpeechSegmenter _segmenter = new ();
    readonly Channel<float[]> _utterances = Channel.CreateUnbounded<float[]> (new UnboundedChannelOptions { SingleReader = true });
    readonly object _feedLock = new ();
    double _inputRate = SpeechSegmenter.SampleRate;
    double _resamplePosition;
    Task? _worker;
    WhisperFactory? _factory;
    WhisperProcessor? _processor;
    Stream? _stream;
    Stream.Callback? _callback;
    bool _portAudioStarted;

    DictationEngine ()
    {
        _segmenter.Utterance += samples => _utterances.Writer.TryWrite (samples);
    }
}
