using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Security;

namespace PriviRen.RC.Transfer
{
    // File system access for the walks. Enumeration never surfaces a
    // provider exception: an unreadable folder becomes an unreadable-folder
    // entry whose reason is FileWalker.Describe(ex).
    internal class PortableFileSystem : IFileSystemAdapter
    {
        public static readonly PortableFileSystem Instance = new PortableFileSystem();

        private readonly record struct Listed(string FullPath, string Name, long Size, bool IsFolder);

        public virtual bool IsFile(string path)
        {
            try { return File.Exists(path); }
            catch { return false; }
        }

        public virtual bool IsDirectory(string path)
        {
            try { return Directory.Exists(path); }
            catch { return false; }
        }

        public virtual IEnumerable<WalkItem> Enumerate(string root, bool followLinks)
        {
            // IgnoreInaccessible=false: a folder we cannot read surfaces as
            // one unreadable-folder entry rather than vanishing.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = false,
                AttributesToSkip = followLinks ? 0 : FileAttributes.ReparsePoint,
                ReturnSpecialDirectories = false
            };

            // Explicit queue, one folder listing live at a time.
            var pending = new Queue<string>();
            pending.Enqueue(root);

            while (pending.Count > 0)
            {
                string folder = pending.Dequeue();
                string? refused = null;
                IEnumerator<Listed>? it = null;
                try
                {
                    it = new FileSystemEnumerable<Listed>(folder, static (ref FileSystemEntry e) => new Listed(
                            e.ToFullPath(), e.FileName.ToString(), e.Length, e.IsDirectory), options
                    ).GetEnumerator();
                }
                catch (Exception ex) when (IsRefusal(ex))
                {
                    refused = FileWalker.Describe(ex);
                }

                if (it != null)
                using (it)
                {
                    while (true)
                    {
                        Listed e;
                        try
                        {
                            if (!it.MoveNext()) break;
                            e = it.Current;
                        }
                        catch (Exception ex) when (IsRefusal(ex))
                        {
                            refused = FileWalker.Describe(ex);
                            break;
                        }
                        if (e.IsFolder)
                            pending.Enqueue(e.FullPath);
                        else
                            yield return WalkItem.ForFile(e.FullPath, e.Name, e.Size);
                    }
                }

                if (refused != null)
                    yield return WalkItem.ForUnreadableFolder(folder, refused);
            }
        }

        private static bool IsRefusal(Exception ex) =>
            ex is UnauthorizedAccessException or IOException or SecurityException;

        public virtual bool TryStat(string fullPath, out string name, out long size)
        {
            name = "";
            size = 0;
            try
            {
                var fi = new FileInfo(fullPath);
                name = fi.Name;
                size = fi.Length;
                return true;
            }
            catch { return false; }   // permission / locked / vanished mid-walk
        }

        // Non-empty top segment for a rooted target; a path that has no usable
        // leaf (filesystem root, drive root) becomes the sanitized path.
        public virtual string RootLabel(string root)
        {
            string trimmed = (root ?? "").TrimEnd('/', '\\');
            if (trimmed.Length == 0) return "root";

            string leaf;
            try { leaf = Path.GetFileName(trimmed) ?? ""; }
            catch { leaf = ""; }

            if (leaf.Length == 0 || leaf.Contains(':') || leaf == "." || leaf == "..")
            {
                leaf = trimmed.Replace(':', '_').Replace('\\', '_').Replace('/', '_').Trim('_');
                if (leaf.Length == 0) leaf = "root";
            }
            return leaf;
        }

        // Forward-slash, relative to root, prefixed with the label.
        public virtual string? MakeRelative(string root, string fullPath, string label)
        {
            string rel;
            try { rel = Path.GetRelativePath(root, fullPath); }
            catch { return null; }

            rel = rel.Replace('\\', '/').TrimStart('/');
            if (rel.Length == 0) return null;
            if (Path.IsPathRooted(rel) || rel.Contains(':')) return null;
            foreach (string seg in rel.Split('/'))
                if (seg == "..") return null;

            return string.IsNullOrEmpty(label) ? rel : label + "/" + rel;
        }

        private static readonly string[] JunkNames = { ".DS_Store", "Thumbs.db", "ehthumbs.db", "desktop.ini" };
        private const string AppleDoublePrefix = "._";

        public virtual bool IsPlatformJunk(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            if (fileName.StartsWith(AppleDoublePrefix, StringComparison.Ordinal)) return true;
            foreach (string j in JunkNames)
                if (string.Equals(fileName, j, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
