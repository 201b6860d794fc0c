/*
 * Tests for Logging, which adds timestamped reports to a daily file whose name is built from
 * BaseFile plus the report's date. Lines are expected as date|time|source|text. Each test makes
 * its own temporary directory in the constructor and deletes it in Dispose. Writes happen
 * asynchronously, so each test polls the expected file with WaitForLines and compares the lines it
 * finds.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ZensaRia.Tests {
    /// <summary>
    /// One class, so that these tests never run at once: the dispatcher is one per process.
    /// </summary>
    public class LoggingTests : IDisposable {
        /// <summary>
        /// A new unique directory for each test instance keeps log files from different tests
        /// apart.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "ZensaRia.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This fixed time is expected to give the "_2020_01_02" file suffix and the "10:20:30.40"
        /// time field, with 400 ms shown as ".40".
        /// </summary>
        readonly DateTime _time = new DateTime(2020, 1, 2, 10, 20, 30, 400);

        public LoggingTests() {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose() {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Waits up to ten seconds for the dispatcher thread to write count lines.
        /// </summary>
        static string[] WaitForLines(string path, int count) {
            // 100 tries with a 100 ms sleep gives the ten-second limit.
            for ( int i = 0; i < 100; i++ ) {
                if ( File.Exists(path) ) {
                    // FileShare.ReadWrite lets the test read while the writer may still have the
                    // file open.
                    using ( StreamReader sr = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) ) {
                        // RemoveEmptyEntries keeps the trailing newline from adding an empty line.
                        string[] lines = sr.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        // Every line is returned, not just count, so extra unexpected lines still
                        // fail the assertion.
                        if ( lines.Length >= count ) return lines;
                    }
                }
                Thread.Sleep(100);
            }
            // On timeout an empty array makes Assert.Equal fail with a visible difference.
            return new string[0];
        }

        [Fact]
        public void WritesReportsToDailyFile() {
            using ( Logging logging = new Logging() ) {
                logging.Enable = true;
                logging.BaseFile = Path.Combine(_dir, "play_2019_05_06.log");
                // The setter drops the date suffix, so "play_2019_05_06.log" is read back as
                // "play.log", and the report's own date is added when writing.
                Assert.Equal(Path.Combine(_dir, "play.log"), logging.BaseFile);
                // By default tags are stripped ("<b>one</b>" becomes "one") and the source is
                // kept.
                logging.AddReport(_time, "src", "<b>one</b>");
                logging.AddReport(_time, "src", "two");
                Assert.Equal(new[] { "2020_01_02|10:20:30.40|src|one", "2020_01_02|10:20:30.40|src|two" },
                             WaitForLines(Path.Combine(_dir, "play_2020_01_02.log"), 2));
            }
        }

        [Fact]
        public void KeepsTagsAndLeavesSourceOut() {
            using ( Logging logging = new Logging() ) {
                logging.Enable = true;
                logging.TraceSource = false;
                logging.StripTags = false;
                logging.BaseFile = Path.Combine(_dir, "play.log");
                logging.AddReport(_time, "src", "<b>one</b>");
                Assert.Equal(new[] { "2020_01_02|10:20:30.40|<b>one</b>" },
                             WaitForLines(Path.Combine(_dir, "play_2020_01_02.log"), 1));
            }
        }

        [Fact]
        public void FailedReportLeavesDispatcherFree() {
            // Both instances feed the same dispatcher, so a failure in one must not block reports
            // from the other.
            using ( Logging failing = new Logging() )
            using ( Logging logging = new Logging() ) {
                failing.Enable = true;
                failing.BaseFile = Path.Combine(_dir, "failing.log");
                logging.Enable = true;
                logging.BaseFile = Path.Combine(_dir, "play.log");
                // Stripping tags from a null report throws, so its write fails.
                failing.AddReport(_time, "src", null);
                logging.AddReport(_time, "src", "two");
                Assert.Equal(new[] { "2020_01_02|10:20:30.40|src|two" },
                             WaitForLines(Path.Combine(_dir, "play_2020_01_02.log"), 1));
            }
        }

        [Fact]
        public void WritesNothingWhileDisabled() {
            using ( Logging logging = new Logging() ) {
                // Enable is not set here, so the first report is expected to be dropped.
                logging.BaseFile = Path.Combine(_dir, "play.log");
                logging.AddReport(_time, "src", "off");
                logging.Enable = true;
                logging.AddReport(_time, "src", "on");
                // Reports run in order, so "off" would be written before "on".
                Assert.Equal(new[] { "2020_01_02|10:20:30.40|src|on" },
                             WaitForLines(Path.Combine(_dir, "play_2020_01_02.log"), 1));
            }
        }
    }
}
