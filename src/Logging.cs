/*
 * Writes timestamped report lines to a per-day log file, one file per date derived from BaseFile,
 * with file writes done on the shared TraceDispatcher thread. AddReport only queues a closure, and
 * that closure appends to _reportList and drains the list, reopening the dated file through
 * CreateLogName whenever a report's date differs from the open one. The BaseFile setter, the
 * draining closure and Dispose all lock _reportList, so the stream and named mutex are never
 * swapped or closed during a write. A named mutex per dated path makes every Logging instance
 * writing the same path wait for one another before each line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;

namespace ZensaRia {
    public class Logging : IDisposable {
        #region Public members
        /// <summary>
        /// Obtained with one added reference; Dispose hands that reference back, and the last one
        /// stops the shared thread.
        /// </summary>
        private TraceDispatcher _dispatcher = null;

        public Logging() {
            _dispatcher = TraceDispatcher.GetInstanceAddRef();
        }

        ~Logging() {
            Dispose(false);
        }

        /// <summary>
        /// The stored name never ends in a date, because one is removed on set; the dated file name
        /// is rebuilt from it by CreateLogName.
        /// </summary>
        public string BaseFile {
            get { return baseFile; }
            set {
                value = ExcludeDate(value);
                // Taken so that the dispatcher thread never writes to a stream closed here.
                lock ( _reportList ) {
                    if ( baseFile != value ) {
                        // A different base name closes the open stream and mutex, so the next
                        // write opens the new file.
                        Clear();
                    }
                    baseFile = value;
                    // Passing noException as false lets a failure to open the file throw to the
                    // caller here, while the background writer passes true and just keeps its
                    // reports.
                    if ( Enable ) CreateLogName(DateTime.Now.Date, false);
                }
            }
        }

        /// <summary>
        /// Strips a trailing run of two to four digits, one character, one or two digits, one
        /// character and one or two digits, plus an optional character before it, from the name
        /// without extension. For example trace_1234_5_6.log becomes trace.log. Null or empty input
        /// gives an empty string.
        /// </summary>
        private string ExcludeDate(string path) {
            if ( string.IsNullOrEmpty(path) ) return string.Empty;
            string pattern = @"(_|.)?(\d{2,4})(_|.){1}(\d{1,2})(_|.){1}(\d{1,2})$"; //on the end
            return Path.Combine(Path.GetDirectoryName(path), Regex.Replace(Path.GetFileNameWithoutExtension(path), pattern, "") + Path.GetExtension(path));
        }

        public bool Enable {
            get { return _enable; }
            set { _enable = value; }
        }

        public bool StripTags {
            get { return _stripTags; }
            set { _stripTags = value; }
        }

        public bool TraceSource {
            get { return _traceSource; }
            set { _traceSource = value; }
        }

        /// <summary>
        /// Returns true when a stream and mutex for the date of now are open, reopening them only
        /// when the date changed or either is missing. The file name is the base name, an
        /// underscore, the date as yyyy_MM_dd, then the base extension. With noException true a
        /// failure returns false, otherwise it rethrows; either way everything is cleared first.
        /// </summary>
        private bool CreateLogName(DateTime now, bool noException) {
            if ( string.IsNullOrEmpty(baseFile) ) {
                Clear();
                return false;
            }

            if ( (this.currDate != now.Date) || (string.IsNullOrEmpty(logPath)) || (fileLock == null) ) {
                Clear();
                try {
                    this.currDate = now.Date;
                    this.logPath = Path.Combine(Path.GetDirectoryName(BaseFile), Path.GetFileNameWithoutExtension(BaseFile) + now.ToString("_" + dateFormat) + Path.GetExtension(BaseFile));
                    if ( fileLock != null ) fileLock.Dispose();
                    // The mutex name is the log path with colons removed and directory separators
                    // turned into underscores, so every instance logging to the same path gets the
                    // same mutex.
                    this.fileLock = new Mutex(false, this.logPath.Replace(":", "").Replace(Path.DirectorySeparatorChar, '_'));
                    // ReadWrite sharing lets other writers and readers keep the same file open at
                    // once.
                    this.logStream = new FileStream(this.logPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
                catch {
                    Clear();
                    if ( !noException ) throw;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resets logPath so the next CreateLogName call reopens even when the date has not
        /// changed.
        /// </summary>
        private void Clear() {
            logPath = string.Empty;
            if ( fileLock != null ) fileLock.Dispose();
            fileLock = null;
            if ( logStream != null ) {
                logStream.Flush();
                logStream.Close();
            }
            logStream = null;
        }

        /// <summary>
        /// Does nothing when disabled or when BaseFile is empty; otherwise the write happens later
        /// on the dispatcher thread, in call order.
        /// </summary>
        public void AddReport(System.DateTime time, string source, string report) {
            if ( !Enable ) return;
            if ( string.IsNullOrEmpty(BaseFile) ) return;
            // Runs on the dispatcher thread with the values passed through the object array below.
            TraceAction c = delegate(DateTime t, string s, string r) {
                lock ( _reportList ) {
                    _reportList.Add(new Report(t, s, r));

                    int sleepTime = 0;
                    while ( _reportList.Count > 0 ) {
                        // Stops draining once Dispose has run.
                        if ( disposed ) return;
                        // No wait on the first pass.
                        Thread.Sleep(sleepTime);
                        sleepTime = 100;
                        // Each report goes to the file of its own date. If the file cannot be
                        // opened, the pending reports stay in the list for the next call.
                        if ( !CreateLogName(_reportList[0]._time, true) ) return;
                        // Waits for every other holder of this path's mutex, so lines from
                        // different writers never interleave.
                        fileLock.WaitOne();
                        try {
                            Report rep = _reportList[0];
                            // Others may have appended since the last write, so the position is
                            // moved to the current end first.
                            logStream.Position = logStream.Length;
                            // Disposing this writer would also close logStream, so it is only
                            // flushed.
                            StreamWriter sw = new StreamWriter(logStream);
                            sw.WriteLine(rep.ToString(StripTags, TraceSource));
                            sw.Flush();
                            _reportList.RemoveAt(0);
                        }
                        catch {
                            // A failed report stays at index 0 for the next call.
                            return;
                        }
                        finally {
                            fileLock.ReleaseMutex();
                        }
                    }
                }
            };
            _dispatcher.BeginInvoke(c,
                                    new object[] { time, source, report });
        }
        #endregion

        #region Private members
        delegate void TraceAction(DateTime time, string source, string report);

        class Report {
            /// <summary>
            /// Removes anything from a less-than sign to the next greater-than sign with no
            /// less-than sign between, so &lt;b&gt;Hi&lt;/b&gt; becomes Hi.
            /// </summary>
            const string tagsPattern = "<[^<]+?>";
            readonly string _source;
            public readonly DateTime _time;
            readonly string _report;

            private string DoStripTags(bool stripTags) {
                if ( stripTags ) {
                    return Regex.Replace(_report, tagsPattern, "");
                }
                return _report;
            }

            public Report(DateTime time, string source, string report) {
                _time = time;
                _source = source;
                _report = report;
            }

            /// <summary>
            /// Builds date|time|source|text, dropping the source field when traceSource is false.
            /// </summary>
            public string ToString(bool stripTags, bool traceSource) {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}|{1}|", _time.ToString(dateFormat), _time.ToString(timeFormat));
                if ( traceSource ) {
                    sb.AppendFormat("{0}|", _source);
                }
                sb.Append(DoStripTags(stripTags));
                return sb.ToString();
            }
        }


        /// <summary>
        /// Used both in the file name suffix and as the first field of each line.
        /// </summary>
        const string dateFormat = "yyyy_MM_dd";
        const string timeFormat = "HH:mm:ss.ff";

        string baseFile = string.Empty;
        bool _stripTags = true;
        bool _traceSource = true;

        DateTime currDate = DateTime.Now.Date;
        string logPath = string.Empty;
        Mutex fileLock;
        FileStream logStream;

        List<Report> _reportList = new List<Report>();

        #region IDisposable Members

        protected bool disposed = false;
        bool _enable = false;

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the disposing path releases the dispatcher and closes files; the finalizer path
        /// just marks the object disposed. Errors are swallowed so disposal always completes.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            try {
                if ( !disposed ) {
                    if ( disposing ) {
                        if ( _dispatcher != null ) _dispatcher.Dispose();
                        _dispatcher = null;
                        // Closes the day's stream and mutex once no report is being written.
                        lock ( _reportList ) {
                            disposed = true;
                            Clear();
                        }
                    }
                }
            }
            catch {
            }

            disposed = true;
        }
        #endregion
        #endregion
    }
}
