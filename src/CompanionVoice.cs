/*
 * Plays a companion's spoken lines, drinking songs and toasts from a 3D point that rides on the
 * companion's head, and keeps volume and rear muffling updated each frame while anything is
 * sounding. Speech goes through Say, which either plays a clip, drops it, or holds one clip as
 * pending until the busy time ends. LateUpdate replays that pending clip and switches the
 * component off once nothing plays or waits. Songs and toasts are scheduled on the audio DSP
 * clock, and busyUntil is shared by speech and songs so they do not talk over each other.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;
using UnityEngine.UI;
using GUI = UnityEngine.GUI;

namespace Ellavex.SagaCompanions;

internal sealed class CompanionVoice : MonoBehaviour {
    internal AudioSource Source { get; private set; } = null!;
    internal AudioSource ToastSource { get; private set; } = null!;
    internal AudioSource Instruments { get; private set; } = null!;
    internal bool Cheering => ToastSource && ToastSource.isPlaying;
    internal bool CanCallForSupplies => !Cheering && !singing && !pendingActive && !Source.isPlaying && Time.unscaledTime >= busyUntil;
    internal AudioLowPassFilter RearFilter { get; private set; } = null!;
    internal const float Range = 32f;
    private float gain = 1f, toastGain = 1f, busyUntil;
    private AudioListener listener = null!;
    private AudioClip pending = null!;
    private Line pendingLine;
    private int pendingTake;
    private GameObject pendingTalker = null!;
    private Vector3 pendingOffset;
    private bool pendingActive, singing;
    private int score, singers;
    private bool songLead;
    /// <summary>
    /// When a head is given, the object is parented to it at local zero, so it follows the head
    /// rather than staying at point. Adding the component runs Awake, which leaves the voice
    /// disabled until something plays.
    /// </summary>
    internal static CompanionVoice Create(Transform head, Vector3 point) {
        GameObject target = new("Saga companion voice");
        target.transform.position = point;
        if (head) {
            target.transform.SetParent(head, false);
            target.transform.localPosition = Vector3.zero;
        }
        return target.AddComponent<CompanionVoice>();
    }
    /// <summary>
    /// Clears the queued line, song state and busy time and stops voice and backing, but leaves a
    /// toast playing; StopForDeath stops that as well.
    /// </summary>
    internal void Silence() {
        pendingActive = false; singing = false; busyUntil = 0f;
        Source.Stop(); if (Instruments) Instruments.Stop();
    }
    internal void StopSinging() { if (singing) Silence(); }
    internal void StopForDeath() { Silence(); if (ToastSource) ToastSource.Stop(); }
    /// <summary>
    /// The toast source is created on first use so a toast can overlap speech; the clip starts at
    /// DSP time beat, and enabling the component lets placement and volume track it.
    /// </summary>
    internal void Toast(AudioClip clip, AudioListener ears, double beat, float groupGain) {
        listener = ears;
        if (!ToastSource) { ToastSource = gameObject.AddComponent<AudioSource>(); Configure(ToastSource); }
        ToastSource.spatialize = !string.IsNullOrEmpty(AudioSettings.GetSpatializerPluginName());
        ConfigureFilter();
        ToastSource.clip = clip; toastGain = groupGain; ToastSource.PlayScheduled(beat);
        enabled = true; UpdatePlacement();
    }
    internal void Sing(AudioClip clip, AudioClip backing, AudioListener ears, double dspStart, int song, int count, bool lead) {
        Silence(); singing = true; score = song; singers = count; songLead = lead;
        PlaceClip(clip, ears);
        double now = AudioSettings.dspTime;
        double untilStart = dspStart - now;
        // A start more than a whole clip length in the past means the song is already over here,
        // so nothing plays.
        if (-untilStart >= clip.length) { Silence(); return; }
        // Joining late starts partway in: 0.5 s late at 44100 Hz gives sample 22050 and playback
        // now, while an early call keeps sample 0 and waits for dspStart.
        int offset = Mathf.Clamp((int)(Math.Max(0d, -untilStart) * clip.frequency), 0, clip.samples - 1);
        double start = Math.Max(now, dspStart);
        Source.timeSamples = offset; Source.PlayScheduled(start);
        if (backing) {
            if (!Instruments) { Instruments = gameObject.AddComponent<AudioSource>(); Configure(Instruments); }
            Instruments.spatialize = Source.spatialize;
            // Backing uses the same sample offset and start time so it lines up with the vocals.
            Instruments.clip = backing; Instruments.timeSamples = offset; Instruments.PlayScheduled(start);
        }
        // untilStart is negative when late, so busyUntil then covers only the remaining part of
        // the song.
        UpdatePlacement(); busyUntil = Time.unscaledTime + (float)untilStart + clip.length; enabled = true;
    }
    internal void Say(AudioClip clip, AudioListener ears, Line line, int take, GameObject talker, Vector3 offset) {
        // Follow and Guard calls are dropped, not queued, whenever the voice is busy in any way.
        if ((line == Line.Follow || line == Line.Guard) && !CanCallForSupplies) return;
        // During a song a greeting is dropped until the song's busy time ends; any other line cuts
        // the song off.
        if (singing) {
            if (Voices.Greeting(line) && Time.unscaledTime < busyUntil) return;
            StopSinging();
        }
        // Thanks and BossOath interrupt: clearing the busy time and the queue lets them play at
        // once.
        if (line == Line.Thanks || line == Line.BossOath) { busyUntil = 0f; pendingActive = false; }
        // While busy, greetings are dropped and a conversation line is dropped if one is already
        // queued; anything else becomes the single pending line, replacing an earlier one, for
        // LateUpdate to play later.
        if (Time.unscaledTime < busyUntil) {
            if (Voices.Greeting(line) || (Voices.Conversation(line) && pendingActive)) return;
            pending = clip; pendingLine = line; pendingTake = take; pendingTalker = talker; pendingOffset = offset; pendingActive = true;
            return;
        }
        // Greetings, conversation, Follow and Guard play at half gain, Thanks at 0.72 and
        // everything else at full gain.
        gain = Voices.Greeting(line) || Voices.Conversation(line) ||
               line == Line.Follow || line == Line.Guard ? 0.50f :
               line == Line.Thanks || line == Line.Follow || line == Line.Guard ? 0.72f : 1f;
        Play(clip, ears);
        // A BossOath keeps the voice busy for its caption time; other lines for the clip length
        // plus a 0.12 s gap.
        busyUntil = Time.unscaledTime + (line == Line.BossOath
            ? Voices.CaptionSeconds(line, clip.length, take) : clip.length + 0.12f);
        // Captions are skipped during a toast, when subtitles are off, or when the companion
        // already shows a speech bubble or its condition.
        if (Cheering || !Plugin.Subtitles.Value || !Chat.instance || !Hud.instance) return;
        Companion npc = talker.GetComponent<Companion>();
        if (npc && (Dialogue.SpeechVisible(npc) || npc.ShowingCondition)) return;
        // Only Fallen and LastWords name the talker object, and BossOath the companion's display
        // name; other captions carry no name.
        string name = line == Line.Fallen || line == Line.LastWords
            ? talker.name : line == Line.BossOath && npc ? npc.DisplayName : "";
        string caption = Voices.Subtitle(line, take);
        Chat.instance.SetNpcText(talker, offset, Range, Voices.CaptionSeconds(line, clip.length, take), name, caption, false);
    }
    internal void TellAdvice(AudioClip clip, AudioListener ears) {
        gain = 0.50f; Play(clip, ears); busyUntil = Time.unscaledTime + clip.length + 0.12f;
    }
    /// <summary>
    /// The main source and the low-pass filter exist from creation; the component starts disabled
    /// and each play call enables it again.
    /// </summary>
    private void Awake() {
        Source = gameObject.AddComponent<AudioSource>();
        Configure(Source);
        RearFilter = gameObject.AddComponent<AudioLowPassFilter>();
        RearFilter.lowpassResonanceQ = 1f;
        enabled = false;
    }
    /// <summary>
    /// Sources are fully 3D with no Doppler; custom rolloff keys are fractions of the 32 m
    /// maxDistance, so loudness falls to about 0.39 near 9.6 m and to silence at 32 m. Output goes
    /// to a mixer group named SFX when one is found, otherwise the default output is kept.
    /// </summary>
    private static void Configure(AudioSource source) {
        source.playOnAwake = false; source.spatialBlend = 1f; source.spread = 0f;
        source.dopplerLevel = 0f; source.minDistance = 1.25f; source.maxDistance = Range;
        source.rolloffMode = AudioRolloffMode.Custom;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(.11f, .75f), new Keyframe(.30f, .39f),
            new Keyframe(.63f, .12f), new Keyframe(1f, 0f)));
        if (AudioMan.instance && AudioMan.instance.m_masterMixer) foreach (AudioMixerGroup group in AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX"))
            if (string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase)) { source.outputAudioMixerGroup = group; break; }
    }
    internal void Play(AudioClip clip, AudioListener ears) {
        PlaceClip(clip, ears);
        Source.Play(); enabled = true;
    }
    private void PlaceClip(AudioClip clip, AudioListener ears) {
        listener = ears; Source.clip = clip;
        Source.spatialize = !string.IsNullOrEmpty(AudioSettings.GetSpatializerPluginName());
        ConfigureFilter(); UpdatePlacement();
    }
    /// <summary>
    /// The rear filter runs only without a spatializer plugin and on mono, stereo or Pro Logic
    /// output; other speaker layouts leave it off.
    /// </summary>
    private void ConfigureFilter() {
        AudioSpeakerMode mode = AudioSettings.speakerMode;
        RearFilter.enabled = string.IsNullOrEmpty(AudioSettings.GetSpatializerPluginName()) &&
            (mode == AudioSpeakerMode.Stereo || mode == AudioSpeakerMode.Mono ||
             mode == AudioSpeakerMode.Prologic);
    }
    private void LateUpdate() {
        // pendingActive is cleared before Say so the queued line is judged again; with the busy
        // time passed it plays rather than being queued again.
        if (pendingActive && Time.unscaledTime >= busyUntil) {
            pendingActive = false;
            if (pendingTalker && listener) Say(pending, listener, pendingLine, pendingTake, pendingTalker, pendingOffset);
        }
        // With nothing playing, queued or busy, the component disables itself so LateUpdate stops
        // running until the next play call.
        if (!Cheering && !Source.isPlaying && !pendingActive && Time.unscaledTime >= busyUntil) {
            singing = false; enabled = false; return;
        }
        // A lost or inactive listener is replaced by the game's active one.
        if (!listener || !listener.isActiveAndEnabled)
            listener = AudioMan.instance ? AudioMan.instance.GetActiveAudioListener() : null;
        UpdatePlacement();
    }
    private void UpdatePlacement() {
        // No listener gives silence; the SFX volume factor is applied here only when the source
        // has no mixer group.
        float device = listener ? Plugin.VoiceVolume.Value * (Source.outputAudioMixerGroup ? 1f : AudioMan.GetSFXVolume()) : 0f;
        float songDevice = device * Plugin.ChantVolume.Value;
        // A toast mutes speech and song vocals while backing drops to 45%; vocals follow
        // TankardSongs.VocalGain at the current play time.
        Source.volume = Cheering ? 0 : singing ? songDevice * TankardSongs.VocalGain(score, Source.time, songLead, singers) : gain * device;
        if (Instruments) Instruments.volume = singing ? songDevice * (Cheering ? 0.45f : 1f) : 0f;
        if (ToastSource) ToastSource.volume = 0.87f * toastGain * device;
        // The dot of the listener's forward with the direction to the voice is 1 straight ahead
        // and -1 straight behind; RearCutoff turns it into the cutoff.
        if (listener && RearFilter.enabled) {
            Vector3 direction = (transform.position - listener.transform.position).normalized;
            RearFilter.cutoffFrequency = CompanionRules.RearCutoff(Vector3.Dot(listener.transform.forward, direction));
        }
    }
}
