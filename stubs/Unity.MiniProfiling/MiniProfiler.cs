// Stands in for Unity.MiniProfiling: timed sections written as a JSON list when a capture ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Unity.MiniProfiling
{
    public static class MiniProfiler
    {
        sealed class Record
        {
            public string Name;
            public double Start, Duration;
            public int Thread, Nesting;
        }

        sealed class Scope : IDisposable
        {
            Action _onDispose;

            public Scope(Action onDispose)
            {
                _onDispose = onDispose;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _onDispose, null)?.Invoke();
            }
        }

        static readonly object _lock = new object();
        static List<Record> _records;
        static Stopwatch _clock;
        [ThreadStatic] static int _nesting;

        public static IDisposable Capture(string outputPath, string name)
        {
            if (outputPath == null)
                return new Scope(null);

            lock (_lock)
            {
                _records = new List<Record>();
                _clock = Stopwatch.StartNew();
            }

            var top = Section(name);
            return new Scope(() =>
            {
                top.Dispose();
                List<Record> records;
                lock (_lock)
                {
                    records = _records;
                    _records = null;
                }
                Write(outputPath, records);
            });
        }

        public static IDisposable Section(string name)
        {
            Stopwatch clock;
            lock (_lock)
            {
                if (_records == null)
                    return new Scope(null);
                clock = _clock;
            }

            var record = new Record { Name = name, Start = clock.Elapsed.TotalMilliseconds, Thread = Thread.CurrentThread.ManagedThreadId, Nesting = _nesting++ };
            return new Scope(() =>
            {
                _nesting--;
                record.Duration = clock.Elapsed.TotalMilliseconds - record.Start;
                lock (_lock)
                    _records?.Add(record);
            });
        }

        static void Write(string outputPath, List<Record> records)
        {
            var json = new StringBuilder("[\n");
            json.Append(string.Join(",\n", records.OrderBy(r => r.Start).Select(r => string.Format(CultureInfo.InvariantCulture,
                "  {{\"name\":\"{0}\",\"start\":{1:0.###},\"duration\":{2:0.###},\"thread\":{3},\"nesting\":{4}}}",
                Escape(r.Name), r.Start, r.Duration, r.Thread, r.Nesting))));
            json.Append("\n]\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));
            File.WriteAllText(outputPath, json.ToString());
        }

        static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s ?? "")
                sb.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? $"\\u{(int)c:x4}" : c.ToString());
            return sb.ToString();
        }
    }
}
