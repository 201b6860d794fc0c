/*
 * Parses a playout notification given as an XML fragment into the current item, the next item,
 * start times, named markers and comment titles. UpdateNotifyInfo first clears all state, wraps
 * the fragment in a root element and walks every element once, routing each by name to one of two
 * Info slots: slot 1 for names starting with next_, slot 0 otherwise. Durations in hh:mm:ss form
 * are converted to seconds by ParceSMPTE. The properties, Get methods and the Comments and Markers
 * views only read what the last parse left, and the two views read the live list and dictionary
 * rather than copies.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace ZensaRia {
    public class NotifyParser {
        /// <summary>
        /// Number of Info slots: index 0 holds the current item and index 1 the next one.
        /// </summary>
        private const int MAX_DEPTH = 2;
        private double _startTime;
        private DateTimeOffset _realStartTime;
        private string _realStartTimeStr = string.Empty;

        private List<string> _commentsList;
        private Dictionary<string, double> _markersDict;

        /// <summary>
        /// type is set by the parser to 1 for movie, 2 for live, 3 for defaultpicture and 4 for
        /// picture or rpmfragment, and stays 0 when no such element was seen.
        /// </summary>
        class Info {
            public int type;
            public string path = string.Empty;
            public double duration;
            public Info() { }
            /// <summary>
            /// Lets a taskitem be built on a copy of the slot, so a rejected taskitem leaves the
            /// slot untouched.
            /// </summary>
            public Info(Info r) {
                type = r.type;
                path = r.path;
                duration = r.duration;
            }
            public void Clean() {
                type = 0;
                path = string.Empty;
                duration = 0.0;
            }
        }
        /// <summary>
        /// Filled with fresh Info objects in the constructor and again on every clear, so no slot
        /// is ever null.
        /// </summary>
        Info[] _info = new Info[MAX_DEPTH];
        #region Properties

        public string filePath {
            get { return _info[0].path; }
        }

        public string nextFilePath {
            get { return _info[1].path; }
        }

        public double fileDuration {
            get { return _info[0].duration; }
        }

        public double nextFileDuration {
            get { return _info[1].duration; }
        }

        public double startTime {
            get { return _startTime; }
        }

        /// <summary>
        /// Set only when the starttime attribute parsed; empty otherwise.
        /// </summary>
        public string realStartTimeString {
            get { return _realStartTimeStr; }
        }

        public DateTimeOffset realStartTime {
            get { return _realStartTime; }
        }

        public int NotifyType {
            get { return _info[0].type; }
        }

        public int NextNotifyType {
            get { return _info[1].type; }
        }


        #endregion Properties
        #region Constructors

        public NotifyParser() {
            this._startTime = 0.0;
            this._realStartTime = new DateTimeOffset();
            this._realStartTimeStr = string.Empty;

            for ( int index = 0; index < _info.Length; ++index ) {
                _info[index] = new Info();
            }

            _commentsList = new List<string>();
            _markersDict = new Dictionary<string, double>();
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Returns the first comment title, including any after marker prefix, or an empty string
        /// when there are no comments.
        /// </summary>
        public string GetFirstString() {
            string str = string.Empty;
            if ( this._commentsList.Count != 0 )
                str = this._commentsList[0];
            return str;
        }

        /// <summary>
        /// Gives only the file-name part of slot 0's path, or an empty string when the path is
        /// empty.
        /// </summary>
        public string GetBckgrFileName() {
            string str = string.Empty;
            if ( this._info[0].path != string.Empty )
                str = Path.GetFileName(this._info[0].path);
            return str;
        }

        public string GetNextBckgrFileName() {
            string str = string.Empty;
            if ( this._info[1].path != string.Empty )
                str = Path.GetFileName(this._info[1].path);
            return str;
        }

        public int GetCommentsCount() {
            return this._commentsList.Count;
        }
        public int GetMarkersCount() {
            return this._markersDict.Count;
        }

        private CommentsCollection _commentsIterator;
        /// <summary>
        /// Created once and kept; it reads _commentsList on every access, so its contents follow
        /// each new parse.
        /// </summary>
        public CommentsCollection Comments {
            get {
                if ( _commentsIterator == null ) {
                    _commentsIterator = new CommentsCollection(this);
                }
                return _commentsIterator;
            }
        }
        public class CommentsCollection {
            private readonly NotifyParser outer;

            internal CommentsCollection(NotifyParser outer) {
                this.outer = outer;
            }

            public int Length {
                get { return outer._commentsList.Count; }
            }

            /// <summary>
            /// An index outside the list throws ArgumentOutOfRangeException, as List does.
            /// </summary>
            public string this[int index] {
                get { return outer._commentsList[index]; }
            }

            public IEnumerator<string> GetEnumerator() {
                return outer._commentsList.GetEnumerator();
            }
        }

        private MarkersCollection _markersIterator;
        public MarkersCollection Markers {
            get {
                if ( _markersIterator == null ) {
                    _markersIterator = new MarkersCollection(this);
                }
                return _markersIterator;
            }
        }
        public class MarkersCollection {
            private readonly NotifyParser outer;

            internal MarkersCollection(NotifyParser outer) {
                this.outer = outer;
            }

            public int Length {
                get { return outer._markersDict.Count; }
            }

            /// <summary>
            /// An unknown name throws KeyNotFoundException; check with Contains first.
            /// </summary>
            public double this[string name] {
                get { return outer._markersDict[name]; }
            }

            /// <summary>
            /// Enumerates marker names, not their values.
            /// </summary>
            public IEnumerator<string> GetEnumerator() {
                return outer._markersDict.Keys.GetEnumerator();
            }

            public bool Contains(string name) {
                return outer._markersDict.ContainsKey(name);
            }
        }

        /// <summary>
        /// All previous results are discarded before parsing, so a parse that throws leaves only
        /// what was read before the error.
        /// </summary>
        public void UpdateNotifyInfo(string notify_str) {
            CleareNotifyInfo();
            bool afterFound = false;
            // Tracks, per slot, that a movie with an .slblock file was seen and the next matching
            // taskitem may replace it.
            bool[] blockFound = new bool[MAX_DEPTH];
            for ( int i = 0; i < blockFound.Length; i++ ) {
                blockFound[i] = false;
            }
            string[] blockName = new string[MAX_DEPTH];
            for ( int i = 0; i < blockName.Length; i++ ) {
                blockName[i] = string.Empty;
            }
            // The wrapper element makes a fragment with several top-level elements, or plain text,
            // readable as one document.
            string strXML = "<root>" + notify_str + "</root>";
            TextReader tr = null;
            XmlTextReader reader = null;
            try {
                tr = new StringReader(strXML);
                reader = new XmlTextReader(tr);
                // With no resolver, external entities and DTDs are not fetched.
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;

                while ( reader.Read() ) {
                    if ( reader.NodeType == XmlNodeType.Element ) {
                        // Only elements with attributes are routed below; an element without
                        // attributes only matters when it is named after.
                        if ( reader.HasAttributes ) {
                            // For titletime, mark and comment the slot index is computed but not
                            // used.
                            int currIndex = reader.Name.StartsWith("next_") ? 1 : 0;
                            if ( reader.Name == "titletime" ) {
                                for ( int i = 0; i < reader.AttributeCount; ++i ) {
                                    reader.MoveToAttribute(i);
                                    if ( reader.Name == "start" ) {
                                        DoubleConverter dc = new DoubleConverter();
                                        // Parsed as a plain invariant-culture number; text that is
                                        // not a number throws and ends the parse.
                                        _startTime = (double)dc.ConvertFromInvariantString(reader.Value);
                                    }
                                    else if ( reader.Name == "starttime" ) {
                                        DateTimeOffset dto;
                                        // Expects a form such as 1234-05-06 07:08:09.10 +02:00;
                                        // anything else resets both start time fields.
                                        if ( DateTimeOffset.TryParseExact(reader.Value, "yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ff' 'zzz",
                                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dto) ) {
                                            _realStartTime = dto;
                                            // The custom TimeSpan format drops the sign, so the
                                            // sign is added explicitly, with a zero offset shown
                                            // as plus.
                                            _realStartTimeStr = string.Format("{0} {1}{2}", dto.DateTime.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ff"),
                                                dto.Offset.TotalMilliseconds >= 0 ? "+" : "-", dto.Offset.ToString("hh':'mm"));
                                        }
                                        else {
                                            _realStartTime = new DateTimeOffset();
                                            _realStartTimeStr = string.Empty;
                                        }
                                    }
                                }
                                // Moves the reader from the last attribute back to the element, so
                                // the next Read continues after it.
                                reader.MoveToElement();
                            }
                            else if ( reader.Name == "mark" ) {
                                string name = string.Empty;
                                string duration = null;

                                for ( int i = 0; i < reader.AttributeCount; ++i ) {
                                    reader.MoveToAttribute(i);
                                    if ( reader.Name == "name" ) {
                                        name = reader.Value;
                                    }
                                    else if ( reader.Name == "duration" ) {
                                        duration = reader.Value;
                                    }
                                }
                                // A marker is stored only when it has a non-empty name and a
                                // duration, and no negative start was read earlier; its duration
                                // is a plain number of seconds, not hh:mm:ss.
                                if ( duration != null && _startTime >= 0 && !string.IsNullOrEmpty(name) ) {
                                    DoubleConverter dc = new DoubleConverter();
                                    double markerTime = (double)dc.ConvertFromInvariantString(duration);
                                    // A later mark of the same name replaces the earlier one.
                                    _markersDict[name] = markerTime;
                                }
                                reader.MoveToElement();
                            }
                            else if ( reader.Name.EndsWith("movie") ) {
                                // A movie replaces the whole slot, so fields it does not carry go
                                // back to their defaults.
                                Info tmpInfo = new Info();
                                tmpInfo.type = 1;
                                for ( int a = 0; a < reader.AttributeCount; ++a ) {
                                    reader.MoveToAttribute(a);
                                    if ( reader.Name == "file" ) {
                                        tmpInfo.path = reader.Value;
                                        if ( Path.GetExtension(tmpInfo.path).ToLower() == ".slblock" ) {
                                            // The extension check ignores case.
                                            blockFound[currIndex] = true;
                                        }
                                    }
                                    else if ( reader.Name == "duration" ) {
                                        tmpInfo.duration = ParceSMPTE(reader.Value);
                                    }
                                }
                                _info[currIndex] = tmpInfo;
                                if ( blockFound[currIndex] ) {
                                    // Stored in lower case so the task comparison below ignores
                                    // case.
                                    blockName[currIndex] = tmpInfo.path.ToLower();
                                }
                                reader.MoveToElement();
                            }
                            else if ( reader.Name.EndsWith("taskitem") && blockFound[currIndex] ) {
                                bool isMainTask = false;
                                Info tmpInfo = new Info(_info[currIndex]);
                                for ( int a = 0; a < reader.AttributeCount; ++a ) {
                                    reader.MoveToAttribute(a);
                                    if ( reader.Name == "file" ) {
                                        tmpInfo.path = reader.Value;
                                    }
                                    else if ( reader.Name == "duration" ) {
                                        tmpInfo.duration = ParceSMPTE(reader.Value);
                                    }
                                    else if ( reader.Name == "task" ) {
                                        // The taskitem replaces the slot only when its task
                                        // attribute equals the block movie's whole file path,
                                        // ignoring case.
                                        isMainTask = (reader.Value.ToLower() == blockName[currIndex]);
                                    }
                                }
                                if ( isMainTask ) {
                                    _info[currIndex] = tmpInfo;
                                }
                                // Block tracking is reset whether or not the taskitem matched, so
                                // only the first taskitem after a block movie is considered.
                                blockFound[currIndex] = false;
                                blockName[currIndex] = string.Empty;
                                reader.MoveToElement();
                            }
                            else if ( reader.Name.EndsWith("live") ) {
                                // Unlike movie, live and the branches below change the existing
                                // slot in place, so a path or duration not given keeps its earlier
                                // value.
                                _info[currIndex].type = 2;
                                for ( int a = 0; a < reader.AttributeCount; ++a ) {
                                    reader.MoveToAttribute(a);
                                    if ( reader.Name == "channel" ) {
                                        _info[currIndex].path = reader.Value;
                                    }
                                    else if ( reader.Name == "duration" ) {
                                        _info[currIndex].duration = ParceSMPTE(reader.Value);
                                    }
                                }
                                reader.MoveToElement();
                            }
                            else if ( reader.Name.EndsWith("defaultpicture") ) {
                                _info[currIndex].type = 3;
                                for ( int a = 0; a < reader.AttributeCount; ++a ) {
                                    reader.MoveToAttribute(a);
                                    if ( reader.Name == "defaultid" ) {
                                        _info[currIndex].path = reader.Value;
                                    }
                                    else if ( reader.Name == "duration" ) {
                                        _info[currIndex].duration = ParceSMPTE(reader.Value);
                                    }
                                }
                                reader.MoveToElement();
                            }
                            else if ( reader.Name.EndsWith("picture") ) {
                                _info[currIndex].type = 4;
                                for ( int a = 0; a < reader.AttributeCount; ++a ) {
                                    reader.MoveToAttribute(a);
                                    if ( reader.Name == "file" ) {
                                        _info[currIndex].path = reader.Value;
                                    }
                                    else if ( reader.Name == "duration" ) {
                                        _info[currIndex].duration = ParceSMPTE(reader.Value);
                                    }
                                }
                                reader.MoveToElement();
                            }
                            else if ( reader.Name.EndsWith("rpmfragment") ) {
                                // Stored with the same type code as picture.
                                _info[currIndex].type = 4;
                                for ( int a = 0; a < reader.AttributeCount; ++a ) {
                                    reader.MoveToAttribute(a);
                                    if ( reader.Name == "file" ) {
                                        _info[currIndex].path = reader.Value;
                                    }
                                    else if ( reader.Name == "duration" ) {
                                        _info[currIndex].duration = ParceSMPTE(reader.Value);
                                    }
                                }
                                reader.MoveToElement();
                            }
                            else if ( reader.Name == "comment" ) {
                                for ( int i = 0; i < reader.AttributeCount; ++i ) {
                                    reader.MoveToAttribute(i);
                                    if ( reader.Name == "title" ) {
                                        // Titles that follow an attribute-less after element carry
                                        // the $#after#$ prefix so callers can tell them apart.
                                        string str = (afterFound ? "$#after#$" : "") + reader.Value.Trim();
                                        _commentsList.Add(str);
                                    }
                                }
                                reader.MoveToElement();
                            }
                        }
                        else {
                            if ( reader.Name == "after" ) {
                                afterFound = true;
                            }
                        }
                    }
                }
            }
            catch ( Exception ) {
                throw;
            }
            finally {
                if ( tr != null ) tr.Close();
                if ( reader != null ) reader.Close();
            }
        }


        /// <summary>
        /// Converts hours:minutes:seconds to seconds, so 01:02:03.5 gives 3600 + 120 + 3.5 =
        /// 3723.5. Fewer than three colon-separated parts give 0, parts after the third are
        /// ignored, and a part that is not a number throws.
        /// </summary>
        public static double ParceSMPTE(string FileDuration) {
            double newTime = 0;
            string[] subStr = FileDuration.Split(new char[] { ':' });
            if ( subStr.Length >= 3 ) {
                DoubleConverter dc = new DoubleConverter();
                double Hr = (double)dc.ConvertFromInvariantString(subStr[0]) * 3600;
                double Min = (double)dc.ConvertFromInvariantString(subStr[1]) * 60;
                double Sec = (double)dc.ConvertFromInvariantString(subStr[2]);

                newTime = Hr + Min + Sec;
            }
            return newTime;
        }

        /// <summary>
        /// Replaces each slot with a new Info and empties the list and dictionary in place, so
        /// existing Comments and Markers views stay attached.
        /// </summary>
        public void CleareNotifyInfo() {
            this._startTime = 0;
            this._realStartTime = new DateTimeOffset();
            _realStartTimeStr = string.Empty;
            for ( int index = 0; index < _info.Length; ++index ) {
                _info[index] = new Info();
            }
            _commentsList.Clear();
            _markersDict.Clear();
        }
        #endregion
    }
}
