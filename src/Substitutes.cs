/*
 * Loads text replacement rules from a file and applies them to strings. Each non-blank line is
 * split at any of the Separators characters: the first piece is the text to find and the rest,
 * joined without separators, is its replacement. ReplaceSubsts applies all rules in file order and
 * returns the input unchanged when no file is loaded.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Collections;
using System.Text;

namespace ZensaRia {
    public class Substitutes {
        /// <summary>
        /// With separator | the line a|b|c gives pattern a and replacement bc; a line with no
        /// separator gives a pattern with an empty replacement.
        /// </summary>
        class SubstItem {
            string _pattern = string.Empty;
            string _subst = string.Empty;

            public string Pattern {
                get { return _pattern; }
            }
            public string Subst {
                get { return _subst; }
            }

            public SubstItem(string str, string separators) {
                // A blank or whitespace-only line leaves the pattern empty, and such items are
                // dropped by the reader.
                if ( String.IsNullOrEmpty(str.Trim()) ) return;
                // An empty trim set removes trailing whitespace only; leading whitespace stays
                // part of the pattern.
                str = str.TrimEnd(new char[] { });
                string[] strs = str.Split(separators.ToCharArray());
                if ( strs.Length >= 1 )
                    _pattern = strs[0];

                StringBuilder sb = new StringBuilder();
                for ( int i = 1; i < strs.Length; ++i ) {
                    sb.Append(strs[i]);
                }
                _subst = sb.ToString();
            }
        }

        public const string PropertyName = "SubstituteFile";
        public const string PropertyDisplayName = "Substitutions file";
        public const string PropertyDescr = "The name of the file containing the substitutions.";
        public const string PropertyFileMask = "Substitutions files (*.txt)|*.txt||";

        public string Separators {
            get { return _separators; }
            set { _separators = value; }
        }

        public string SubstituteFile {
            get { return _substituteFile; }
        }

        private string _separators = "|";
        private SubstItem[] _substItems;
        private string _substituteFile = string.Empty;

        public Substitutes() { }

        public void ReadSubstitute(string name) {
            if ( String.IsNullOrEmpty(name) ) {
                _substItems = null;
                _substituteFile = string.Empty;
                return;
            }
            try {
                SubstItem[] tmpSubstItems = null;
                // Encoding.Default is used unless a byte order mark says otherwise.
                using ( StreamReader sr = new StreamReader(name, Encoding.Default, true) ) {
                    ArrayList substList = new ArrayList();
                    string str;
                    while ( (str = sr.ReadLine()) != null ) {
                        SubstItem subst = new SubstItem(str, Separators);
                        // Skipping empty patterns also keeps String.Replace from throwing on an
                        // empty search string.
                        if ( !String.IsNullOrEmpty(subst.Pattern) ) substList.Add(subst);
                    }
                    sr.Close();
                    tmpSubstItems = (SubstItem[])substList.ToArray(typeof(SubstItem));
                }
                _substItems = tmpSubstItems;
                _substituteFile = name;
            }
            catch {
                // On any read error the object is left with no rules and no file name, then the
                // error is rethrown.
                _substItems = null;
                _substituteFile = string.Empty;
                throw;
            }
        }

        /// <summary>
        /// Each rule works on the previous rule's output, so rules a|b then b|c turn a into c.
        /// </summary>
        public string ReplaceSubsts(string str) {
            if ( _substItems == null ) return str;
            for ( int i = 0; i < _substItems.Length; i++ ) {
                str = str.Replace(_substItems[i].Pattern, _substItems[i].Subst);
            }
            return str;
        }
    }
}
