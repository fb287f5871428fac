// Compat: .NET Framework has no System.IO.Enumeration. These stand for the .NET types of the
// same names, with the members this code calls, over DirectoryInfo's own enumeration.
namespace System.IO.Enumeration;

/// <summary>One entry of a folder listing, as <see cref="FileSystemEnumerable{TResult}"/> hands it
/// to its transform.</summary>
internal ref struct FileSystemEntry
{
    private readonly FileSystemInfo _info;

    internal FileSystemEntry(FileSystemInfo info) => _info = info;

    /// <summary>The entry's name, without its folder.</summary>
    public ReadOnlySpan<char> FileName => _info.Name.AsSpan();

    /// <summary>The file's length in bytes; 0 for a folder.</summary>
    public long Length => _info is FileInfo f ? f.Length : 0;

    /// <summary>True for a folder.</summary>
    public bool IsDirectory => (_info.Attributes & FileAttributes.Directory) != 0;

    /// <summary>The entry's full path.</summary>
    public string ToFullPath() => _info.FullName;
}

/// <summary>A folder listing that maps each entry through a transform.</summary>
internal class FileSystemEnumerable<TResult> : IEnumerable<TResult>
{
    /// <summary>Maps one entry to a result.</summary>
    public delegate TResult FindTransform(ref FileSystemEntry entry);

    private readonly string _directory;
    private readonly FindTransform _transform;
    private readonly EnumerationOptions _options;

    public FileSystemEnumerable(string directory, FindTransform transform, EnumerationOptions? options = null)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _transform = transform ?? throw new ArgumentNullException(nameof(transform));
        _options = options ?? new EnumerationOptions();
        // As on .NET, a folder that can't be opened fails here, when the listing is created.
        if (!Directory.Exists(_directory)) throw new DirectoryNotFoundException("Could not find a part of the path '" + _directory + "'.");
    }

    public IEnumerator<TResult> GetEnumerator()
    {
        foreach (FileSystemInfo info in new DirectoryInfo(_directory).EnumerateFileSystemInfos("*", _options))
        {
            var entry = new FileSystemEntry(info);
            yield return _transform(ref entry);
        }
    }

    Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
