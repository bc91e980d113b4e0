using System.Collections.Generic;

#nullable enable

namespace Translumo.Processing.Audio;

/// <summary>
/// Identifies which speaker uttered a speech segment without any ML runtime: a lightweight
/// signal-processing diarization engine (no data files, no model downloads).
///
/// Each utterance is described by three cheap voice characteristics:
///  - pitch (fundamental frequency) via frame-wise normalized autocorrelation — the strongest
///    single cue for telling two voices apart;
///  - power probed at a few frequencies in four broad bands (low, low-mid, mid, high), which
///    reflects the speaker's resonances / vocal-tract shape (a rough spectral envelope);
///  - zero-crossing rate, a crude noise/voice cue.
///
/// Utterances are then matched against speakers seen in the ongoing session using a weighted
/// distance over those features; sufficiently close matches reuse the speaker (updating its
/// voice profile), otherwise a new speaker is registered up to a small cap.
///
/// Limits: simultaneously-talking voices blend into one segment (diarization needs non-overlap),
/// heavily processed speech can flatten the pitch cue, and two voices that overlap in both pitch
/// and timbre can still be conflated.
/// </summary>
public sealed class SpeakerDiarizationService
{
    private const int MAX_SPEAKERS = 4;

    // Pitch clamp so a few noisy frames can't dominate the profile.
    private const float MIN_PITCH_HZ = 75f;
    private const float MAX_PITCH_HZ = 340f;

    // Distance below which an utterance is attributed to an existing speaker.
    // EMA keeps long-term profiles updating.
    private const float MATCH_THRESHOLD = 0.26f;
    private const float EMA_ALPHA = 0.25f;

    // Consecutive utterances belong to one session; a longer gap means a new situation, and
    // stale profiles from it would otherwise keep new voices away.
    private static readonly System.TimeSpan SessionResetGap = System.TimeSpan.FromSeconds(90);

    private readonly object _lock = new();
    private readonly List<SpeakerProfile> _profiles = new(MAX_SPEAKERS);
    private System.DateTime _lastUtteranceUtc = System.DateTime.MinValue;

    /// <summary>
    /// Clears the speaker profiles, so speaker numbering doesn't carry over across unrelated
    /// sessions.
    /// </summary>
    public void Reset()
    {
        // Shares the lock with AnalyzeAndIdentifySpeaker, so a reset cannot interleave with
        // matching.
        lock (_lock)
        {
            _profiles.Clear();
            _lastUtteranceUtc = System.DateTime.MinValue;
        }
    }

    /// <summary>
    /// Attribute a speech segment to a speaker, registering a new speaker when the voice is
    /// sufficiently different from everything heard so far in the session.
    /// </summary>
    /// <returns>1-based speaker id (1 = first speaker heard this session).</returns>
    public int AnalyzeAndIdentifySpeaker(float[] samples, int sampleRate)
    {
        // Too short for a reliable voice fingerprint: treat as first speaker and don't
        // update profiles with a noisy sample.
        if (samples == null || samples.Length < 1600 || sampleRate <= 0)
        {
            // Returning 1 without touching _lastUtteranceUtc means short or invalid clips neither
            // extend nor reset the session.
            return 1;
        }

        var features = ExtractVoiceFeatures(samples, sampleRate);
        if (!features.IsValid)
        {
            return 1;
        }

        lock (_lock)
        {
            var now = System.DateTime.UtcNow;
            // MinValue marks "no utterance yet", so the first call after construction or Reset
            // never counts as a long gap.
            if (_lastUtteranceUtc != System.DateTime.MinValue &&
                now - _lastUtteranceUtc > SessionResetGap)
            {
                // Profiles are dropped before this utterance is matched, so after a 90 s silence
                // the next voice becomes speaker 1 again.
                _profiles.Clear();
            }
            _lastUtteranceUtc = now;

            if (_profiles.Count == 0)
            {
                _profiles.Add(new SpeakerProfile(1, features, now));
                return 1;
            }

            int bestIndex = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < _profiles.Count; i++)
            {
                float d = ComputeDistance(_profiles[i], features);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestIndex = i;
                }
            }

            // Once MAX_SPEAKERS profiles exist, a distant voice is forced onto the nearest speaker
            // rather than refused, so returned ids always stay between 1 and 4.
            if (bestDistance <= MATCH_THRESHOLD || _profiles.Count >= MAX_SPEAKERS)
            {
                _profiles[bestIndex].Update(features, EMA_ALPHA, now);
                return _profiles[bestIndex].Id;
            }

