using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using Melanchall.DryWetMidi.Multimedia;

namespace Integra7Control.Core.Midi;

/// <summary>Plays the app's sounds through the currently selected tone. Each step
/// waits its own delay; cancelling stops playback at the next step and silences
/// the channel.</summary>
public static class MidiPreview
{
    public readonly record struct Progress(TimeSpan Elapsed, TimeSpan Total);

    public const string PianoLoop = "PianoTest.mid";
    public const string DrumLoop = "DrumTest.mid";

    // Scripted-phrase pitches for tones and for drum kits.
    static readonly int[] TonePhrase = { 60, 62, 64, 65, 67, 69, 71, 72, 71, 69, 67, 65, 64, 62, 60 };
    static readonly int[] DrumPhrase = { 36, 42, 38, 42, 36, 36, 38, 46, 36, 42, 38, 42, 49 };
    const int ToneStepMs = 220;
    const int DrumStepMs = 200;

    static async Task<bool> Wait(int ms, CancellationToken cancel)
    {
        try { await Task.Delay(ms, cancel); return true; }
        catch (TaskCanceledException) { return false; }
    }

    /// <summary>One scripted phrase (tone or drum pitches), paced by the step
    /// delay. Returns null on success or a message on a device error.</summary>
    public static async Task<string?> PlayPhraseAsync(Integra7Midi midi, int channel, bool drum,
        int velocity, int octave, IProgress<Progress>? progress, CancellationToken cancel)
    {
        var phrase = drum ? DrumPhrase : TonePhrase;
        var step = drum ? DrumStepMs : ToneStepMs;
        // This is the nominal length: 15 × 220 = 3300 ms for tones, 13 × 200 = 2600 ms for drums.
        var total = TimeSpan.FromMilliseconds(phrase.Length * step);
        var clock = Stopwatch.StartNew();
        // -1 means no note is held. Otherwise it holds the note number that still needs a Note
        // Off.
        int sounding = -1;
        try
        {
            foreach (var pitch in phrase)
            {
                // Each note is released just before the next starts, so the phrase is legato. Note
                // Off errors are not checked.
                if (sounding >= 0) { midi.SendNoteOff(channel, sounding); sounding = -1; }
                // Each octave shifts by 12 semitones, clamped to 0-127. 72 at octave +5 gives 127.
                var n = Math.Clamp(pitch + 12 * octave, 0, 127);
                var err = midi.SendNoteOn(channel, n, velocity);
                if (err != null) return err;
                sounding = n;
                progress?.Report(new Progress(clock.Elapsed, total));
                // Cancelling ends the loop and still returns null, not an error.
                if (!await Wait(step, cancel)) break;
            }
            return null;
        }
        finally
        {
            // A note left sounding by a break or an error is released here. CC123 is sent only
            // when playback was cancelled.
            if (sounding >= 0) midi.SendNoteOff(channel, sounding);
            if (cancel.IsCancellationRequested) midi.SendControlChange(channel, 123, 0); // all notes off
        }
    }

    /// <summary>Reads a shipped .mid phrase resource (piano, drum kit, ...).</summary>
    public static MidiFile? LoadBuiltIn(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        return stream == null ? null : MidiFile.Read(stream);
    }

    /// <summary>Reads a MIDI file from disk; on failure returns null with a reason.</summary>
    public static MidiFile? LoadFile(string path, out string? error)
    {
        error = null;
        try { return MidiFile.Read(path); }
        catch (Exception ex) { error = $"Could not read {Path.GetFileName(path)}: {ex.Message}"; return null; }
    }

