using System.IO;
using System.Security.Cryptography;

namespace RemoteSupport.App.Services;

/// <summary>A file that arrived whole, matched its SHA-256 and was moved to its final name.</summary>
internal sealed record RemoteFileReceiveResult(string TransferId, string SavedPath, string SavedDisplayPath, long TotalBytes);

/// <summary>
/// Receives the supporter's files in ordered chunks. Each transfer is written to a hidden part
/// file in the receive directory, checked against its announced size and SHA-256, and only then
/// renamed to a free name; anything unfinished is deleted.
/// </summary>
internal sealed class RemoteFileReceiver : IDisposable
{
    public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;
    public const int MaxChunkBytes = 1024 * 1024;
    private const int MaxConcurrentTransfers = 8;

    private readonly string _directory;
    private readonly object _gate = new();
    private readonly Dictionary<string, Transfer> _transfers = new(StringComparer.Ordinal);
    private bool _disposed;

    public RemoteFileReceiver(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    public void Start(string? transferId, string? fileName, long? totalBytes, int? totalChunks, string? contentSha256)
    {
        if (string.IsNullOrWhiteSpace(transferId) || transferId.Length > 128)
            throw new RemoteProtocolException("The file transfer id is invalid.");
        if (totalBytes is not (>= 0 and <= MaxFileBytes))
            throw new RemoteProtocolException("The file size is invalid.");
        if (totalChunks is not >= 0 || (long)totalChunks.Value * MaxChunkBytes < totalBytes.Value || (totalBytes.Value > 0) != (totalChunks.Value > 0))
            throw new RemoteProtocolException("The file chunk count is invalid.");
        byte[] expectedHash;
        try
        {
            expectedHash = Convert.FromHexString(contentSha256 ?? string.Empty);
        }
        catch (FormatException)
        {
            throw new RemoteProtocolException("The file hash is invalid.");
        }
        if (expectedHash.Length != SHA256.HashSizeInBytes)
            throw new RemoteProtocolException("The file hash is invalid.");
        string safeName = SanitizeFileName(fileName);

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_transfers.ContainsKey(transferId) || _transfers.Count >= MaxConcurrentTransfers)
                throw new RemoteProtocolException("The file transfer cannot be started.");

            Directory.CreateDirectory(_directory);
            string partPath = Path.Combine(_directory, $".{Guid.NewGuid():N}.part");
            var stream = new FileStream(partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var transfer = new Transfer(transferId, safeName, totalBytes.Value, totalChunks.Value, expectedHash, partPath, stream);
            _transfers.Add(transferId, transfer);
        }
    }

    /// <summary>
    /// Appends one chunk. Returns the saved file after the last chunk, or null while more are due.
    /// Any fault drops the transfer and its part file before it is thrown.
    /// </summary>
    public RemoteFileReceiveResult? AcceptChunk(string? transferId, int? chunkIndex, string? chunkDataBase64)
    {
        Transfer transfer;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (transferId is null || !_transfers.TryGetValue(transferId, out transfer!))
                throw new RemoteProtocolException("The file transfer is unknown.");
        }

        try
        {
            if (chunkIndex != transfer.NextChunk)
                throw new RemoteProtocolException("The file chunk arrived out of order.");
            byte[] data;
            try
            {
                data = Convert.FromBase64String(chunkDataBase64 ?? string.Empty);
            }
            catch (FormatException)
            {
                throw new RemoteProtocolException("The file chunk is not valid Base64.");
            }
            if (data.Length == 0 || data.Length > MaxChunkBytes || transfer.ReceivedBytes + data.Length > transfer.TotalBytes)
                throw new RemoteProtocolException("The file chunk size is invalid.");

            transfer.Stream.Write(data);
            transfer.Hash.AppendData(data);
            transfer.ReceivedBytes += data.Length;
            transfer.NextChunk++;
            return transfer.NextChunk == transfer.TotalChunks ? Complete(transfer) : null;
        }
        catch
        {
            Drop(transfer);
            throw;
        }
    }

    /// <summary>Finishes an announced empty file: with no chunks due, it is complete at once.</summary>
    public RemoteFileReceiveResult? TryCompleteEmpty(string transferId)
    {
        Transfer? transfer;
        lock (_gate)
        {
            if (!_transfers.TryGetValue(transferId, out transfer) || transfer.TotalChunks != 0)
                return null;
        }

        try
        {
            return Complete(transfer);
        }
        catch
        {
            Drop(transfer);
            throw;
        }
    }

    private RemoteFileReceiveResult Complete(Transfer transfer)
    {
        transfer.Stream.Flush();
        transfer.Stream.Dispose();
        byte[] actualHash = transfer.Hash.GetHashAndReset();
        if (transfer.ReceivedBytes != transfer.TotalBytes || !CryptographicOperations.FixedTimeEquals(actualHash, transfer.ExpectedHash))
            throw new RemoteProtocolException("The received file does not match its SHA-256 hash.");

        string savedPath;
        lock (_gate)
        {
            savedPath = ReserveFreePath(transfer.FileName);
            File.Move(transfer.PartPath, savedPath);
            _transfers.Remove(transfer.TransferId);
            transfer.Hash.Dispose();
        }

        string displayPath = Path.Combine(Path.GetFileName(Path.TrimEndingDirectorySeparator(_directory)), Path.GetFileName(savedPath));
        return new RemoteFileReceiveResult(transfer.TransferId, savedPath, displayPath, transfer.TotalBytes);
    }

    /// <summary>"a.txt", then "a (1).txt", "a (2).txt" and so on.</summary>
    private string ReserveFreePath(string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        string candidate = Path.Combine(_directory, fileName);
        for (var index = 1; File.Exists(candidate) || Directory.Exists(candidate); index++)
        {
            candidate = Path.Combine(_directory, $"{stem} ({index}){extension}");
        }
        return candidate;
    }

    /// <summary>Keeps only the last path segment, without characters Windows forbids in names.</summary>
    private static string SanitizeFileName(string? fileName)
    {
        string name = (fileName ?? string.Empty).Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        char[] invalid = [.. Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '|', '?', '*'];
        name = new string(name.Where(c => c >= ' ' && Array.IndexOf(invalid, c) < 0).ToArray()).Trim().TrimEnd('.');
        if (name.Length == 0 || name is "." or "..")
            throw new RemoteProtocolException("The file name is invalid.");
        return name.Length > 200 ? name[..200] : name;
    }

    private void Drop(Transfer transfer)
    {
        lock (_gate)
        {
            _transfers.Remove(transfer.TransferId);
        }
        transfer.Discard();
    }

    public void CancelAll()
    {
        Transfer[] pending;
        lock (_gate)
        {
            pending = [.. _transfers.Values];
            _transfers.Clear();
        }
        foreach (Transfer transfer in pending)
        {
            transfer.Discard();
        }
    }

    public void Dispose()
    {
        CancelAll();
        lock (_gate)
        {
            _disposed = true;
        }
    }

    private sealed class Transfer(string transferId, string fileName, long totalBytes, int totalChunks, byte[] expectedHash, string partPath, FileStream stream)
    {
        public string TransferId { get; } = transferId;
        public string FileName { get; } = fileName;
        public long TotalBytes { get; } = totalBytes;
        public int TotalChunks { get; } = totalChunks;
        public byte[] ExpectedHash { get; } = expectedHash;
        public string PartPath { get; } = partPath;
        public FileStream Stream { get; } = stream;
        public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public long ReceivedBytes { get; set; }
        public int NextChunk { get; set; }

        public void Discard()
        {
            Stream.Dispose();
            Hash.Dispose();
            try
            {
                File.Delete(PartPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
