/*
 * Returns a peak audio level from 0 to 1 for the chosen source. Microphone meters a capture
 * endpoint, and every other source meters a render endpoint. For ProcessLoopback, it takes the
 * loudest session on that render device whose process id is the configured id or belongs to a
 * running process with the given name. A device is resolved by id only if that device is active
 * and has the requested flow; otherwise the default multimedia endpoint is used. Each call opens
 * and disposes its own enumerator and devices, and any exception reads as zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Translumo.Translation.Configuration;
using NAudio.CoreAudioApi;

namespace Translumo.Processing.Audio;

/// <summary>
/// Samples instantaneous peak level of the configured game audio source for UI feedback.
/// </summary>
public static class GameAudioLevelMonitor
{
    /// <summary>
    /// Reads MasterPeakValue from the resolved device.
    /// For Process capture, only the audio sessions of the target process are sampled;
    /// if none of them is found the reading is zero.
    /// </summary>
    public static float SamplePeakLevel(AudioCaptureSourceType sourceType, string deviceId, int targetProcessId, string targetProcessName)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();

            if (sourceType == AudioCaptureSourceType.Microphone)
            {
                using var device = ResolveDevice(enumerator, DataFlow.Capture, deviceId);
                // A missing device or meter reads as 0 before clamping.
                return ClampNormalized(device?.AudioMeterInformation?.MasterPeakValue ?? 0f);
            }

            using var renderDevice = ResolveDevice(enumerator, DataFlow.Render, deviceId);
            if (renderDevice == null)
                return 0f;

            if (sourceType == AudioCaptureSourceType.ProcessLoopback)
                return SampleProcessSessionPeak(renderDevice, targetProcessId, targetProcessName);

            return ClampNormalized(renderDevice.AudioMeterInformation?.MasterPeakValue ?? 0f);
        }
        catch
        {
            // Any audio API failure reads as silence instead of reaching the caller.
            return 0f;
        }
    }

    private static float SampleProcessSessionPeak(MMDevice renderDevice, int targetProcessId, string targetProcessName)
    {
        var candidateIds = ResolveCandidateProcessIds(targetProcessId, targetProcessName);
        // With no usable pid and no process of that name, no session can match.
        if (candidateIds.Count == 0)
            return 0f;

        var sessions = renderDevice.AudioSessionManager?.Sessions;
        if (sessions == null)
            return 0f;

        float peak = 0f;
        for (int i = 0; i < sessions.Count; i++)
        {
            using var session = sessions[i];
            uint processId = session.GetProcessID;
            // Sessions that report process id 0 are never counted.
            if (processId == 0u || !candidateIds.Contains(processId))
                continue;

            float level = session.AudioMeterInformation?.MasterPeakValue ?? 0f;
            // Several sessions of one process give the loudest, so levels 0.2 and 0.7 give 0.7.
            if (level > peak)
                peak = level;
        }

        return ClampNormalized(peak);
    }

    private static HashSet<uint> ResolveCandidateProcessIds(int configuredPid, string targetProcessName)
    {
        var ids = new HashSet<uint>();
        // Zero or negative ids are ignored. Ids found by name are added as well, and the set drops
        // duplicates.
        if (configuredPid > 0)
            ids.Add((uint)configuredPid);

        if (!string.IsNullOrWhiteSpace(targetProcessName))
        {
            try
            {
                foreach (var process in Process.GetProcessesByName(targetProcessName))
                {
                    // Each Process object is disposed once its id is read.
                    using (process)
                    {
                        ids.Add((uint)process.Id);
                    }
                }
            }
            catch { }
        }

        return ids;
    }

    private static MMDevice ResolveDevice(MMDeviceEnumerator enumerator, DataFlow flow, string deviceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                var byId = enumerator.GetDevice(deviceId);
                // A device that is found but unsuitable is released, and the lookup falls through
                // to the default endpoint.
                if (byId != null && byId.DataFlow == flow && byId.State == DeviceState.Active)
                    return byId;
                byId?.Dispose();
            }
            catch { }
        }

        try
        {
            return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
        }
        catch
        {
            // With no device, the caller reports 0.
            return null;
        }
    }

    private static float ClampNormalized(float value)
    {
        // For example, NaN or -0.1 becomes 0, and 1.3 becomes 1.
        if (float.IsNaN(value) || value < 0f)
            return 0f;
        return value > 1f ? 1f : value;
    }
}
