// Stand-in for the PortAudioSharp package (the PortAudio microphone library), which is not served here.
// It has only the members DictationEngine calls. Its one input device plays the WAV file named by the
// environment variable TRIEDIT_MICROPHONE_WAV (16-bit PCM or 32-bit float), then silence; silence when none is set.
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public enum SampleFormat { Float32 }

[Flags]
public enum StreamFlags { NoFlag = 0, ClipOff = 1 }

[Flags]
public enum StreamCallbackFlags { NoFlag = 0 }

public enum StreamCallbackResult { Continue, Complete, Abort }

public struct StreamCallbackTimeInfo
{
    public double inputBufferAdcTime, currentTime, outputBufferDacTime;
}

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
    public IntPtr hostApiSpecificStreamInfo;
}

public struct DeviceInfo
{
    public string name;
    public double defaultLowInputLatency;
    public double defaultSampleRate;
}

/// <summary>The library's entry: one input device, the WAV file or silence.</summary>
public static class PortAudio
{
    public const int NoDevice = -1;

    public static int DefaultInputDevice => 0;

    public static void Initialize () { }

    public static void Terminate () { }

    public static DeviceInfo GetDeviceInfo (int device) => new ()
    {
        name = Wave.Path is { } path ? "WAV file " + System.IO.Path.GetFileName (path) : "silence",
        defaultLowInputLatency = 0.01,
        defaultSampleRate = Wave.Samples.Rate,
    };
}

/// <summary>A recording stream: calls the callback with mono float samples, one buffer each buffer's length of time.</summary>
public sealed class Stream : IDisposable
{
    public delegate StreamCallbackResult Callback (IntPtr input, IntPtr output, uint frameCount, ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, IntPtr userData);

    /// <remarks>Like a device that cannot change its rate, it refuses any rate but the file's.</remarks>
    public Stream (StreamParameters? inParams, StreamParameters? outParams, double sampleRate, uint framesPerBuffer, StreamFlags streamFlags, Callback callback, object? userData)
    {
        if (Math.Abs (sampleRate - Wave.Samples.Rate) >= 1)
            throw new InvalidOperationException ($"Invalid sample rate {sampleRate}; the device records at {Wave.Samples.Rate}.");

        _framesPerBuffer = framesPerBuffer;
        _callback = callback;
    }

    public void Start ()
    {
        _running = true;
        _thread = new Thread (Run) { IsBackground = true };
        _thread.Start ();
    }

    public void Stop ()
    {
        _running = false;
        _thread?.Join ();
    }

    public void Dispose () => Stop ();

    void Run ()
    {
        var (samples, rate) = Wave.Samples;
        var buffer = new float[_framesPerBuffer];
        var handle = GCHandle.Alloc (buffer, GCHandleType.Pinned);
        try
        {
            var timeInfo = new StreamCallbackTimeInfo ();
            for (var at = 0; _running; at += buffer.Length)
            {
                Array.Clear (buffer);
                if (at < samples.Length)
                    Array.Copy (samples, at, buffer, 0, Math.Min (buffer.Length, samples.Length - at));

                if (_callback (handle.AddrOfPinnedObject (), IntPtr.Zero, _framesPerBuffer, ref timeInfo, StreamCallbackFlags.NoFlag, IntPtr.Zero) != StreamCallbackResult.Continue)
                    break;

                Thread.Sleep (TimeSpan.FromSeconds (buffer.Length / (double) rate));
            }
        }
        finally
        {
            handle.Free ();
        }
    }

    readonly uint _framesPerBuffer;
    readonly Callback _callback;
    Thread? _thread;
    volatile bool _running;
}

/// <summary>The samples of the WAV file named by TRIEDIT_MICROPHONE_WAV, mixed to mono, read once.</summary>
static class Wave
{
    public static string? Path => Environment.GetEnvironmentVariable ("TRIEDIT_MICROPHONE_WAV") is { Length: > 0 } path ? path : null;

    public static (float[] Samples, int Rate) Samples => _samples ??= Path is { } path ? Read (path) : ([], 16000);

    static (float[], int)? _samples;

    static (float[], int) Read (string path)
    {
        using var reader = new BinaryReader (File.OpenRead (path));
        reader.ReadBytes (12); // RIFF, size, WAVE
        int channels = 1, rate = 16000, bits = 16;
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string (reader.ReadChars (4));
            var size = reader.ReadInt32 ();
            if (id == "fmt ")
            {
                reader.ReadInt16 ();
                channels = reader.ReadInt16 ();
                rate = reader.ReadInt32 ();
                reader.ReadBytes (6);
                bits = reader.ReadInt16 ();
                reader.ReadBytes (size - 16);
            }
            else if (id == "data")
            {
                var data = reader.ReadBytes (size);
                var count = data.Length / (bits / 8 * channels);
                var samples = new float[count];
                for (var i = 0; i < count; i++)
                    for (var c = 0; c < channels; c++)
                    {
                        var at = (i * channels + c) * bits / 8;
                        samples[i] += (bits == 32 ? BitConverter.ToSingle (data, at) : BitConverter.ToInt16 (data, at) / 32768f) / channels;
                    }

                return (samples, rate);
            }
            else
                reader.ReadBytes (size + (size & 1));
        }

        return ([], rate);
    }
}
