/*
 * Reads a notification file and a substitutions file named on the command line, turns the parser's
 * current and next background, start time, markers and substituted comments into text lines, then
 * prints each line and hands it to a logger. A wrong argument count or any exception while
 * reading, parsing or logging returns exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ZensaRia;

namespace ZensaRia.Example {
    /// <summary>
    /// Parses a notification file, applies a substitutions file to its comments, prints what it
    /// found and logs the same lines. Usage: Example NOTIFY RULES LOG
    /// </summary>
    class Program {
        const string Source = "Example";

        static int Main(string[] args) {
            if ( args.Length != 3 ) {
                Console.WriteLine("Usage: Example NOTIFY RULES LOG");
                return 1;
            }
            // Lines are all gathered before any output, so a failure while parsing or substituting
            // prints only the error message.
            List<string> lines = new List<string>();
            try {
                NotifyParser parser = new NotifyParser();
                // UpdateNotifyInfo is given the file's text, while ReadSubstitute below is given
                // the path itself.
                parser.UpdateNotifyInfo(File.ReadAllText(args[0]));
                Substitutes substitutes = new Substitutes();
                substitutes.ReadSubstitute(args[1]);

                lines.Add(string.Format("current: {0} {1} s type {2}", parser.GetBckgrFileName(), parser.fileDuration, parser.NotifyType));
                lines.Add(string.Format("next: {0} {1} s type {2}", parser.GetNextBckgrFileName(), parser.nextFileDuration, parser.NextNotifyType));
                lines.Add(string.Format("start: {0} {1}", parser.startTime, parser.realStartTimeString));
                foreach ( string name in parser.Markers ) {
                    // Markers is enumerated as names, and each name indexes back into it for its
                    // value.
                    lines.Add(string.Format("marker: {0} {1}", name, parser.Markers[name]));
                }
                foreach ( string comment in parser.Comments ) {
                    // Substitutions are applied only to comments; the other lines are reported as
                    // parsed.
                    lines.Add("comment: " + substitutes.ReplaceSubsts(comment));
                }

                using ( Logging logging = new Logging() ) {
                    logging.Enable = true;
                    logging.BaseFile = args[2];
                    foreach ( string line in lines ) {
                        Console.WriteLine(line);
                        logging.AddReport(DateTime.Now, Source, line);
                    }
                    // The reports are written on the dispatcher thread, and Dispose drops what is
                    // still queued.
                    Thread.Sleep(1000);
                }
            }
            catch ( Exception e ) {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
