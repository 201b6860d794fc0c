/*
 * Tests for Substitutes, which loads lines of pattern and replacement split by separator
 * characters and applies them in ReplaceSubsts. Each instance writes its rule file into its own
 * temporary directory and removes it in Dispose.
 */
using System;
using System.IO;
using Xunit;

namespace ZensaRia.Tests {
    public class SubstitutesTests : IDisposable {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "ZensaRia.Tests." + Guid.NewGuid().ToString("N"));

        public SubstitutesTests() {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose() {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Each call overwrites the same rules.txt.
        /// </summary>
        string WriteRules(string text) {
            string path = Path.Combine(_dir, "rules.txt");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void AppliesRulesInFileOrder() {
            Substitutes substitutes = new Substitutes();
            string path = WriteRules("one|two\ntwo|three\n");
            substitutes.ReadSubstitute(path);
            Assert.Equal(path, substitutes.SubstituteFile);
            // Rules run in file order, each on the output of the one before: "one two" becomes
            // "two two", then "three three".
            Assert.Equal("three three", substitutes.ReplaceSubsts("one two"));
        }

        [Fact]
        public void JoinsPiecesAfterPatternAndSkipsBlankLines() {
            Substitutes substitutes = new Substitutes();
            // The pieces after the pattern are joined with no separator, so "a|b|c" maps a to
            // "bc". The blank line is skipped and trailing spaces are trimmed from "y  ".
            substitutes.ReadSubstitute(WriteRules("a|b|c\n   \nx|y  \n"));
            Assert.Equal("bc y", substitutes.ReplaceSubsts("a x"));
        }

        [Fact]
        public void UsesOtherSeparators() {
            Substitutes substitutes = new Substitutes();
            // Each character is a separator on its own. Once '|' is no longer one, "c;d|e" maps c
            // to "d|e".
            substitutes.Separators = "=;";
            substitutes.ReadSubstitute(WriteRules("a=b\nc;d|e\n"));
            Assert.Equal("b d|e", substitutes.ReplaceSubsts("a c"));
        }

        [Fact]
        public void EmptyNameOrMissingFileDropsRules() {
            Substitutes substitutes = new Substitutes();
            substitutes.ReadSubstitute(WriteRules("a|b\n"));
            // An empty name clears both the rules and SubstituteFile.
            substitutes.ReadSubstitute("");
            Assert.Equal("a", substitutes.ReplaceSubsts("a"));
            Assert.Equal(string.Empty, substitutes.SubstituteFile);

            substitutes.ReadSubstitute(WriteRules("a|b\n"));
            // The rules are already dropped when the missing file throws, as the next two
            // assertions show.
            Assert.Throws<FileNotFoundException>(() => substitutes.ReadSubstitute(Path.Combine(_dir, "missing.txt")));
            Assert.Equal("a", substitutes.ReplaceSubsts("a"));
            Assert.Equal(string.Empty, substitutes.SubstituteFile);
        }
    }
}