    /// <summary>Half-steps upward around middle C, each with its own off - the
    /// simplest possible hearing check of a tone.</summary>
    public static async Task<string?> PlayScaleAsync(Integra7Midi midi, int channel, int notes,
        int delayMs, int velocity, int octave, IProgress<Progress>? progress, CancellationToken cancel)
    {
        // notes/2 keys either side of 60. Both 8 and 9 give 56-64 (9 keys), and 7 gives 57-63.
        var first = 60 - notes / 2;
        var last = 60 + notes / 2;
        var adjust = octave * 12;
        // Each key takes two delays, on and off. 9 keys at 250 ms give 4500 ms, and keys skipped
        // below still count.
        var total = TimeSpan.FromMilliseconds((last - first + 1) * delayMs * 2.0);
        var clock = Stopwatch.StartNew();
        int sounding = -1;
        try
        {
            for (var key = first; key <= last && !cancel.IsCancellationRequested; key++)
            {
                var note = key + adjust;
                // A key pushed outside 0-127 by the octave is skipped without waiting.
                if (note < 0 || note > 127) continue;
                var err = midi.SendNoteOn(channel, note, velocity);
                if (err != null) return err;
                sounding = note;
                progress?.Report(new Progress(clock.Elapsed, total));
                // Cancelled while the note is held, sounding stays set, so the finally block sends
                // its Note Off.
                if (!await Wait(delayMs, cancel)) break;   // note released at finally
                midi.SendNoteOff(channel, note);
                sounding = -1;
                if (!await Wait(delayMs, cancel)) break;
            }
            return null;
        }
        finally
        {
            if (sounding >= 0) midi.SendNoteOff(channel, sounding);
            if (cancel.IsCancellationRequested) midi.SendControlChange(channel, 123, 0);
        }
    }

    /// <summary>Plays a MIDI file on one channel, with the file's own program changes
    /// removed from a copy first and every note shifted by the octave.</summary>
    public static async Task<string?> PlayFileAsync(Integra7Midi midi, MidiFile file, int channel,
        int octave, IProgress<Progress>? progress, CancellationToken cancel)
    {
        if (midi.Output is not { } output) return "MIDI Out is not open.";
        // The caller's file is left untouched. Dropping program changes keeps the tone selected on
        // the device.
        var copy = file.Clone();
        foreach (var track in copy.GetTrackChunks())
            track.Events.RemoveAll(e => e is ProgramChangeEvent);
        var ch = (FourBitNumber)(byte)(channel - 1);
        var adjust = octave * 12;
        var total = (TimeSpan)copy.GetDuration<MetricTimeSpan>();
        Playback? playback = null;
        try
        {
            playback = copy.GetPlayback(output);
            playback.EventCallback = (midiEvent, _, _) =>
            {
                // Every channel event is moved to the chosen channel, whatever channel the file
                // used.
                if (midiEvent is ChannelEvent channelEvent) channelEvent.Channel = ch;   // re-address it off the file's own channels
                return midiEvent;
            };
            // Notes are shifted by the octave, clamped to 0-127, and sent on the chosen channel.
            playback.NoteCallback = (d, _, _, _) => new NotePlaybackData(
                (SevenBitNumber)(byte)Math.Clamp(d.NoteNumber + adjust, 0, 127), d.Velocity, d.OffVelocity, ch);
            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            playback.Finished += (_, _) => finished.TrySetResult();
            playback.Start();
            // This polls every 150 ms for progress. The delay ignores the token, so cancellation
            // is noticed within one poll.
            while (!finished.Task.IsCompleted && !cancel.IsCancellationRequested)
            {
                var elapsed = (TimeSpan)playback.GetCurrentTime<MetricTimeSpan>();
                progress?.Report(new Progress(elapsed, total));
                await Task.WhenAny(finished.Task, Task.Delay(150, CancellationToken.None));
            }
            // Playback is still running only when the loop ended by cancellation.
            if (playback.IsRunning) playback.Stop();
            return null;
        }
        catch (Exception ex) { return $"Preview failed: {ex.Message}"; }
        finally
        {
            try { playback?.Dispose(); } catch { }
            // Sustain off and All Notes Off are sent after every run, finished, cancelled or
            // failed, to clear notes the stopped playback left on.
            midi.SendControlChange(channel, 64, 0);  // sustain off
            midi.SendControlChange(channel, 123, 0); // all notes off
        }
    }
}
