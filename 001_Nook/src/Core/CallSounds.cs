using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Nook.Core;

// Sounds for the calls page: the ringtone and ringback loop while a call is coming in or
// going out, and two one-shot cues play when the call connects and when it ends.
//
// The WAVs are embedded in the assembly and played through winmm's PlaySound from an
// unmanaged copy in memory, without blocking; SND_LOOP keeps the ring cues going until the
// page calls back in here to stop them. Where the sound can't be loaded or played, the
// call goes on silently.
public static class CallSounds
{
    // A ring that nobody answers or hangs up stops by itself after 45 seconds, so a
    // forgotten call doesn't loop forever.
    const int Limit = 45000;

    // Which one, if any, is looping, and the timer set to stop it; and the cancellation
    // for macOS playback.
    static readonly object gate = new();
    static string? looping;
    static Timer? limit;
    static CancellationTokenSource? mac;

    // Each sound's volume; one not listed here plays at full volume.
    static readonly Dictionary<string, double> Volume = new()
    {
        ["ringtone"] = 1.0,
        ["ringback"] = 0.5,
        ["joined"] = 0.8,
        ["left"] = 0.8,
    };
    static readonly Dictionary<string, Wav?> cache = [];

    // The unmanaged copy winmm plays from, and the temp file it was also written to; File is
    // empty where no file was written.
    private record struct Wav(nint Pointer, string File);

    [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
    private static extern bool PlaySound(nint sound, nint module, uint flags);

    public static void StartRingtone() => StartLoop("ringtone");
    public static void StopRingtone() => StopLoop("ringtone");
    public static void StartRingback() => StartLoop("ringback");
    public static void StopRingback() => StopLoop("ringback");

    // Stops whichever loop is playing.
    public static void StopAll() => StopLoop(null);

    // The two cues that aren't loops: one when a call connects and one when it ends.
    public static void PlayJoined() => PlayOnce("joined");
    public static void PlayLeft() => PlayOnce("left");

    /// <summary>
    /// Stopping first means only one sound plays at a time; if the new one fails to play, nothing
    /// is left looping and no timer is set.
    /// </summary>
    static void StartLoop(string name)
    {
        lock (gate)
        {
            // Already looping, so still looping: the same sound asked for twice must not
            // restart itself.
            if (looping == name)
                return;
            Stop();
            if (!Play(name, true))
                return;
            looping = name;
            // A one-shot timer: it fires once after 45000 ms and stops only this name, so a ring
            // that was already replaced or stopped is left alone.
            limit = new Timer(_ => StopLoop(name), null, Limit, Timeout.Infinite);
        }
    }

    static void StopLoop(string? name)
    {
        lock (gate)
        {
            // What's looping now may not be what the caller thinks it is: the one-shot cues
            // below stop whatever does. Only a matching name stops a loop; no name at all
            // stops any.
            if (looping is null || name is not null && looping != name)
                return;
            Stop();
        }
    }

    /// <summary>
    /// A cue cuts off any ring still looping, since winmm plays one sound at a time.
    /// </summary>
    static void PlayOnce(string name)
    {
        lock (gate)
        {
            Stop();
            Play(name);
        }
    }

    /// <summary>
    /// Callers hold the gate; this clears the loop state and the timer before silencing the sound.
    /// </summary>
    static void Stop()
    {
        looping = null;
        limit?.Dispose();
        limit = null;
        mac?.Cancel();
        mac = null;

        try
        {
            // A null sound with no flags stops whatever PlaySound is playing.
            PlaySound(nint.Zero, nint.Zero, 0);
        }
        // No winmm to stop, so there's nothing to stop either.
        catch { }
    }

    static bool Play(string name, bool loop = false)
    {
        // The lookup runs under the gate, which also keeps the cache dictionary from being written
        // by two threads at once.
        var sound = Load(name);
        if (sound is null)
            return false;

        try
        {
            var wav = (Wav)sound;
            // Asynchronous, no default sound, from memory; 0x8 loops.
            return PlaySound(wav.Pointer, nint.Zero, 0x7u | (loop ? 0x8u : 0));
        }
        // No sound card, or no winmm at all: silence, not an error.
        catch { return false; }
    }

    // Reads one of the sounds out of the assembly's resources, scales its volume, and keeps
    // an unmanaged copy to play from. Cached — including the failures: a missing WAV isn't
    // worth looking for again on every call.
    static Wav? Load(string name)
    {
        // A cached null is a hit too, so a failed load returns null here without reading the
        // resource again.
        if (cache.TryGetValue(name, out var cached))
            return cached;

        Wav? sound = null;
        try
        {
            using var stream = typeof(CallSounds).Assembly.GetManifestResourceStream($"Nook.Sounds.call-{name}.wav");
            if (stream is not null)
            {
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                var wav = memory.ToArray();
                // Scaling runs before the copy, so both the memory copy and the temp file hold the
                // quieter clip.
                Scale(wav, Volume.GetValueOrDefault(name, 1));

                // winmm reads SND_MEMORY's pointer while the sound plays — an unmanaged copy,
                // since the managed array moves under the collector.
                var ptr = Marshal.AllocHGlobal(wav.Length);
                Marshal.Copy(wav, 0, ptr, wav.Length);

                // On macOS the scaled clip is also written out to a temp file.
                var file = "";
                if (OperatingSystem.IsMacOS())
                    File.WriteAllBytes(file = Path.Combine(Path.GetTempPath(), $"nook-call-{name}.wav"), wav);
                sound = new Wav(ptr, file);
            }
        }
        // An unreadable WAV just means this sound is silent.
        catch { }

        // Each name is loaded at most once, and its unmanaged copy is kept for the life of the
        // process.
        cache[name] = sound;
        return sound;
    }

    // Turns a sound down by scaling each 16-bit sample of its data chunk by the volume.
    // Full volume, or a file too short for a WAV header, is left alone.
    static void Scale(byte[] wav, double volume)
    {
        // The 44 bytes are the shortest header that can hold a data chunk, RIFF's 12 plus a
        // 24-byte fmt chunk and an 8-byte data chunk header.
        if (volume >= 1 || wav.Length < 44)
            return;

        // The chunks start after the 12-byte RIFF header; walk them to the data chunk.
        var at = 12;
        while (at + 8 <= wav.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            // A corrupt negative length could move the walk backwards or out of range; the
            // exception that follows lands in Load's catch.
            var length = BitConverter.ToInt32(wav, at + 4);
            if (id == "data")
            {
                // The chunk ends where its length says, or at the end of the file if that
                // comes first.
                var end = Math.Min(wav.Length, at + 8 + length);
                // The samples are read as 16-bit; at 0.5 volume, 20000 becomes 10000 and -3
                // becomes -1, because the cast truncates toward zero.
                for (var offset = at + 8; offset + 1 < end; offset += 2)
                {
                    // The little-endian sample, turned down and written back in place.
                    var sample = (short)(BitConverter.ToInt16(wav, offset) * volume);
                    wav[offset]     = (byte)sample;
                    wav[offset + 1] = (byte)(sample >> 8);
                }
                return;
            }

            // Every chunk says how long it is, and chunks are padded out to an even length.
            at += 8 + length + (length & 1);
        }
    }
}
