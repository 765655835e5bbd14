/*
 * Frames messages on a stream. Each frame is a 4-byte big-endian length, then one kind byte, then
 * the payload, and the length counts the kind byte plus the payload. The write methods check size
 * limits before any byte reaches the stream. Frames up to a threshold are copied into one rented
 * ArrayPool buffer and sent with a single write; larger ones are sent as separate writes. Every
 * write method that sends anything flushes before it returns. ReadFrameAsync reads and checks the
 * header, then fills a new payload array through ReadRemainderAsync. DeserializeJson turns a JSON
 * frame back into an object with the same serializer options the writers use.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

public sealed class LengthPrefixedMessageProtocol
{
    /// <summary>
    /// Only the kind byte and the payload are counted in the prefix value, never these four prefix
    /// bytes.
    /// </summary>
    private const int PrefixLength = 4;
    private const int KindLength = 1;
    /// <summary>
    /// JSON payload ceiling, checked on both write and read. WriteJsonAndImageAsync also uses it as
    /// its coalescing threshold.
    /// </summary>
    private const int MaxJsonBytes = 1024 * 1024;
    private const int JsonBatchCoalescingLimitBytes = 512 * 1024;
    private const int FrameCoalescingLimitBytes = 256 * 1024;
    /// <summary>
    /// Upper bound on the prefix value (kind byte plus payload). The 4-byte prefix itself is not
    /// counted.
    /// </summary>
    private readonly int _maxFrameBytes;
    private readonly JsonSerializerOptions _jsonOptions;

    public LengthPrefixedMessageProtocol(int maxFrameBytes = 32 * 1024 * 1024)
    {
        // The ceiling must be at least 1024 bytes. The default is 32 MiB.
        if (maxFrameBytes < 1024) throw new ArgumentOutOfRangeException(nameof(maxFrameBytes));
        _maxFrameBytes = maxFrameBytes;
        // Web defaults give camelCase names and case-insensitive reads. WhenWritingDefault leaves
        // out properties that hold default values, and the converter writes enums as strings.
        // DeserializeJson reads with these same options.
        _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };
        _jsonOptions.Converters.Add(new JsonStringEnumConverter());
    }

    public async ValueTask WriteJsonAsync<T>(Stream stream, T message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The JSON limit is checked here. The frame limit is then checked in WriteFrameAsync.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, _jsonOptions);
        if (bytes.Length > MaxJsonBytes)
        {
            throw new RemoteProtocolException("JSON message exceeds the protocol limit.");
        }

        await WriteFrameAsync(stream, WirePayloadKind.Json, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes several JSON messages behind one stream flush. Remote support sends small, frequent
    /// control frames during pointer drags; batching keeps that path to one transport write.
    /// </summary>
    public async ValueTask WriteJsonBatchAsync<T>(
        Stream stream,
        IReadOnlyList<T> messages,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(messages);
        // An empty batch writes nothing and does not flush.
        if (messages.Count == 0)
        {
            return;
        }

        if (messages.Count == 1)
        {
            await WriteJsonAsync(stream, messages[0], cancellationToken).ConfigureAwait(false);
            return;
        }

        // Every message is serialized and checked before anything is written, so a null or
        // oversized message throws with no partial batch on the stream.
        var payloads = new byte[messages.Count][];
        var combinedLength = 0;
        for (var index = 0; index < messages.Count; index++)
        {
            var message = messages[index];
            ArgumentNullException.ThrowIfNull(message);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message, _jsonOptions);
            if (bytes.Length > MaxJsonBytes)
            {
                throw new RemoteProtocolException("JSON message exceeds the protocol limit.");
            }
            if (checked(bytes.Length + KindLength) > _maxFrameBytes)
            {
                throw new RemoteProtocolException("Frame exceeds the configured protocol limit.");
            }

            payloads[index] = bytes;
            // Each frame adds 5 header bytes. For example, three 100-byte messages give 3 × (4 + 1
            // + 100) = 315 bytes.
            combinedLength = checked(combinedLength + PrefixLength + KindLength + bytes.Length);
        }

        // Moderate batches can be coalesced in a pooled buffer to reduce syscalls. Very large JSON
        // batches are better written frame-by-frame rather than retained in a process-lifetime pool.
        if (combinedLength <= JsonBatchCoalescingLimitBytes)
        {
            // Rent may return a larger array, so only the first combinedLength bytes are sent.
            var combined = ArrayPool<byte>.Shared.Rent(combinedLength);
            try
            {
                var offset = 0;
                foreach (var payload in payloads)
                {
                    // The prefix holds the payload length plus the kind byte, so a 100-byte
                    // message writes 101.
                    BinaryPrimitives.WriteInt32BigEndian(combined.AsSpan(offset, PrefixLength), payload.Length + KindLength);
                    combined[offset + PrefixLength] = (byte)WirePayloadKind.Json;
                    offset += PrefixLength + KindLength;
                    payload.AsSpan().CopyTo(combined.AsSpan(offset, payload.Length));
                    offset += payload.Length;
                }

                await stream.WriteAsync(combined.AsMemory(0, combinedLength), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The array is cleared because it holds only JSON frames.
                ArrayPool<byte>.Shared.Return(combined, clearArray: true);
            }

            // One flush covers the whole batch.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // WriteFrameAsync flushes after each call, so on this path every frame is written and
        // flushed on its own.
        foreach (var payload in payloads)
        {
            await WriteFrameAsync(stream, WirePayloadKind.Json, payload, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The format is first passed through ToWirePayloadKind, which accepts only the image and video
    /// kinds.
    /// </summary>
    public ValueTask WriteImageAsync(
        Stream stream,
        WirePayloadKind imageFormat,
        ReadOnlyMemory<byte> imageBytes,
        CancellationToken cancellationToken = default)
        => WriteFrameAsync(stream, ToWirePayloadKind(imageFormat), imageBytes, cancellationToken);

    /// <summary>
    /// Coalesces ordinary JSON telemetry with its companion image frame. Larger combinations
    /// retain their independent frame boundaries to avoid copying them through a pooled buffer.
    /// </summary>
    public async ValueTask WriteJsonAndImageAsync<T>(
        Stream stream,
        T message,
        WirePayloadKind imageFormat,
        ReadOnlyMemory<byte> imageBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(message);
        // The format is checked before serialization, so a bad kind throws before any work is
        // done.
        var imageKind = ToWirePayloadKind(imageFormat);

        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(message, _jsonOptions);
        if (jsonBytes.Length > MaxJsonBytes)
        {
            throw new RemoteProtocolException("JSON message exceeds the protocol limit.");
        }

        var framedJsonLength = checked(jsonBytes.Length + KindLength);
        var framedImageLength = checked(imageBytes.Length + KindLength);
        // Both frames are checked before either is written, so a failure never leaves a JSON frame
        // on the stream without its image.
        if (framedJsonLength > _maxFrameBytes || framedImageLength > _maxFrameBytes)
        {
            throw new RemoteProtocolException("Frame exceeds the configured protocol limit.");
        }

        // Both headers are counted. For example, 2,000 JSON bytes plus a 50,000-byte image give 5
        // + 2,000 + 5 + 50,000 = 57,010. That is within MaxJsonBytes, so the two frames go out in
        // one write.
        var combinedLength = checked(PrefixLength + KindLength + jsonBytes.Length + PrefixLength + KindLength + imageBytes.Length);
        if (combinedLength <= MaxJsonBytes)
        {
            // JSON telemetry and the following screenshot/control image are normally sent back to
            // back. Combining the two exact frames preserves the existing wire contract while
            // avoiding two stream writes on every captured frame.
            var combined = ArrayPool<byte>.Shared.Rent(combinedLength);
            try
            {
                var offset = 0;
                BinaryPrimitives.WriteInt32BigEndian(combined.AsSpan(offset, PrefixLength), framedJsonLength);
                combined[offset + PrefixLength] = (byte)WirePayloadKind.Json;
                offset += PrefixLength + KindLength;
                jsonBytes.AsSpan().CopyTo(combined.AsSpan(offset, jsonBytes.Length));
                offset += jsonBytes.Length;

                BinaryPrimitives.WriteInt32BigEndian(combined.AsSpan(offset, PrefixLength), framedImageLength);
                combined[offset + PrefixLength] = (byte)imageKind;
                offset += PrefixLength + KindLength;
                // The offset is not advanced here because the image ends the combined buffer at
                // exactly combinedLength.
                imageBytes.Span.CopyTo(combined.AsSpan(offset, imageBytes.Length));

                await stream.WriteAsync(combined.AsMemory(0, combinedLength), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(combined);
            }

            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Large combinations are written as independent frames.
        await WriteFrameAsync(stream, WirePayloadKind.Json, jsonBytes, cancellationToken).ConfigureAwait(false);
        // JSON is written before the image, the same order as the coalesced path. Each
        // WriteFrameAsync call flushes separately.
        await WriteFrameAsync(stream, imageKind, imageBytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the value unchanged but acts as an allow-list. Json and any other kind throw.
    /// </summary>
    private static WirePayloadKind ToWirePayloadKind(WirePayloadKind imageFormat)
        => imageFormat switch
        {
            WirePayloadKind.PngImage => WirePayloadKind.PngImage,
            WirePayloadKind.JpegImage => WirePayloadKind.JpegImage,
            WirePayloadKind.DeflateBgr24Tiles => WirePayloadKind.DeflateBgr24Tiles,
            WirePayloadKind.JpegTiles => WirePayloadKind.JpegTiles,
            WirePayloadKind.H264AccessUnit => WirePayloadKind.H264AccessUnit,
            _ => throw new ArgumentOutOfRangeException(nameof(imageFormat))
        };

    public async ValueTask WriteFrameAsync(
        Stream stream,
        WirePayloadKind kind,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Stops integers cast to the enum that match no named kind from being written as a kind
        // byte.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // This is the value written into the prefix. A 10-byte payload gives 11, for a 15-byte
        // frame.
        var contentLength = checked(payload.Length + KindLength);
        if (contentLength > _maxFrameBytes)
        {
            throw new RemoteProtocolException("Frame exceeds the configured protocol limit.");
        }

        var framedLength = checked(PrefixLength + KindLength + payload.Length);
        const int frameHeaderLength = PrefixLength + KindLength;
        // Payloads up to 256 KiB are copied behind the header for one write. Larger ones are
        // written as a separate header and payload, with no copy.
        if (payload.Length <= FrameCoalescingLimitBytes)
        {
            var combined = ArrayPool<byte>.Shared.Rent(frameHeaderLength + payload.Length);
            try
            {
                BinaryPrimitives.WriteInt32BigEndian(combined.AsSpan(0, PrefixLength), contentLength);
                combined[PrefixLength] = (byte)kind;
                payload.Span.CopyTo(combined.AsSpan(frameHeaderLength, payload.Length));
                await stream.WriteAsync(combined.AsMemory(0, framedLength), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // JSON payloads can contain sensitive clipboard/terminal text and their rented arrays
                // are temporary. Clearing them immediately reduces lifetime without measurably
                // affecting either the common or large-payload paths.
                ArrayPool<byte>.Shared.Return(combined, clearArray: kind == WirePayloadKind.Json);
            }
        }
        else
        {
            // A small heap array, because on this path the header is sent separately from the
            // caller's payload.
            var header = new byte[frameHeaderLength];
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0, PrefixLength), contentLength);
            header[PrefixLength] = (byte)kind;
            await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        }

        // A single flush follows either path, so the whole frame has been handed to the stream
        // when this returns.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<WireFrame?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // A 5-byte scratch area for the length prefix and the kind byte.
        var prefix = ArrayPool<byte>.Shared.Rent(PrefixLength + KindLength);
        int framedLength;
        WirePayloadKind kind;
        try
        {
            // One read may return anywhere from 1 to 5 bytes, so the branches below fill in
            // whatever is still missing.
            var firstRead = await stream.ReadAsync(prefix.AsMemory(0, PrefixLength + KindLength), cancellationToken).ConfigureAwait(false);
            if (firstRead == 0)
            {
                // Null means the stream ended cleanly at a frame boundary. An end part-way through
                // a frame throws in ReadRemainderAsync instead.
                return null;
            }

            if (firstRead < PrefixLength)
            {
                await ReadRemainderAsync(stream, prefix.AsMemory(firstRead, PrefixLength - firstRead), cancellationToken)
                    .ConfigureAwait(false);
            }

            framedLength = BinaryPrimitives.ReadInt32BigEndian(prefix.AsSpan(0, PrefixLength));
            // A prefix of 0 00 00 0B reads as 11. Zero, negative values (high bit set) and values
            // above the ceiling are rejected before the kind byte is read or any payload is
            // allocated.
            if (framedLength < KindLength || framedLength > _maxFrameBytes)
            {
                throw new RemoteProtocolException("Invalid frame length.");
            }

            // This runs both after a short prefix and when the first read stopped exactly after
            // the 4 length bytes.
            if (firstRead < PrefixLength + KindLength)
            {
                await ReadRemainderAsync(stream, prefix.AsMemory(PrefixLength, KindLength), cancellationToken)
                    .ConfigureAwait(false);
            }

            kind = (WirePayloadKind)prefix[PrefixLength];
            // Kind bytes that match no defined kind are rejected before the payload is read.
            if (!Enum.IsDefined(kind))
            {
                throw new RemoteProtocolException("Unknown payload kind.");
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(prefix);
        }

        // The payload may be empty when the prefix is 1. ReadRemainderAsync then returns without
        // reading.
        var payloadLength = framedLength - KindLength;
        // The JSON limit is enforced before allocating, so a JSON frame can never claim more than
        // 1 MiB even under a larger frame ceiling.
        if (kind == WirePayloadKind.Json && payloadLength > MaxJsonBytes)
        {
            throw new RemoteProtocolException("JSON message exceeds the protocol limit.");
        }

        // A fresh array rather than a pooled one, because the returned WireFrame keeps it after
        // this call.
        var payload = new byte[payloadLength];
        await ReadRemainderAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        return new WireFrame(kind, payload);
    }

    public T DeserializeJson<T>(WireFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Kind != WirePayloadKind.Json)
        {
            throw new RemoteProtocolException("Expected a JSON frame.");
        }

        try
        {
            // A null result, such as the JSON literal null deserialized into a reference type, is
            // reported as an empty payload.
            return JsonSerializer.Deserialize<T>(frame.Payload, _jsonOptions)
                   ?? throw new RemoteProtocolException("JSON payload was empty.");
        }
        catch (JsonException exception)
        {
            // Serializer errors are rethrown as RemoteProtocolException, so callers deal with a
            // single protocol error type.
            throw new RemoteProtocolException("Invalid JSON payload: " + exception.Message);
        }
    }

    private static async ValueTask ReadRemainderAsync(
        Stream stream,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        var totalRead = 0;
        // Stream reads may return fewer bytes than asked, so this loops until the slice is full. A
        // zero-length destination returns at once.
        while (totalRead < destination.Length)
        {
            var read = await stream.ReadAsync(destination[totalRead..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                // A zero-byte read means end of stream. Here that happens inside a frame, so it is
                // an error rather than the clean end reported by ReadFrameAsync.
                throw new EndOfStreamException("The remote endpoint closed a partial frame.");
            }

            totalRead += read;
        }
    }
}

/// <summary>
/// Carries the exception passed to the constructor, exposed through Error.
/// </summary>
public sealed class InputSenderFailedEventArgs(Exception error) : EventArgs
{
    public Exception Error { get; } = error;
}
