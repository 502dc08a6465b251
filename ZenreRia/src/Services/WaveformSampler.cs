/*
 * Decodes an audio file to a normalized peak envelope and duration on a worker thread, and keeps
 * the last eight results in a cache keyed by path, size and write time. LoadAsync answers from the
 * cache or starts Read, which decodes, normalizes and stores the result. Both touch the cache only
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace ZenreRia.Services;

public static class WaveformSampler
{
    private static readonly object _gate = new();
    private static readonly Dictionary<string, WaveformSample> _cache = new();
    private static readonly LinkedList<string> _insertionOrder = new();

    public static Task<WaveformSample> LoadAsync(string path, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        // These checks run on the caller's thread before any task exists, so a bad path throws
        // directly rather than faulting the returned task.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("找不到音频文件", path);
        var key = CacheKey(path);
        if (key is not null)
        {
            lock (_gate)
            {
                if (_cache.TryGetValue(key, out var cached))
                {
                    progress?.Report(1);
                    return Task.FromResult(cached);
                }
            }
        }
        return Task.Run(() => Read(path, key, progress, cancellationToken), cancellationToken);
    }

    private static WaveformSample Read(string path, string? key, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var reader = new MediaFoundationReader(path);
        var format = reader.WaveFormat;
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16)
            throw new InvalidOperationException("无法读取此音频的波形");
        // Frames are bytes divided by BlockAlign; for 16-bit stereo BlockAlign is 4, so 40,000
        // bytes is 10,000 frames.
        var duration = reader.Length / Math.Max(1, format.BlockAlign);
        if (duration <= 0) throw new InvalidOperationException("音频时长不可用");
        var envelope = new EvteNor.Services.WaveformEnvelope(duration, Math.Max(1, format.Channels), 900);
        var buffer = new byte[format.BlockAlign * 8192];
        int reported = -1;
        int bytesRead;
        while ((bytesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            envelope.AddPcm16(buffer.AsSpan(0, bytesRead));
            // Progress tops out at 99 during decoding and is reported only when the whole percent
            // changes, so at most about a hundred reports go out; 1 is reported after normalizing.
            var percent = (int)Math.Min(99, envelope.FramesRead * 100 / Math.Max(1, duration));
            if (percent != reported)
            {
                reported = percent;
                progress?.Report(percent / 100.0);
            }
        }
        if (envelope.FramesRead <= 0) throw new InvalidOperationException("没有可读取的音频采样");
        var peaks = envelope.Peaks;
        float max = 0;
        for (var index = 0; index < peaks.Length; index++)
            max = Math.Max(max, peaks[index]);
        // Scaling by the largest peak makes the loudest bucket exactly 1; near-silent audio is
        // left unscaled rather than divided by almost zero.
        if (max > 0.00001f)
            for (var index = 0; index < peaks.Length; index++)
                peaks[index] = Math.Min(1, peaks[index] / max);
        // Uses the frames actually decoded, not the header length: 2,646,000 frames at 44,100 Hz
        // is 60 seconds.
        var durationSeconds = envelope.FramesRead / (double)Math.Max(1, format.SampleRate);
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0) throw new InvalidOperationException("音频时长不可用");
        progress?.Report(1);
        var result = new WaveformSample(peaks, durationSeconds);
        if (key is not null)
        {
            lock (_gate)
            {
                _cache[key] = result;
                // A key decoded twice keeps one node, so eviction drops no newer entry.
                _insertionOrder.Remove(key);
                _insertionOrder.AddLast(key);
                // Eviction follows insertion order, not reads: a cache hit does not refresh an
                // entry.
                while (_insertionOrder.Count > 8)
                {
                    var removed = _insertionOrder.First!.Value;
                    _insertionOrder.RemoveFirst();
                    _cache.Remove(removed);
                }
            }
        }
        return result;
    }

    private static string? CacheKey(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Size and write time are part of the key, so an edited file misses the cache; a file
            // whose info cannot be read gets no key and is never cached.
            return info.Exists ? $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : null;
        }
        catch { return null; }
    }
}

/// <summary>
/// Peaks are normalized to 0..1; Duration is in seconds of decoded audio.
/// </summary>
public sealed record WaveformSample(float[] Peaks, double Duration);
