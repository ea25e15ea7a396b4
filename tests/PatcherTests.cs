/*
 * Drives the patcher in two ways: its window and Updater run inside the test process against the
 * shared published game served by Shared.Web, and Patcher.exe runs under Mono for the
 * self-replacing and preview cases. Kit.Open sets the static Program.S, Program.Server and
 * Program.Here before each window, so a test that changes the skin passes it to Kit.Patch or
 * resets Program.S before calling Updater itself. Kit.Finish pumps window events until the
 * worker's RunWorkerCompleted fires, and only then are the window's private status and ready
 * fields checked. Shared.Web.Take empties the request log, so the next Take holds only the
 * requests of one step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PatcherTests
{
    /// <summary>
    /// Read by reflection, so the tests compare the exact text that the window shows.
    /// </summary>
    static string Status(Window w) { return Kit.Get<string>(w, "status"); }
    static bool Ready(Window w) { return Kit.Get<bool>(w, "ready"); }

    [Fact]
    public void UpdateFetchesWhatChangedKeepsPlayerFilesAndRemovesLeftovers()
    {
        // The Game subfolder does not exist yet, so this first run has to create it and fetch
        // every published file.
        var dir = Kit.P(Kit.Temp(), "Game");
        var w = Kit.Patch(dir);
        Assert.True(Ready(w));
        Assert.Equal("The game is up to date.", Status(w));
        w.Close();
        // logs/x.log is left out because the shared publish.json excludes *.log.
        foreach (var f in new[] { "game.exe", "data/a.dat", "settings.ini" })
            Assert.Equal(File.ReadAllText(Kit.P(Shared.Game, f)), File.ReadAllText(Kit.P(dir, f)));
        Assert.True(File.Exists(Kit.P(dir, Program.S.marker)));

        // Empties the log, so the next Take holds only what the second run asked for.
        Shared.Web.Take();
        Kit.Patch(dir).Close();
        // Each entry is the path, a space, then the Range header. Here the header is null, so the
        // only request is the whole manifest and no file is downloaded again.
        Assert.Equal(new[] { "/manifest.txt " }, Shared.Web.Take());

        // data/a.dat is restored to its published text, while settings.ini is listed under keep,
        // so the player's edit survives.
        File.WriteAllText(Kit.P(dir, "data/a.dat"), "other data");
        File.WriteAllText(Kit.P(dir, "settings.ini"), "volume=9");
        Kit.Patch(dir).Close();
        Assert.Equal("first data", File.ReadAllText(Kit.P(dir, "data/a.dat")));
        Assert.Equal("volume=9", File.ReadAllText(Kit.P(dir, "settings.ini")));

        File.WriteAllText(Kit.P(dir, "old.dat"), "left over");
        // Fetch relies on the Program.S and Program.Server that the last Kit.Open left set.
        var m = Updater.Fetch();
        // A remove list is put in by hand, and its entry must be deleted from the install folder.
        m.remove = new List<string> { "old.dat" };
        Assert.False(new Updater(dir).Run(m, delegate { }));
        Assert.False(File.Exists(Kit.P(dir, "old.dat")));
    }

    [Fact]
    public void APatcherInTheGameFolderReplacesItselfAndRelaunches()
    {
        // The shared key is copied, so the signature still verifies against a skin made here. The
        // appended space makes the published patcher differ from the copy in Bin, so the installed
        // copy is out of date.
        var d = Kit.PublisherDir(true);
        File.AppendAllText(Kit.P(d, "Patcher.exe"), " ");
        Assert.Equal(0, Kit.Mono(d, "Publisher.exe --game " + Shared.Game));
        using (var web = new Served(Kit.P(d, "output/patch")))
        {
            var game = Kit.Temp();
            // The install holds the older patcher under the published name, a skin with the
            // matching public key, and a game.exe.
            File.Copy(Kit.P(Kit.Bin, "Patcher.exe"), Kit.P(game, "My_ServerPatcher.exe"));
            File.Copy(Kit.P(d, "skin.json"), Kit.P(game, "skin.json"));
            File.Copy(Kit.P(Shared.Game, "game.exe"), Kit.P(game, "game.exe"));
            // Given without its trailing slash, the address still gets one.
            Assert.Equal(0, Kit.Mono(game, "My_ServerPatcher.exe --server " + web.Url.TrimEnd('/')));
            // Started finds the relaunched patcher by the game folder in its command line. It is
            // killed so it cannot outlive the test.
            var relaunched = Kit.Started(game);
            foreach (var id in relaunched.Keys) Process.GetProcessById(id).Kill();
            // web.Url ends in a slash, so this checks that the slash was added back.
            Assert.Contains(relaunched.Values, line => line.Contains("My_ServerPatcher.exe --server " + web.Url));
            Assert.Equal(File.ReadAllBytes(Kit.P(d, "Patcher.exe")), File.ReadAllBytes(Kit.P(game, "My_ServerPatcher.exe")));
            // The replaced patcher is kept beside the new one with the .vecchio suffix.
            Assert.Equal(File.ReadAllBytes(Kit.P(Kit.Bin, "Patcher.exe")), File.ReadAllBytes(Kit.P(game, "My_ServerPatcher.exe.vecchio")));
        }
    }

    [Fact]
    public void UpdateRefusesABadSignatureAMissingKeyAPathOutsideAndARunningGame()
    {
        var dir = Kit.Temp();
        File.Copy(Kit.P(Shared.Game, "game.exe"), Kit.P(dir, "game.exe"));
        var other = Shared.Skin();
        // A freshly made key replaces the public key, so the manifest signed with the shared key
        // fails verification.
        using (var rsa = new RSACryptoServiceProvider(1024)) other.publicKey = rsa.ToXmlString(false);
        var w = Kit.Patch(dir, other);
        Assert.Equal("Invalid update signature.", Status(w));
        Assert.False(Ready(w));
        w.Close();

        var bare = Shared.Skin();
        // An empty publicKey counts as missing, and the window stops with the setup message.
        bare.publicKey = "";
        w = Kit.Patch(dir, bare);
        Assert.Equal("skin.json needs patchUrl and publicKey. Run Publisher.exe once.", Status(w));
        w.Close();

        // Kit.Patch left the bare skin in the static Program.S, so it is set back before Updater
        // runs.
        Program.S = Shared.Skin();
        // The path climbs out of the install folder with "..", and Run throws instead of writing
        // there.
        var outside = new Manifest { files = new List<Entry> { new Entry { p = "../x", s = 1, h = "00" } } };
        Assert.Throws<InvalidDataException>(() => new Updater(dir).Run(outside, delegate { }));

        // /bin/sleep runs under the name game.exe, with 60 as its seconds. The finally block ends
        // it even when the patch fails.
        File.Copy("/bin/sleep", Kit.P(dir, "game.exe"), true);
        Kit.Executable(Kit.P(dir, "game.exe"));
        using (var game = Process.Start(Kit.P(dir, "game.exe"), "60"))
            try { w = Kit.Patch(dir); }
            finally { game.Kill(); }
        Assert.Equal("Close the game, then reopen the patcher.", Status(w));
        Assert.False(Ready(w));
        w.Close();
    }

    [Fact]
    public void AnUnreachableServerOpensThePortalOnlyWhenTheGameIsThere()
    {
        var dir = Kit.Temp();
        // Nothing listens on a port just freed, so every request to this address fails.
        var closed = "http://127.0.0.1:" + Kit.FreePort() + "/";
        var w = Kit.Patch(dir, null, closed);
        Assert.Equal("Website unreachable: updates not checked.", Status(w));
        Assert.False(Ready(w));
        w.Close();
        // Even an empty game.exe is enough for the window to become ready without the server.
        File.WriteAllText(Kit.P(dir, "game.exe"), "");
        w = Kit.Patch(dir, null, closed);
        Assert.True(Ready(w));
        w.Close();
    }

    [Fact]
    public void PreviewWritesTheScreenshotAndExits()
    {
        var d = Kit.Temp();
        File.Copy(Kit.P(Kit.Bin, "Patcher.exe"), Kit.P(d, "Patcher.exe"));
        Assert.Equal(0, Kit.Mono(d, "Patcher.exe --preview --foto shot.png"));
        // The screenshot has the window's fixed size.
        using (var shot = Image.FromFile(Kit.P(d, "shot.png"))) Assert.Equal(new Size(1100, 640), shot.Size);
    }

    [Fact]
    public void PlayStartsTheGameInTheInstallFolderOnlyOnceThePortalIsOpen()
    {
        var dir = Kit.Temp();
        File.Copy(Kit.P(Shared.Game, "game.exe"), Kit.P(dir, "game.exe"));
        Kit.Executable(Kit.P(dir, "game.exe"));
        var skin = Shared.Skin();
        // The game is a shell script that writes its working folder and then its arguments to
        // started.txt.
        skin.gameArgs = "-w 1";
        var w = Kit.Open(dir, skin);
        // Enter is pressed before the worker has finished, so neither the game starts nor the
        // window closes.
        Kit.Call(w, "OnKeyDown", new KeyEventArgs(Keys.Return));
        Kit.Finish(w);
        Assert.False(File.Exists(Kit.P(dir, "started.txt")));
        Assert.False(w.IsDisposed);

        // Once the worker is done, Enter closes the window and starts the game.
        Kit.Call(w, "OnKeyDown", new KeyEventArgs(Keys.Return));
        Assert.True(w.IsDisposed);
        var started = Kit.P(dir, "started.txt");
        // Waits up to 100 × 100 ms, about 10 s, for the script to write both of its lines.
        for (int i = 0; i < 100 && !(File.Exists(started) && File.ReadAllLines(started).Length == 2); i++) Thread.Sleep(100);
        Assert.Equal(new[] { dir, "-w 1" }, File.ReadAllLines(started));
    }

    [Fact]
    public void TheWindowReopensWhereItClosedUnlessPosSaysOtherwise()
    {
        var d = Kit.Temp();
        File.Copy(Kit.P(Kit.Bin, "Patcher.exe"), Kit.P(d, "Patcher.exe"));
        // The saved position file is in the Game folder beside the patcher.
        var saved = Kit.P(d, "Game/posizione_finestra.txt");
        Directory.CreateDirectory(Kit.P(d, "Game"));
        File.WriteAllText(saved, "120,60");
        // A preview run without --pos leaves the saved position as it was.
        Assert.Equal(0, Kit.Mono(d, "Patcher.exe --preview --foto shot.png"));
        Assert.Equal("120,60", File.ReadAllText(saved));
        // --pos is written back to the file.
        Assert.Equal(0, Kit.Mono(d, "Patcher.exe --preview --pos 30,20 --foto shot.png"));
        Assert.Equal("30,20", File.ReadAllText(saved));
    }
}
