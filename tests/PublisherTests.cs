/*
 * Checks Publisher.exe both as a Mono command run with --game and as a PublishForm driven in this
 * process. It covers the signing key, the public key in skin.json, the signed manifest with files
 * stored by hash, the players' zip, the settings kept in publish.json, and sending over SSH and
 * FTP. Most tests start from Kit.PublisherDir(true), so the shared key signs and the manifests
 * verify against Shared.Skin. On the form, mode 0 only builds output/patch, mode 1 sends over SSH
 * to a folder on this machine, and mode 2 sends to a local FTP server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class PublisherTests
{
    /// <summary>
    /// Sorted file names under files/, so two patch folders can be compared as sequences.
    /// </summary>
    static string[] Stored(string patch) { return Directory.GetFiles(Kit.P(patch, "files")).Select(Path.GetFileName).OrderBy(n => n).ToArray(); }

    [Fact]
    public void StartMakesTheKeyOnceWritesItsPublicPartAndCopiesThePatcher()
    {
        // Read as a plain dictionary, so publicKey is compared as the raw string stored in the
        // file.
        var skin = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Kit.P(Shared.Pub, "skin.json")));
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(Kit.P(Shared.Pub, "chiave_privata.xml")));
            // The public part of the private key file must equal the key written into skin.json.
            Assert.Equal(rsa.ToXmlString(false), skin["publicKey"]);
        }
        Assert.Equal(File.ReadAllBytes(Kit.P(Kit.Bin, "Patcher.exe")), File.ReadAllBytes(Kit.P(Shared.Pub, "output/My_ServerPatcher.exe")));

        // A later start keeps the key, and leaves alone a skin.json that already holds its public part.
        var d = Kit.PublisherDir(true);
        // The skin already holds the shared key's public part. Its backdated write time then shows
        // whether the run rewrote it.
        File.Copy(Kit.P(Shared.Pub, "skin.json"), Kit.P(d, "skin.json"), true);
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Kit.P(d, "skin.json"), old);
        Assert.Equal(0, Kit.Mono(d, "Publisher.exe --game " + Shared.Game));
        Assert.Equal(old, File.GetLastWriteTimeUtc(Kit.P(d, "skin.json")));
        // The copied key is kept rather than replaced by a new one.
        Assert.Equal(File.ReadAllText(Kit.P(Shared.Pub, "chiave_privata.xml")), File.ReadAllText(Kit.P(d, "chiave_privata.xml")));
    }

    [Fact]
    public void StartRefusesWithoutThePatcherBesideIt()
    {
        var d = Kit.PublisherDir(true);
        File.Delete(Kit.P(d, "Patcher.exe"));
        // It waits at its message, so the run is ended, having touched nothing.
        Assert.Equal(-1, Kit.Mono(d, "Publisher.exe --game " + Shared.Game, 6));
        // skin.json still matches the untouched copy from Bin.
        Assert.Equal(File.ReadAllText(Kit.P(Kit.Bin, "skin.json")), File.ReadAllText(Kit.P(d, "skin.json")));
        Assert.False(Directory.Exists(Kit.P(d, "output")));
    }

    [Fact]
    public void GameFolderPublishesASignedManifestFilesByHashAndThePlayersZip()
    {
        // Fetch reads the static skin and server, so both are set before it runs.
        Program.S = Shared.Skin();
        Program.Server = Shared.Web.Url;
        var m = Updater.Fetch();
        // logs/x.log is excluded, and the patcher and skin.json are added beside the game's files.
        Assert.Equal(new[] { "My_ServerPatcher.exe", "data/a.dat", "game.exe", "settings.ini", "skin.json" }, m.files.Select(f => f.p));
        // Only the keep pattern marks an entry once.
        Assert.Equal(new[] { "settings.ini" }, m.files.Where(f => f.once).Select(f => f.p));
        // Files with equal content share one stored copy, so the stored names equal the distinct
        // hashes.
        Assert.Equal(m.files.Select(f => f.h).Distinct().OrderBy(h => h), Stored(Kit.P(Shared.Pub, "output/patch")));
        // Only the first news line survives. The line with blank text after its bar and the line
        // without a bar are dropped, and the text keeps every bar after the first.
        Assert.Equal("12/01", m.news.Single().d);
        Assert.Equal("Hello | all", m.news.Single().en);
        Assert.True(File.Exists(Kit.P(Shared.Pub, "output/patch/My_ServerPatcher.exe")));
        // impronte.json records the source paths it hashed.
        Assert.Contains(Kit.P(Shared.Game, "data/a.dat"), File.ReadAllText(Kit.P(Shared.Pub, "impronte.json")));
        // The version counter starts at 1 with the first publish.
        Assert.Equal("1", File.ReadAllText(Kit.P(Shared.Pub, "versione.txt")));
        // The players' zip holds exactly the patcher and its skin.
        using (var zip = ZipFile.OpenRead(Kit.P(Shared.Pub, "output/My_ServerPatcher_for_players.zip")))
            Assert.Equal(new[] { "My_ServerPatcher.exe", "skin.json" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
    }

    [Fact]
    public void FormSettingsComeBackFromPublishJsonAfterAFolderPublish()
    {
        var d = Kit.PublisherDir(true);
        // The values hold quotes, a backslash and CRLF line breaks, so the round trip through
        // publish.json is tested on them.
        var f = Kit.Form(d, 0, "exclude", "*.log;junk\\*", "keep", "settings.ini", "host", "me@host", "ftpPass", "it's \"secret\"", "news", "12/01 | one\r\n12/02 | two");
        Assert.Contains("Done.", Kit.Press(f));
        Assert.True(File.Exists(Kit.P(d, "output/patch/manifest.txt")));
        var typed = Kit.Get<Dictionary<string, Control>>(f, "box");
        // A new form on the same folder reads publish.json back, and every box must come back as
        // typed.
        var back = Kit.Get<Dictionary<string, Control>>(new PublishForm(d, Kit.P(d, "Patcher.exe")), "box");
        foreach (var k in typed.Keys) Assert.Equal(typed[k].Text, back[k].Text);
        f.Close();
    }

    [Fact]
    public void SshSendsOnlyTheMissingHashesThenThePatcherAndTheManifest()
    {
        var d = Kit.PublisherDir(true);
        var site = Kit.P(Kit.Temp(), "patch");
        // The remote folder is on this machine, reached by an SSH login as root to 127.0.0.1.
        var f = Kit.Form(d, 1, "host", "root@127.0.0.1", "remote", site);
        Assert.Contains("Published version 1.", Kit.Press(f));
        // The remote store ends with the same hash names as the local one, an identical manifest,
        // the patcher, and no .tmp files left.
        Assert.Equal(Stored(Kit.P(d, "output/patch")), Stored(site));
        Assert.Equal(File.ReadAllBytes(Kit.P(d, "output/patch/manifest.txt")), File.ReadAllBytes(Kit.P(site, "manifest.txt")));
        Assert.True(File.Exists(Kit.P(site, "Patcher.exe")));
        Assert.Empty(Directory.GetFiles(site, "*.tmp", SearchOption.AllDirectories));
        // The second run finds every hash already there, so it sends 0 files but still raises the
        // version to 2.
        var again = Kit.Press(f);
        Assert.Contains("Sending 0 files over SSH", again);
        Assert.Contains("Published version 2.", again);
        f.Close();
    }

    [Fact]
    public void FtpStoresEveryFileThenTheManifestAndAFailedRunKeepsTheVersion()
    {
        var d = Kit.PublisherDir(true);
        var root = Kit.Temp();
        int port = Kit.FreePort();
        var f = Kit.Form(d, 2, "host", "127.0.0.1:" + port, "remote", "/site/patch", "ftpUser", "owner", "ftpPass", "secret");
        // pyftpdlib serves root with write access for the owner login on the freed port.
        using (var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -u owner -P secret -d " + root) { UseShellExecute = false }))
            try
            {
                // Waits up to 100 × 100 ms for the FTP server to accept connections before
                // pressing Publish.
                for (int i = 0; i < 100; i++) try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { System.Threading.Thread.Sleep(100); }
                Assert.Contains("Published version 1.", Kit.Press(f));
            }
            finally { ftp.Kill(); ftp.WaitForExit(); }
        // The remote /site/patch lies under the server's root folder.
        var site = Kit.P(root, "site/patch");
        Assert.Equal(Stored(Kit.P(d, "output/patch")), Stored(site));
        Assert.Equal(File.ReadAllBytes(Kit.P(d, "output/patch/manifest.txt")), File.ReadAllBytes(Kit.P(site, "manifest.txt")));
        Assert.True(File.Exists(Kit.P(site, "Patcher.exe")));
        Assert.Empty(Directory.GetFiles(site, "*.tmp", SearchOption.AllDirectories));
        // A new form restores the FTP mode from publish.json.
        Assert.Equal(2, Kit.Get<ComboBox>(new PublishForm(d, Kit.P(d, "Patcher.exe")), "mode").SelectedIndex);

        // With the server gone the run fails, and the next one gets the same number.
        Assert.Contains("FAILED", Kit.Press(f));
        // The failed run did not raise the counter.
        Assert.Equal("1", File.ReadAllText(Kit.P(d, "versione.txt")));
        f.Close();
    }
}
