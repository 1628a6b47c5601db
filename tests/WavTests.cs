/*
 * Builds small WAV files in memory and feeds them to the private DecodeWav through reflection,
 * checking decoded samples, channel count and rate, and which inputs are refused. Each Wav
 * parameter defaults to valid mono 16-bit PCM, so each refused case changes only one field.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace AOTPack.Tests;

// Job 1 decodes the embedded sounds; the WAV reader has no other way in, so it is reached directly.
public class WavTests
{
    static float[] Decode(byte[] wav, out int channels, out int rate)
    {
        // Reflection writes the out values back into this array, so slots 1 and 2 hold the channel
        // count and rate after the call.
        var args = new object[] { wav, 0, 0 };
        // The catch unwraps TargetInvocationException so Assert.Throws sees the reader's own
        // InvalidDataException.
        try
        {
            var f = (float[])typeof(Main).GetMethod("DecodeWav", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            channels = (int)args[1]; rate = (int)args[2];
            return f;
        }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    static byte[] Wav(string riff = "RIFF", int fmtLen = 16, int format = 1, int channels = 1, int rate = 22050, int bits = 16,
        short[] samples = null, bool data = true, int dataLenExtra = 0)
    {
        samples ??= new short[] { 16384, -32768, 0, 32767 };
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write(Encoding.ASCII.GetBytes(riff)); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(fmtLen);
        // Byte rate and block align assume two bytes per sample whatever bits says, and fmtLen
        // only changes the declared length and the zero padding.
        w.Write((short)format); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)bits);
        for (int i = 16; i < fmtLen; i++) w.Write((byte)0);
        if (data)
        {
            // A positive dataLenExtra declares more data bytes than actually follow.
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2 + dataLenExtra);
            foreach (short s in samples) w.Write(s);
        }
        return m.ToArray();
    }

    [Fact]
    public void ItReadsMonoAndStereo16BitPcm()
    {
        // Samples are divided by 32768: 16384 gives 0.5 and -32768 gives -1.
        Assert.Equal(new[] { 0.5f, -1f, 0f, 32767f / 32768f }, Decode(Wav(), out int ch, out int rate));
        Assert.Equal((1, 22050), (ch, rate));
        // Stereo output stays interleaved, so four samples give four floats.
        Assert.Equal(4, Decode(Wav(channels: 2, rate: 44100), out ch, out rate).Length);
        Assert.Equal((2, 44100), (ch, rate));
    }

    public static TheoryData<byte[]> Refused => new()
    {
        Wav(riff: "RIFX"),                          // not RIFF
        Wav(fmtLen: 14),                            // format chunk too short
        Wav(dataLenExtra: 100),                     // a chunk runs past the end
        Wav(format: 3),                             // not PCM
        Wav(bits: 8),
        Wav(channels: 3),
        Wav(rate: 4000),
        Wav(channels: 2, samples: new short[] { 1, 2, 3 }), // half a stereo frame
        Wav(data: false),
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void ItRefusesWhatIsNotMonoOrStereo16BitPcm(byte[] wav) =>
        Assert.Throws<InvalidDataException>(() => Decode(wav, out _, out _));
}
