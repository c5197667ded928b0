// Stands in for NiceIO: NPath, a path compared by value, with the file operations AlreTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public sealed class NPath : IEquatable<NPath>
    {
        static readonly char Sep = Path.DirectorySeparatorChar;
        readonly string _path;

        public NPath(string path)
        {
            // Either separator is accepted; doubled separators and "." vanish, ".." eats the segment before it
            var rooted = path.StartsWith("/") || path.StartsWith("\\");
            var parts = new List<string>();
            foreach (var s in path.Split('/', '\\'))
            {
                if (s.Length == 0 || s == ".")
                    continue;
                if (s == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else
                    parts.Add(s);
            }

            var body = string.Join(Sep.ToString(), parts);
            _path = rooted ? Sep + body : body.Length == 0 ? "." : body;
        }

        public static NPath CurrentDirectory => new NPath(Directory.GetCurrentDirectory());
        public static NPath SystemTemp => new NPath(Path.GetTempPath());

        public static explicit operator NPath(string path) => path == null ? null : new NPath(path);
        public static implicit operator string(NPath path) => path?._path;

        public override string ToString() => _path;
        public bool Equals(NPath other) => !(other is null) && string.Equals(_path, other._path, StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as NPath);
        public override int GetHashCode() => _path.GetHashCode();
        public static bool operator ==(NPath a, NPath b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(NPath a, NPath b) => !(a == b);

        public bool IsRelative => !Path.IsPathRooted(_path);
        public int Depth => _path.Split(Sep).Count(s => s.Length > 0 && s != ".");
        public NPath Parent => new NPath(_path + "/..");
        public string FileName => Path.GetFileName(_path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);
        public string ExtensionWithDot => Path.GetExtension(_path);

        public NPath Combine(params string[] parts) => new NPath(string.Join("/", new[] { _path }.Concat(parts)));
        public NPath Combine(params NPath[] parts) => Combine(parts.Select(p => p._path).ToArray());
        public NPath MakeAbsolute() => IsRelative ? CurrentDirectory.Combine(this) : this;

        public NPath RelativeTo(NPath basePath)
        {
            var mine = MakeAbsolute()._path.Split(Sep);
            var others = basePath.MakeAbsolute()._path.Split(Sep);
            var common = 0;
            while (common < mine.Length && common < others.Length && mine[common] == others[common])
                common++;
            return new NPath(string.Join("/", Enumerable.Repeat("..", others.Length - common).Concat(mine.Skip(common))));
        }

        public bool Exists() => File.Exists(_path) || Directory.Exists(_path);
        public bool FileExists() => File.Exists(_path);
        public NPath[] Files(string filter = "*") => Directory.GetFiles(_path, filter).Select(p => new NPath(p)).ToArray();
        public NPath[] Directories() => Directory.GetDirectories(_path).Select(p => new NPath(p)).ToArray();

        public NPath EnsureDirectoryExists()
        {
            Directory.CreateDirectory(_path);
            return this;
        }

        public NPath EnsureParentDirectoryExists()
        {
            Parent.EnsureDirectoryExists();
            return this;
        }

        public NPath DeleteIfExists()
        {
            if (File.Exists(_path))
                File.Delete(_path);
            else if (Directory.Exists(_path))
                Directory.Delete(_path, true);
            return this;
        }

        // Creates the directory when missing, then empties it
        public NPath DeleteContents()
        {
            EnsureDirectoryExists();
            foreach (var item in Files().Concat(Directories()))
                item.DeleteIfExists();
            return this;
        }

        public string ReadAllText() => File.ReadAllText(_path);

        public void WriteAllText(string contents)
        {
            EnsureParentDirectoryExists();
            File.WriteAllText(_path, contents);
        }

        public void WriteAllLines(string[] lines)
        {
            EnsureParentDirectoryExists();
            File.WriteAllLines(_path, lines);
        }

        // A file is copied over dest (its folders made as needed); a directory is copied recursively to dest
        public NPath Copy(NPath dest)
        {
            if (Directory.Exists(_path))
            {
                dest.EnsureDirectoryExists();
                foreach (var item in Files().Concat(Directories()))
                    item.Copy(dest.Combine(item.FileName));
                return dest;
            }

            dest.EnsureParentDirectoryExists();
            File.Copy(_path, dest._path, true);
            return dest;
        }
    }

    public static class NPathExtensions
    {
        public static NPath ToNPath(this string path) => path == null ? null : new NPath(path);

        public static NPath[] Copy(this IEnumerable<NPath> items, NPath destDir) => items.Select(i => i.Copy(destDir.Combine(i.FileName))).ToArray();
    }
}
