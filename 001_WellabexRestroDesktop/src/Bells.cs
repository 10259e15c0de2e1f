using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;

namespace Wellabex.Restro.Desktop;

/// <summary>Small bells embedded in the exe: decoded from OGG once at startup, played straight
/// from memory — no files to ship, no filesystem the till might not have.</summary>
internal static class Bells
{
    private static readonly Dictionary<string, byte[]> Wav = new();
    public static bool On { get; set; } = true;

    public static void Load()
    {
        var asm = Assembly.GetExecutingAssembly();
        // built from whatever OGGs are embedded — drop another one in and it's here, no edit to this file
        foreach (var res in asm.GetManifestResourceNames().Where(n => n.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using var s = asm.GetManifestResourceStream(res)!;
                var name = Path.GetFileNameWithoutExtension(res);
                // The key is the last dotted segment of the resource name without ".ogg", e.g.
                // "A.Sounds.ding.ogg" gives "ding". Duplicate keys overwrite each other.
                name = name[(name.LastIndexOf('.') + 1)..];
                Wav[name] = Decode(s);
            }
            catch (Exception ex) { Log.Write($"bell {res} not loaded", ex); }
        }
    }

    /// <summary>Decoded to 16-bit PCM once and cached; .NET Core's SoundPlayer never learned Vorbis.</summary>
    private static byte[] Decode(Stream ogg)
    {
        using var r = new NVorbis.VorbisReader(ogg, false);
        var channels = r.Channels; var rate = r.SampleRate;
        // Holds one second of interleaved samples.
        var buf = new float[rate * channels];
        using var pcm = new MemoryStream();
        // leaveOpen keeps pcm readable after the writer is disposed.
        using (var bw = new BinaryWriter(pcm, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            int n;
            while ((n = r.ReadSamples(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++) bw.Write((short)Math.Clamp(buf[i] * short.MaxValue, short.MinValue, short.MaxValue));
        }
        var data = pcm.ToArray();
        using var wav = new MemoryStream();
        using var w = new BinaryWriter(wav);
        // 36 is the header size after the RIFF size field: 4 ("WAVE") + 24 (fmt chunk) + 8 (data
        // header).
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate);
        // Byte rate and block align for 16-bit samples, e.g. 44100 Hz stereo gives 176400 bytes
        // per second and 4-byte blocks.
        w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        w.Flush();
        return wav.ToArray();
    }

    public static void Ring(string name)
    {
        if (!On || !Wav.TryGetValue(name, out var w)) return;
        // An unknown name or Off plays nothing. Each ring gets its own player and stream.
        try { new SoundPlayer(new MemoryStream(w)).Play(); }
        catch (Exception ex) { Log.Write("bell", ex); }
    }
}
