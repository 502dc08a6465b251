/*
 * Builds a peak envelope from streamed 16-bit PCM. The caller feeds raw byte chunks of any size to
 * AddPcm16. Each sample lands in a bucket chosen by its frame's position within the announced
 * total, and Peaks holds the loudest normalized magnitude per bucket.
 */
using System;
using System.Buffers.Binary;

namespace EvteNor.Services;

/// <summary>
/// 从 16 位 PCM（小端、交错声道）累计波形包络：每个桶取 |采样| / 32768 的峰值。
/// </summary>
public sealed class WaveformEnvelope
{
    private readonly long _totalFrames;
    private readonly int _channels;
    private readonly float[] _peaks;
    // A sample split across two AddPcm16 calls is carried over here.
    private readonly byte[] _pending;
    private int _pendingCount;
    private int _channel;

    public WaveformEnvelope(long totalFrames, int channels, int buckets)
    {
        // Zero or negative arguments are raised to 1, which avoids division by zero and empty
        // arrays.
        _totalFrames = Math.Max(1, totalFrames);
        _channels = Math.Max(1, channels);
        _peaks = new float[Math.Max(1, buckets)];
        _pending = new byte[2];
    }

    public long FramesRead { get; private set; }

    public float[] Peaks => _peaks;

    public void AddPcm16(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            short sample;
            // An odd byte left at the end of a chunk is stored and joined with the first byte of
            // the next chunk.
            if (_pendingCount == 1 || data.Length == 1)
            {
                _pending[_pendingCount++] = data[0];
                data = data[1..];
                if (_pendingCount < 2) continue;
                sample = BinaryPrimitives.ReadInt16LittleEndian(_pending);
                _pendingCount = 0;
            }
            else
            {
                sample = BinaryPrimitives.ReadInt16LittleEndian(data);
                data = data[2..];
            }

            // Frames past the announced length fall into the last bucket.
            var bucket = (int)Math.Min(_peaks.Length - 1, FramesRead * _peaks.Length / _totalFrames);
            // The int cast keeps Math.Abs from overflowing on -32768, which then gives exactly
            // 1.0.
            var value = Math.Abs((int)sample) / 32768f;
            if (value > _peaks[bucket]) _peaks[bucket] = value;

            if (++_channel == _channels)
            {
                _channel = 0;
                FramesRead++;
            }
        }
    }
}
