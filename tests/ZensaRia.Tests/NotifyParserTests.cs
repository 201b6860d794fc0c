/*
 * Tests for NotifyParser, which reads an XML fragment of sibling elements through
 * UpdateNotifyInfo. It fills fields for the current item (path, duration, type), the next item,
 * the title start time, named marks and comments. Durations written as "hh:mm:ss.f" become seconds
 * through ParceSMPTE. Each update replaces all state from the one before.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace ZensaRia.Tests {
    public class NotifyParserTests {
        /// <summary>
        /// A fresh parser per case keeps results from earlier input out of the assertions.
        /// </summary>
        static NotifyParser Parse(string notify) {
            NotifyParser parser = new NotifyParser();
            parser.UpdateNotifyInfo(notify);
            return parser;
        }

        /// <summary>
        /// The collections have GetEnumerator for foreach, but are not IEnumerable.
        /// </summary>
        static List<string> ToList(IEnumerator<string> items) {
            List<string> list = new List<string>();
            while ( items.MoveNext() ) list.Add(items.Current);
            return list;
        }

        [Fact]
        public void ParsesCurrentMovieAndNextLive() {
            // "00:01:02.5" gives 62.5 seconds, and GetBckgrFileName keeps only the part after the
            // last slash.
            NotifyParser parser = Parse("<movie file=\"/media/clip.avi\" duration=\"00:01:02.5\"/>" +
                                        "<next_live channel=\"Studio A\" duration=\"00:10:00\"/>");
            Assert.Equal("/media/clip.avi", parser.filePath);
            Assert.Equal("clip.avi", parser.GetBckgrFileName());
            Assert.Equal(62.5, parser.fileDuration);
            // movie gives type 1. next_live gives type 2, with its channel taking the place of the
            // next file path.
            Assert.Equal(1, parser.NotifyType);
            Assert.Equal("Studio A", parser.nextFilePath);
            Assert.Equal(600.0, parser.nextFileDuration);
            Assert.Equal(2, parser.NextNotifyType);
        }

        [Fact]
        public void TaskitemStandsInForBlockOnlyWhenTaskMatches() {
            // The taskitem task matches the movie file when case is ignored, so the taskitem's
            // file and duration replace the block. The next_taskitem task names another block, so
            // the next item stays the next_movie.
            NotifyParser parser = Parse("<movie file=\"/media/Block.slblock\" duration=\"00:30:00\"/>" +
                                        "<taskitem task=\"/MEDIA/block.SLBLOCK\" file=\"/media/news.avi\" duration=\"00:00:30\"/>" +
                                        "<next_movie file=\"/media/Other.slblock\" duration=\"00:20:00\"/>" +
                                        "<next_taskitem task=\"/media/none.slblock\" file=\"/media/x.avi\" duration=\"00:00:10\"/>");
            Assert.Equal("/media/news.avi", parser.filePath);
            Assert.Equal(30.0, parser.fileDuration);
            // The type stays 1 even though the path and duration came from the taskitem.
            Assert.Equal(1, parser.NotifyType);
            Assert.Equal("/media/Other.slblock", parser.nextFilePath);
            Assert.Equal(1200.0, parser.nextFileDuration);
        }

        [Theory]
        [InlineData("<defaultpicture defaultid=\"logo\" duration=\"00:00:05\"/>", 3)]
        [InlineData("<picture file=\"logo\" duration=\"00:00:05\"/>", 4)]
        [InlineData("<rpmfragment file=\"logo\" duration=\"00:00:05\"/>", 4)]
        public void PicturesHaveTheirTypes(string notify, int type) {
            NotifyParser parser = Parse(notify);
            Assert.Equal(type, parser.NotifyType);
            Assert.Equal("logo", parser.filePath);
            Assert.Equal(5.0, parser.fileDuration);
        }

        [Fact]
        public void TitletimeKeepsNegativeOffsetAndResetsOnOtherForm() {
            // start holds plain seconds, not SMPTE. starttime is kept as text and also parsed with
            // its "-05:00" offset.
            NotifyParser parser = Parse("<titletime start=\"12.5\" starttime=\"2020-01-02 10:20:30.40 -05:00\"/>");
            Assert.Equal(12.5, parser.startTime);
            Assert.Equal("2020-01-02 10:20:30.40 -05:00", parser.realStartTimeString);
            Assert.Equal(new DateTimeOffset(2020, 1, 2, 10, 20, 30, 400, TimeSpan.FromHours(-5)), parser.realStartTime);

            // The later titletime wins, and its "T" form is not accepted, so both the text and the
            // parsed value fall back to empty and default.
            parser = Parse("<titletime starttime=\"2020-01-02 10:20:30.40 -05:00\"/><titletime starttime=\"2020-01-02T10:20:30\"/>");
            Assert.Equal(string.Empty, parser.realStartTimeString);
            Assert.Equal(new DateTimeOffset(), parser.realStartTime);
        }

        [Fact]
        public void MarksAreCollectedByName() {
            // Mark durations are plain seconds ("5.5", "60"), not hh:mm:ss.
            NotifyParser parser = Parse("<mark name=\"intro\" duration=\"5.5\"/><mark name=\"outro\" duration=\"60\"/>");
            Assert.Equal(2, parser.GetMarkersCount());
            // Names come back in document order.
            Assert.Equal(new[] { "intro", "outro" }, ToList(parser.Markers.GetEnumerator()));
            Assert.Equal(5.5, parser.Markers["intro"]);
            Assert.Equal(60.0, parser.Markers["outro"]);
            Assert.False(parser.Markers.Contains("other"));
        }

        [Fact]
        public void CommentsAfterAfterArePrefixed() {
            // Titles are trimmed. Once an after element has been seen, later comments get the
            // "$#after#$" prefix.
            NotifyParser parser = Parse("<comment title=\" First \"/><after/><comment title=\"Second\"/>");
            Assert.Equal(new[] { "First", "$#after#$Second" }, ToList(parser.Comments.GetEnumerator()));
            Assert.Equal("First", parser.GetFirstString());
        }

        [Fact]
        public void SecondUpdateLeavesNothingOfTheFirst() {
            NotifyParser parser = Parse("<titletime start=\"3\" starttime=\"2020-01-02 10:20:30.40 +03:00\"/>" +
                                        "<movie file=\"/a.avi\" duration=\"00:00:01\"/><next_live channel=\"b\" duration=\"00:00:01\"/>" +
                                        "<mark name=\"m\" duration=\"1\"/><comment title=\"c\"/>");
            // The fragment "<after/>" holds none of the fields, so every value set by the first
            // update must be cleared.
            parser.UpdateNotifyInfo("<after/>");
            Assert.Equal(0.0, parser.startTime);
            Assert.Equal(string.Empty, parser.realStartTimeString);
            Assert.Equal(string.Empty, parser.GetBckgrFileName());
            Assert.Equal(string.Empty, parser.GetNextBckgrFileName());
            Assert.Equal(0, parser.NotifyType);
            Assert.Equal(0, parser.NextNotifyType);
            Assert.Equal(0, parser.GetMarkersCount());
            Assert.Equal(0, parser.Comments.Length);
        }

        [Fact]
        public void IllFormedXmlThrows() {
            // An unclosed element raises XmlException, and ThrowsAny also accepts derived types.
            Assert.ThrowsAny<XmlException>(() => Parse("<movie file=\"/a.avi\""));
        }

        [Fact]
        public void ParceSMPTEConvertsToSeconds() {
            // 1 h + 2 min + 3.5 s = 3600 + 120 + 3.5 = 3723.5. The two-part "02:03" gives 0, not
            // 123.
            Assert.Equal(3723.5, NotifyParser.ParceSMPTE("01:02:03.5"));
            Assert.Equal(0.0, NotifyParser.ParceSMPTE("02:03"));
        }
    }
}
