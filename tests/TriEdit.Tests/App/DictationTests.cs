/*
 * Tests that the speech segmenter fires exactly one Utterance for four seconds of audio that hold
 * a single second of tone. The tone sits between stretches of silence, and the audio is fed in
 * fixed 1600-sample chunks.
 */
using TriEdit.Avalonia.Dictation;

namespace TriEdit.Tests.App;

public class DictationTests
{
    [Fact]
    public void Segmenter_picks_out_one_piece_of_speech_between_pauses()
    {
        var rate = SpeechSegmenter.SampleRate;
        var sound = new float[rate * 4];
        // Samples from one to two seconds hold a 220 Hz sine at amplitude 0.3; everything else
        // stays silent.
        for (var i = rate; i < rate * 2; i++)
            sound[i] = (float)(0.3 * Math.Sin(2 * Math.PI * 220 * i / rate));
        var pieces = new List<float[]>();
        var segmenter = new SpeechSegmenter();
        segmenter.Utterance += pieces.Add;

        // AsSpan(i, 1600) needs four times the sample rate to divide evenly by 1600, otherwise the
        // last chunk would run past the buffer.
        for (var i = 0; i < sound.Length; i += 1600)
            segmenter.Feed(sound.AsSpan(i, 1600));

        var piece = Assert.Single(pieces);
        Assert.InRange(piece.Length, rate, rate * 2); // the second of speech, its lead-in and the pause that ended it
    }
}
