// Stands in for Mono.Linker's Tracer: records why each item is kept as a dependency graph, written as <dependencies> XML.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Mono.Cecil;

namespace Mono.Linker
{
    public class Tracer
    {
        readonly LinkContext _context;
        readonly Stack<object> _stack = new Stack<object>();
        List<(object, object)> _edges;
        HashSet<(object, object)> _seen;
        HashSet<object> _reached;
        bool _dirty;

        public Tracer(LinkContext context)
        {
            _context = context;
        }

        // Relative to the output directory; an absolute path is used as is. A name ending in .gz is gzipped.
        public string DependenciesFileName { get; set; } = "linker-dependencies.xml.gz";

        public void Start()
        {
            if (_edges != null)
                return;
            _edges = new List<(object, object)>();
            _seen = new HashSet<(object, object)>();
            _reached = new HashSet<object>();
            _dirty = true;
        }

        public void Push(object o, bool addDependency = true)
        {
            if (addDependency)
                AddDependency(o);
            _stack.Push(o);
        }

        public void Pop()
        {
            _stack.Pop();
        }

        // An edge from the item on top of the stack, if any.
        public void AddDependency(object o)
        {
            if (_stack.Count > 0)
                AddDirectDependency(_stack.Peek(), o);
        }

        public void AddDirectDependency(object from, object to)
        {
            if (_edges == null)
                return;
            // Reduced tracing keeps only the first reason each item was reached.
            if (_context.EnableReducedTracing && !_reached.Add(to))
                return;
            var edge = (from, to);
            if (!_seen.Add(edge))
                return;
            _edges.Add(edge);
            _dirty = true;
        }

        // Writes everything recorded so far; calling it again only rewrites the file if new edges came in.
        public void Finish()
        {
            if (_edges == null || !_dirty)
                return;
            var path = Path.Combine(_context.OutputDirectory ?? "", DependenciesFileName);
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            using (var file = File.Create(path))
            using (var stream = path.EndsWith(".gz") ? new GZipStream(file, CompressionMode.Compress) : (Stream)file)
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("dependencies");
                writer.WriteAttributeString("version", "1.1");
                var names = new Dictionary<object, string>();
                foreach (var edge in _edges)
                {
                    writer.WriteStartElement("edge");
                    writer.WriteAttributeString("b", NodeName(edge.Item1, names));
                    writer.WriteAttributeString("e", NodeName(edge.Item2, names));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            _dirty = false;
        }

        static string NodeName(object o, Dictionary<object, string> names)
        {
            if (o == null)
                return "null";
            if (names.TryGetValue(o, out var name))
                return name;
            if (o is CustomAttribute attribute)
                name = "CustomAttribute:" + attribute.AttributeType.FullName;
            else if (o is IMetadataTokenProvider provider)
                name = provider.GetType().Name.Replace("Definition", "") + ":" + provider;
            else
                name = o.ToString();
            return names[o] = name;
        }
    }
}
