/*
 * Calls private rules of Updater, PublishForm and Program by reflection: the check for a current
 * file, resumed downloads, wildcard matching, point parsing and Main's argument handling.
 * Published fetches the live manifest from Shared.Web, so the entries carry the real published
 * size and hash.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class RuleTests
{
    static Entry Published(string path)
    {
        // Fetch reads these statics, which other tests may have changed.
        Program.S = Shared.Skin();
        Program.Server = Shared.Web.Url;
        return Updater.Fetch().files.Single(f => f.p == path);
    }

    [Fact]
    public void CurrentTrustsTheCachedHashOnlyWhileSizeAndTimeHold()
    {
        var e = Published("data/a.dat");
        var dir = Kit.Temp();
        var u = new Updater(dir);
        Func<Entry, bool> current = x => (bool)Kit.Call(u, "Current", x);
        Directory.CreateDirectory(Kit.P(dir, "data"));
        var file = Kit.P(dir, "data/a.dat");
        // A fixed write time, so later steps can restore or move it exactly.
        var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.WriteAllText(file, "first data");
        File.SetLastWriteTimeUtc(file, time);
        // A missing file is never current, whatever the entry says.
        Assert.False(current(new Entry { p = "data/none.dat", s = e.s, h = e.h }));
        // A size that differs from the file's is enough to fail.
        Assert.False(current(new Entry { p = e.p, s = e.s + 1, h = e.h }));
        // A once entry only needs the file to exist; its size and hash are not checked.
        Assert.True(current(new Entry { p = e.p, s = 1, h = "00", once = true }));
        Assert.True(current(e));
        // "other data" has the same 10 bytes as "first data". With the same time restored, the
        // stored hash is trusted and the file still counts as current.
        File.WriteAllText(file, "other data");
        File.SetLastWriteTimeUtc(file, time);
        Assert.True(current(e));
        // A different write time makes the file be hashed again, and the new content fails.
        File.SetLastWriteTimeUtc(file, time.AddSeconds(5));
        Assert.False(current(e));
    }

    [Fact]
    public void DownloadResumesAPartFileAndStartsOverAfterAWrongHash()
    {
        var e = Published("data/a.dat");
        var dir = Kit.Temp();
        var u = new Updater(dir);
        // The part file is named after the path plus the first 8 hash characters and .parte.
        var part = Kit.P(dir, "data/a.dat." + e.h.Substring(0, 8) + ".parte");
        Directory.CreateDirectory(Kit.P(dir, "data"));
        // "first" is a 5-byte prefix of the right content. "wrong data" is as long as the whole
        // file but does not match its hash.
        foreach (var start in new[] { "first", "wrong data" })
        {
            File.WriteAllText(part, start);
            Shared.Web.Take();
            Kit.Call(u, "Download", e, 0L, e.s, (Action<string, long, long>)delegate { });
            Assert.Equal("first data", File.ReadAllText(Kit.P(dir, "data/a.dat")));
            Assert.False(File.Exists(part));
            // The prefix is resumed with bytes=5-. The wrong full-length part is dropped, and the
            // file is fetched whole in one request without Range.
            Assert.Equal(start == "first" ? "/files/" + e.h + " bytes=5-" : "/files/" + e.h + " ", Shared.Web.Take().Single());
        }
    }

    [Fact]
    public void MatchTakesAWildcardOnTheWholePathOrTheName()
    {
        // Match is a non-public static method, so the type is passed in place of an object.
        Func<string, string, bool> match = (path, pattern) => (bool)Kit.Call(typeof(PublishForm), "Match", path, pattern);
        // A pattern without a slash also matches the bare file name.
        Assert.True(match("logs/a.log", "*.log"));
        // A backslash in the pattern matches the slash in the path, and the match ignores case.
        Assert.True(match("screenshot/x.png", "screenshot\\*"));
        Assert.True(match("Data/A.DAT", "data/?.dat"));
        // ? stands for exactly one character, and the whole name must match, so a trailing .old
        // fails.
        Assert.False(match("data/ab.dat", "data/?.dat"));
        Assert.False(match("a.log.old", "*.log"));
    }

    [Fact]
    public void ParsePointTakesTheFirstAndLastPieces()
    {
        Func<string, object> parse = text => Kit.Call(typeof(Program), "ParsePoint", text);
        // The spaces around the pieces are ignored.
        Assert.Equal(new Point(120, 40), parse(" 120, 40 "));
        // A single piece gives null, and so does a piece that is not a number.
        Assert.Null(parse("120"));
        Assert.Null(parse("x,40"));
    }

    [Fact]
    public void MainFillsEmptySkinTextsAndTakesPreviewOutBeforeThePairs()
    {
        // The skin.json beside the test binary is replaced for this run and restored in the
        // finally block.
        var beside = Kit.P(Kit.Bin, "skin.json");
        var kept = File.ReadAllText(beside);
        var shot = Kit.P(Kit.Temp(), "shot.png");
        try
        {
            // Empty texts are given, to see Main fill them in.
            File.WriteAllText(beside, "{ \"patchUrl\": \"http://patch.example.com/\", \"playText\": \"\", \"newsTitle\": \"\" }");
            // The cast keeps the string array as Main's single argument. Otherwise it would be
            // taken as the whole params array.
            Kit.Call(typeof(Program), "Main", (object)new[] { "--preview", "--server", "http://patch.test/", "--foto", shot });
            // --server overrides the patchUrl in skin.json.
            Assert.Equal("http://patch.test/", Program.Server);
            Assert.True(File.Exists(shot));
            Assert.Equal("PLAY", Program.S.playText);
            Assert.Equal("News", Program.S.newsTitle);
        }
        finally
        {
            File.WriteAllText(beside, kept);
            // Main set the static Preview flag, and it would carry into later tests.
            Program.Preview = false;
        }
    }
}