            // Ids are only ever appended and profiles are only removed all at once, so Count + 1
            // never collides with an existing id.
            int newId = _profiles.Count + 1;
            _profiles.Add(new SpeakerProfile(newId, features, now));
            return newId;
        }
    }

    private static VoiceFeatures ExtractVoiceFeatures(float[] samples, int sampleRate)
    {
        // At 16 kHz this is 400 samples with a 160-sample hop; the 256/128 floors keep frames
        // usable at low sample rates.
        int frameLen = System.Math.Max(256, sampleRate * 25 / 1000);    // 25 ms analysis frame
        int hop      = System.Math.Max(128, sampleRate * 10 / 1000);    // 10 ms hop

        if (samples.Length < frameLen)
        {
            return default;
        }

        var pitchEstimates = new List<float>(capacity: 32);
        double zcrSum = 0;
        int voicedFrames = 0;

        // At 16 kHz, minLag = 47 (about 340 Hz) and maxLag = 213 (about 75 Hz); maxLag is capped
        // at frameLen - 2 so the lagged sample stays inside the frame.
        int minLag = System.Math.Max(4, (int)(sampleRate / MAX_PITCH_HZ));
        int maxLag = System.Math.Min(frameLen - 2, (int)(sampleRate / MIN_PITCH_HZ));

        // Goertzel power accumulators summed over the first voiced frames (enough to
        // characterize the whole utterance; avoids re-running Goertzel over every frame).
        const int bandFrameCap = 24;
        double band1 = 0, band2 = 0, band3 = 0, band4 = 0;

        for (int start = 0; start + frameLen <= samples.Length; start += hop)
        {
            double energy = 0;
            int zCross = 0;
            // Seeding prev with the first sample means the frame start never counts as a crossing.
            float prev = samples[start];
            for (int i = 0; i < frameLen; i++)
            {
                float s = samples[start + i];
                energy += s * s;
                if ((s >= 0f && prev < 0f) || (s < 0f && prev >= 0f))
                {
                    zCross++;
                }
                prev = s;
            }

            double rms = System.Math.Sqrt(energy / frameLen);
            if (rms < 0.015) // silence gate
            {
                continue;
            }

            voicedFrames++;
            zcrSum += (double)zCross / frameLen;

            int bestLag = 0;
            double bestCorr = 0;
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                double corr = 0, e0 = 0, e1 = 0;
                int end = frameLen - lag;
                // Step 2: half the dot-product/energy cost, and voiced speech is periodic
                // so the pitch period is still found without contributing every sample.
                for (int i = 0; i < end; i += 2)
                {
                    float a = samples[start + i];
                    float b = samples[start + i + lag];
                    corr += a * b;
                    e0 += a * a;
                    e1 += b * b;
                }
                double denom = System.Math.Sqrt(e0 * e1);
                if (denom > 1e-9)
                {
                    double normalized = corr / denom;
                    if (normalized > bestCorr)
                    {
                        bestCorr = normalized;
                        bestLag = lag;
                    }
                }
            }

            // A peak below 0.45 is treated as aperiodic; such frames still add to ZCR and bands
            // but give no pitch estimate.
            if (bestCorr >= 0.45 && bestLag > 0)
            {
                pitchEstimates.Add((float)sampleRate / bestLag);
            }

            // voicedFrames was already incremented, so exactly the first 24 voiced frames feed the
            // band sums.
            if (voicedFrames <= bandFrameCap)
            {
                band1 += BandPower(samples, start, frameLen, sampleRate, 130f) + BandPower(samples, start, frameLen, sampleRate, 210f);
                band2 += BandPower(samples, start, frameLen, sampleRate, 350f) + BandPower(samples, start, frameLen, sampleRate, 520f);
                band3 += BandPower(samples, start, frameLen, sampleRate, 900f) + BandPower(samples, start, frameLen, sampleRate, 1400f);
                band4 += BandPower(samples, start, frameLen, sampleRate, 2200f) + BandPower(samples, start, frameLen, sampleRate, 3200f);
            }
        }

        if (voicedFrames == 0)
        {
            return default;
        }

        float pitch;
        if (pitchEstimates.Count == 0)
        {
            // Unvoiced-dominant segment (whispered/fricative). Use a neutral fallback and
            // let band + ZCR distance do most of the separation.
            pitch = 165f;
        }
        else
        {
            pitchEstimates.Sort();
            pitch = pitchEstimates[pitchEstimates.Count / 2]; // median for robustness
        }

        // The 1e-9 keeps an all-zero band sum from dividing by zero; the ratios then sum to
        // roughly 1.
        double bandSum = band1 + band2 + band3 + band4 + 1e-9;
        var bandRatios = new[]
        {
            (float)(band1 / bandSum),
            (float)(band2 / bandSum),
            (float)(band3 / bandSum),
            (float)(band4 / bandSum)
        };

        return new VoiceFeatures
        {
            IsValid = true,
            HasReliablePitch = pitchEstimates.Count >= 3,
            PitchHz = pitch,
            Zcr = (float)(zcrSum / voicedFrames),
            BandRatios = bandRatios
        };
    }

    // Goertzel single-bin power: power of the signal at `targetFreq` over the frame.
    private static double BandPower(float[] samples, int start, int length, int sampleRate, float targetFreq)
    {
        double omega = 2.0 * System.Math.PI * targetFreq / sampleRate;
        double coeff = 2.0 * System.Math.Cos(omega);
        double s0 = 0, s1 = 0;
        for (int i = 0; i < length; i++)
        {
            double v = coeff * s0 - s1 + samples[start + i];
            s1 = s0;
            s0 = v;
        }
        return (s0 * s0) + (s1 * s1) - (s0 * s1 * coeff);
    }

    private static float ComputeDistance(SpeakerProfile profile, VoiceFeatures features)
    {
        // Compare pitch in log-frequency (musically "cents"): a 20 Hz error at 150 Hz and an
        // 40 Hz error at 300 Hz are the same voice-shift and should weigh the same.
        float pitchDistance = 0f;
        if (features.HasReliablePitch && profile.HasReliablePitch)
        {
            float higher = System.Math.Max(profile.PitchHz, features.PitchHz);
            // Clamping the lower pitch to at least 1 keeps the ratio finite if a pitch is ever 0.
            float lower = System.Math.Max(1f, System.Math.Min(profile.PitchHz, features.PitchHz));
            // Dividing by 0.45 scales the octave distance: 150 Hz vs 200 Hz gives log2(1.333) ≈
            // 0.415, so about 0.92 before the 0.6 weight.
            pitchDistance = (float)(System.Math.Log2(higher / lower) / 0.45);
        }

        // ZCR difference (already normalized to roughly 0..0.15 in voiced speech).
        float zcrDistance = System.Math.Abs(profile.Zcr - features.Zcr) / 0.12f;

        // Spectral-envelope distance: how differently the two voices distribute energy
        // across the four bands.
        float bandDistance = 0f;
        for (int i = 0; i < 4; i++)
        {
            bandDistance += System.Math.Abs(profile.BandRatios[i] - features.BandRatios[i]);
        }
        // bandDistance ∈ [0, 2].

        if (features.HasReliablePitch && profile.HasReliablePitch)
        {
            return (0.6f * pitchDistance) + (0.25f * bandDistance) + (0.15f * zcrDistance);
        }

        // Without a reliable pitch on both sides, rely primarily on the spectral envelope.
        return (0.65f * bandDistance) + (0.35f * zcrDistance);
    }

    private readonly struct VoiceFeatures
    {
        public bool IsValid { get; init; }
        public bool HasReliablePitch { get; init; }
        public float PitchHz { get; init; }
        public float Zcr { get; init; }
        public float[] BandRatios { get; init; }
    }

    private sealed class SpeakerProfile
    {
        public int Id { get; }
        public float PitchHz { get; private set; }
        public bool HasReliablePitch { get; private set; }
        public float Zcr { get; private set; }
        public float[] BandRatios { get; }
        public System.DateTime LastSeenUtc { get; private set; }

        public SpeakerProfile(int id, VoiceFeatures initial, System.DateTime now)
        {
            Id = id;
            PitchHz = initial.PitchHz;
            HasReliablePitch = initial.HasReliablePitch;
            Zcr = initial.Zcr;
            // Cloned because Update mutates BandRatios in place and must not change the features
            // array passed in.
            BandRatios = (float[])initial.BandRatios.Clone();
            LastSeenUtc = now;
        }

        public void Update(VoiceFeatures sample, float alpha, System.DateTime now)
        {
            if (sample.HasReliablePitch)
            {
                // A profile created from an unreliable pitch takes the first reliable value
                // outright instead of blending with the 165 Hz fallback.
                PitchHz = HasReliablePitch
                    ? ((1 - alpha) * PitchHz) + (alpha * sample.PitchHz)
                    : sample.PitchHz;
                HasReliablePitch = true;
            }
            // With alpha 0.25, a ZCR of 0.08 updated by 0.12 becomes 0.09.
            Zcr = ((1 - alpha) * Zcr) + (alpha * sample.Zcr);
            for (int i = 0; i < 4; i++)
            {
                BandRatios[i] = ((1 - alpha) * BandRatios[i]) + (alpha * sample.BandRatios[i]);
            }
            LastSeenUtc = now;
        }
    }
}
