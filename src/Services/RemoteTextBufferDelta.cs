/*
 * Converts the change between two text snapshots into ReplaceUnicodeText events, each giving a
 * number of text elements to delete and the text to insert after them. Create finds the common
 * leading run of text elements (grapheme clusters from StringInfo) and splits the deletions and
 * the new tail into events bounded by the remote input length limit. The composition helpers
 * splice an in-progress IME string into the committed text, so a caller can tell whether a preview
 * snapshot already accounts for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RemoteSupport.App.Services;

/// <summary>
/// Turns the difference between two text buffer snapshots, including a
/// transient IME composition, into replacement input events.
/// </summary>
internal static class RemoteTextBufferDelta {
    /// <summary>
    /// Both the deletion count and the inserted text length of a single event stay at or below this
    /// limit.
    /// </summary>
    const int MaxReplacementCharacters = WindowsRemoteInputService.MaxTextLength;

    /// <summary>
    /// Returns true when the preview equals the current text, or equals it with the composition
    /// spliced in; an out-of-range composition span yields false rather than an exception.
    /// </summary>
    public static bool IsCoveredByCompositionPreview(
        string currentText,
        int compositionOffset,
        int compositionLength,
        string compositionText,
        string previewSnapshot) {
        ArgumentNullException.ThrowIfNull(currentText);
        ArgumentNullException.ThrowIfNull(compositionText);
        ArgumentNullException.ThrowIfNull(previewSnapshot);

        if (string.Equals(currentText, previewSnapshot, StringComparison.Ordinal))
            return true;
        return TryCreateCompositionSnapshot(
                currentText,
                compositionOffset,
                compositionLength,
                compositionText,
                out var composedText)
            && string.Equals(composedText, previewSnapshot, StringComparison.Ordinal);
    }

    /// <summary>
    /// For example, "abcd" with offset 1, length 2 and composition "XY" yields "aXYd"; on failure
    /// the snapshot is the empty string.
    /// </summary>
    public static bool TryCreateCompositionSnapshot(
        string currentText,
        int compositionOffset,
        int compositionLength,
        string compositionText,
        out string snapshot) {
        ArgumentNullException.ThrowIfNull(currentText);
        ArgumentNullException.ThrowIfNull(compositionText);

        snapshot = string.Empty;
        var currentLength = currentText.Length;
        // The last check compares against the remaining length instead of adding offset and
        // length, so large values cannot overflow.
        if (compositionOffset < 0
            || compositionLength < 0
            || compositionOffset > currentLength
            || compositionLength > currentLength - compositionOffset)
            return false;

        snapshot = string.Concat(
            currentText.AsSpan(0, compositionOffset),
            compositionText,
            currentText.AsSpan(compositionOffset + compositionLength));
        return true;
    }

    public static IReadOnlyList<RemoteInputEvent> Create(string previousText, string currentText) {
        _ = previousText ?? throw new ArgumentNullException(nameof(previousText));
        _ = currentText ?? throw new ArgumentNullException(nameof(currentText));
        if (string.Equals(previousText, currentText, StringComparison.Ordinal))
            return [];

        // Each array holds the UTF-16 start index of every text element, so its length is the
        // element count.
        var previousOffsets = StringInfo.ParseCombiningCharacters(previousText);
        var currentOffsets = StringInfo.ParseCombiningCharacters(currentText);
        var commonElements = CountCommonLeadingElements(
            previousText,
            previousOffsets,
            currentText,
            currentOffsets);
        // Deletions count text elements, not chars: "cafe" plus a combining accent to "caf" shares
        // 3 of 4 elements and yields one backspace with no inserted text.
        var backspaceCount = previousOffsets.Length - commonElements;
        // When every current element is shared, the replacement start falls at the end and nothing
        // is inserted.
        var replacementStart = commonElements == currentOffsets.Length
            ? currentText.Length
            : currentOffsets[commonElements];
        var replacementText = currentText[replacementStart..];

        var events = new List<RemoteInputEvent>();
        // Deletions beyond the limit go out first as delete-only events; exactly twice the limit
        // gives one delete-only event followed by the combined one.
        while (backspaceCount > MaxReplacementCharacters) {
            events.Add(RemoteInputEvent.ReplaceUnicodeText(MaxReplacementCharacters, string.Empty));
            backspaceCount -= MaxReplacementCharacters;
        }

        var replacementOffset = 0;
        // The first event pairs the remaining deletions with the first chunk, so "abc" to "abcd"
        // becomes the single event (0, "d").
        if (backspaceCount > 0 || replacementText.Length > 0) {
            var chunk = TakeValidUnicodeChunk(replacementText, replacementOffset);
            events.Add(RemoteInputEvent.ReplaceUnicodeText(backspaceCount, chunk));
            replacementOffset += chunk.Length;
        }
        while (replacementOffset < replacementText.Length) {
            var chunk = TakeValidUnicodeChunk(replacementText, replacementOffset);
            // Subsequent chunks only append; the first event carries the deletions.
            events.Add(RemoteInputEvent.ReplaceUnicodeText(0, chunk));
            replacementOffset += chunk.Length;
        }
        return events;
    }

    /// <summary>
    /// Compares element by element by their exact UTF-16 content, where each element ends at the
    /// next start or at the end of the text, and stops at the first mismatch.
    /// </summary>
    static int CountCommonLeadingElements(
        string previousText,
        int[] previousOffsets,
        string currentText,
        int[] currentOffsets) {
        var maximum = Math.Min(previousOffsets.Length, currentOffsets.Length);
        var count = 0;
        while (count < maximum) {
            var previousStart = previousOffsets[count];
            var previousEnd = count + 1 < previousOffsets.Length
                ? previousOffsets[count + 1]
                : previousText.Length;
            var currentStart = currentOffsets[count];
            var currentEnd = count + 1 < currentOffsets.Length
                ? currentOffsets[count + 1]
                : currentText.Length;
            if (!previousText.AsSpan(previousStart, previousEnd - previousStart)
                .SequenceEqual(currentText.AsSpan(currentStart, currentEnd - currentStart))) {
                break;
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// Bounds the payload of a single event while refusing to split a UTF-16
    /// surrogate pair.
    /// </summary>
    static string TakeValidUnicodeChunk(string text, int offset) {
        // This also covers an empty replacement text, so a delete-only event carries an empty
        // string.
        if (offset >= text.Length)
            return string.Empty;
        var remaining = text.Length - offset;
        var count = Math.Min(MaxReplacementCharacters, remaining);
        // If the chunk would end on a high surrogate while more text follows, it is shortened by
        // one so the pair starts the next chunk intact.
        if (offset + count < text.Length && char.IsHighSurrogate(text[offset + count - 1]))
            count--;
        return text.Substring(offset, count);
    }
}
