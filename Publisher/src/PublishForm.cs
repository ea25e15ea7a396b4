/*
 * Publishes a game client folder as a signed update. `Run` scans the folder, drops excluded files,
 * and hashes the rest through a size-and-time cache. It then writes a manifest that holds a base64
 * RSA signature, a newline and a JSON payload, and stores each file once under its hash. After
 * that it can upload only the hashes the server lacks, over ssh/scp or FTP. Settings round-trip
 * through publish.json via the `box` text boxes. The version number in versione.txt is advanced
 * only after every step has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class PublishForm : Form
{
    /// <summary>
    /// The limit is raised to 256 MB so that large hash caches and manifests still serialize and
    /// deserialize.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 256 * 1024 * 1024 };

    /// <summary>
    /// Each row holds a key, a label and a tooltip. The constructor adds the first three rows by
    /// hand and the rest through Skip(3), so the order of rows here matters.
    /// </summary>
    static readonly string[][] Fields = new[]
    {
        new[] { "gameDir", "Game folder", "The folder that contains your game client. Everything inside is published." },
        new[] { "exclude", "Never publish", "Semicolon separated patterns, e.g. *.log;screenshot\\*" },
        new[] { "keep", "Player files", "Files downloaded once and never overwritten (player settings). Semicolon separated." },
        new[] { "host", "Server / host", "SSH: user@host   FTP: host name" },
        new[] { "remote", "Remote folder", "Folder that your update address points to, e.g. /var/www/patch" },
        new[] { "sshKey", "SSH key file", "Private key for SSH. Leave empty to use your default key." },
        new[] { "ftpUser", "FTP user", "" },
        new[] { "ftpPass", "FTP password", "Stored only on this PC, in publish.json." },
    };

    string dir, patcherExe;
    string CfgPath { get { return Path.Combine(dir, "publish.json"); } }
    /// <summary>
    /// Holds the settings loaded from publish.json, all as strings, because every value was
    /// ToString'd on load.
    /// </summary>
    readonly Dictionary<string, string> cfg = new Dictionary<string, string>();
    /// <summary>
    /// Maps each settings key to its input control. SaveCfg writes back every key found here, and
    /// that includes "news".
    /// </summary>
    readonly Dictionary<string, Control> box = new Dictionary<string, Control>();
    readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White };
    readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 16 };
    readonly Button go = new Button { Text = "Publish", AutoSize = true, Height = 30 };
    readonly ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    public bool LauncherZip;
    /// <summary>
    /// Maps a published name to a local file path. Run publishes these entries in place of any
    /// scanned file with the same name, and puts them in the players' zip.
    /// </summary>
    public Dictionary<string, string> Extras = new Dictionary<string, string>();

    public PublishForm(string skinDir, string exe)
    {
        dir = skinDir; patcherExe = exe;
        Text = "Publish updates";
        ClientSize = new Size(760, 640);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9);

        // Each value is stored with ToString, so JSON numbers such as the mode come back as text.
        // A null value becomes an empty string.
        if (File.Exists(CfgPath))
            foreach (var kv in Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(CfgPath)))
                cfg[kv.Key] = kv.Value == null ? "" : kv.Value.ToString();

        var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var tips = new ToolTip();
        AddRow(t, "Game folder", Field("gameDir", tips, browse: true));
        AddRow(t, "Never publish", Field("exclude", tips, browse: false));
        AddRow(t, "Player files", Field("keep", tips, browse: false));

        mode.Items.AddRange(new object[] { "Folder on this PC (upload it yourself)", "SSH server (scp)", "FTP server" });
        // The saved mode is clamped to 0–2, so a value of 5 selects the FTP row. A non-numeric
        // value makes int.Parse throw.
        mode.SelectedIndex = Math.Max(0, Math.Min(2, int.Parse(Get("mode", "0"))));
        AddRow(t, "Send to", mode);

        foreach (var f in Fields.Skip(3)) AddRow(t, f[1], Field(f[0], tips, false));
        ((TextBox)box["ftpPass"]).UseSystemPasswordChar = true;
        // The news box is built here rather than through Field because "news" has no row in
        // Fields, where First would throw. The literal two-character \n sequences saved by SaveCfg
        // are turned back into real line breaks.
        var news = new TextBox { Multiline = true, Height = 70, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
            Text = Get("news", "").Replace("\\n", "\r\n") };
        box["news"] = news;
        tips.SetToolTip(news, "One line per news: date | text. Newest first. Shown in the patcher's news panel.");
        AddRow(t, "News", news);
        go.Click += (sender, e) => Start();

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 4, 0, 0) };
        bottom.Controls.Add(go);
        bottom.Controls.Add(new Label { Text = "Players get the new files the next time they open the patcher.", AutoSize = true, Margin = new Padding(12, 8, 0, 0) });

        Controls.Add(log);
        Controls.Add(bar);
        Controls.Add(bottom);
        Controls.Add(t);
        // Docking follows z-order, so bringing the fill-docked log to the front makes it take only
        // the space that the top and bottom docked controls leave.
        log.BringToFront();
    }

    public void RunNow(string game)
    {
        // Reading Handle creates the window handle, which Say and Progress need before BeginInvoke
        // can be called on a form that was never shown.
        var h = Handle;
        box["gameDir"].Text = game;
        var skin = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "skin.json"), Encoding.UTF8));
        // Runs synchronously in folder mode (0), with the marker from skin.json or the fallback
        // ".aegis_patch".
        Run(0, skin.ContainsKey("marker") ? skin["marker"].ToString() : ".aegis_patch");
    }

    string Get(string k, string d) { string v; return cfg.TryGetValue(k, out v) ? v : d; }

    Control Field(string key, ToolTip tips, bool browse)
    {
        var defs = new Dictionary<string, string> { { "exclude", "*.log;*.tmp;*.parte;*.vecchio;Thumbs.db" }, { "keep", "" } };
        // The exclude box gets a default pattern list when nothing is saved, and every other key
        // falls back to an empty string.
        var tb = new TextBox { Dock = DockStyle.Fill, Text = Get(key, defs.ContainsKey(key) ? defs[key] : "") };
        box[key] = tb;
        var f = Fields.First(x => x[0] == key);
        if (f[2] != "") tips.SetToolTip(tb, f[2]);
        if (!browse) return tb;
        var pnl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Height = 26 };
        pnl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pnl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var b = new Button { Text = "...", Width = 30 };
        b.Click += (sender, e) => { using (var dialog = new FolderBrowserDialog()) if (dialog.ShowDialog() == DialogResult.OK) tb.Text = dialog.SelectedPath; };
        pnl.Controls.Add(tb); pnl.Controls.Add(b);
        return pnl;
    }

    static void AddRow(TableLayoutPanel t, string label, Control c)
    {
        t.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 3, 0) });
        c.Dock = DockStyle.Fill;
        t.Controls.Add(c);
    }

    string V(string k) { return ((TextBox)box[k]).Text.Trim(); }

    /// <summary>
    /// Marshals the log update onto the UI thread, because Run calls this from a thread-pool
    /// thread.
    /// </summary>
    void Say(string text) { BeginInvoke(new Action(() => log.AppendText(text + "\r\n"))); }
    void Progress(int pct) { BeginInvoke(new Action(() => bar.Value = Math.Max(0, Math.Min(100, pct)))); }

    void SaveCfg()
    {
        // Line breaks in news are stored as a literal backslash-n, so each entry stays on one line
        // in the JSON.
        foreach (var k in box.Keys) cfg[k] = k == "news" ? V(k).Replace("\r\n", "\\n") : V(k);
        cfg["mode"] = mode.SelectedIndex.ToString();
        File.WriteAllText(CfgPath, Json.Serialize(cfg), new UTF8Encoding(false));
    }

    void Start()
    {
        if (!Directory.Exists(V("gameDir"))) { MessageBox.Show("Choose the game folder first."); return; }
        if (!File.Exists(patcherExe)) { MessageBox.Show("Create the patcher first (button \"Create patcher\"), then publish."); return; }
        if (!File.Exists(Path.Combine(dir, "chiave_privata.xml"))) { MessageBox.Show("No signing key yet. Press \"Create patcher\" once."); return; }
        SaveCfg();
        go.Enabled = false; log.Clear(); bar.Value = 0;
        // The mode and marker are read here on the UI thread and passed to the worker as values.
        int sel = mode.SelectedIndex;
        var skin = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "skin.json"), Encoding.UTF8));
        string marker = skin.ContainsKey("marker") ? skin["marker"].ToString() : ".aegis_patch";
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Any exception ends the run with a FAILED line. The button is re-enabled whether the
            // run succeeded or not.
            try { Run(sel, marker); }
            catch (Exception ex) { Say("FAILED: " + ex.Message); }
            BeginInvoke(new Action(() => go.Enabled = true));
        });
    }

    /// <summary>
    /// Turns a wildcard into an anchored, case-insensitive regex in which * means any text and ?
    /// means one character. The regex is tried against the whole relative path and then against the
    /// bare file name. For example, "*.log" matches "logs\a.log" through the name, and
    /// "screenshot\*" matches "screenshot\x.png" through the path.
    /// </summary>
    static bool Match(string path, string pattern)
    {
        var rx = "^" + Regex.Escape(pattern.Replace('/', '\\')).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(path.Replace('/', '\\'), rx, RegexOptions.IgnoreCase) || Regex.IsMatch(Path.GetFileName(path), rx, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns the SHA-256 of the file as 64 lowercase hex characters, reading it through a 1 MB
    /// buffer.
    /// </summary>
    static string Hash(string path)
    {
        using (var sh = SHA256.Create())
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            return BitConverter.ToString(sh.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Name is the published path with '/' separators, Path is the local source, and Once marks
    /// player files that are downloaded once.
    /// </summary>
    class Item { public string Name, Path, Hash; public long Size; public bool Once; }

    void Run(int mode, string marker)
    {
        string game = V("gameDir");
        // The marker and "*.parte" are always excluded, whatever the user typed.
        var excludes = V("exclude").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Concat(new[] { marker, "*.parte" }).ToArray();
        var keeps = V("keep").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        var cacheFile = Path.Combine(dir, "impronte.json");
        // The cache is keyed by full local path and holds the length, the last write time in
        // milliseconds, and the hash.
        var cache = File.Exists(cacheFile) ? Json.Deserialize<Dictionary<string, object[]>>(File.ReadAllText(cacheFile)) : new Dictionary<string, object[]>();
        var selfName = Path.GetFileName(patcherExe);

        var items = new List<Item>();
        var all = Directory.GetFiles(game, "*", SearchOption.AllDirectories);
        Say("Scanning " + all.Length + " files...");
        int scanned = 0;
        foreach (var f in all)
        {
            var rel = f.Substring(game.Length).TrimStart(Path.DirectorySeparatorChar);
            if (excludes.Any(x => Match(rel, x))) continue;
            // The patcher is skipped during the scan and added again from patcherExe, so the
            // current build is always the one published.
            if (string.Equals(rel, selfName, StringComparison.OrdinalIgnoreCase)) continue;
            items.Add(MakeItem(rel.Replace('\\', '/'), f, keeps.Any(x => Match(rel, x)), cache));
            // The scan fills 0–40 % of the bar. For example, 100 of 200 files gives 20.
            if (++scanned % 50 == 0) Progress(scanned * 40 / all.Length);
        }
        items.Add(MakeItem(selfName, patcherExe, false, cache));

        // An extra replaces any item with the same name, compared without regard to case.
        foreach (var kv in Extras) { items.RemoveAll(i => string.Equals(i.Name, kv.Key, StringComparison.OrdinalIgnoreCase)); items.Add(MakeItem(kv.Key, kv.Value, false, cache)); }
        File.WriteAllText(cacheFile, Json.Serialize(cache));
        // The shift by 20 converts bytes to whole MB, so 5,242,880 bytes shows as 5.
        Say(items.Count + " files, " + (items.Sum(x => x.Size) >> 20) + " MB.");

        var verFile = Path.Combine(dir, "versione.txt");
        // A file holding "7" gives version 8, and a missing file gives version 1.
        int ver = File.Exists(verFile) ? int.Parse(File.ReadAllText(verFile).Trim()) + 1 : 1;
        var news = new List<object>();
        foreach (var line in V("news").Replace("\r", "").Split('\n'))
        {
            // The line is split only at the first bar, so "v2 | a | b" gives the date "v2" and the
            // text "a | b". Lines with no bar, or with empty text, are dropped.
            var p = line.Split(new[] { '|' }, 2);
            if (p.Length == 2 && p[1].Trim() != "")
                news.Add(new Dictionary<string, object> { { "d", p[0].Trim() }, { "en", p[1].Trim() }, { "it", p[1].Trim() } });
        }
        // Items are sorted by ordinal name so that the payload order is deterministic.
        var list = items.OrderBy(i => i.Name, StringComparer.Ordinal)
            .Select(i => { var d = new Dictionary<string, object> { { "p", i.Name }, { "s", i.Size }, { "h", i.Hash } }; if (i.Once) d["once"] = true; return d; }).ToList();
        var payload = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "version", ver }, { "files", list }, { "news", news }, { "remove", new object[0] } }));
        string sig;
        using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(dir, "chiave_privata.xml")));
            // Signs the exact UTF-8 payload bytes with SHA-256. The signature then heads the
            // manifest, followed by a newline and the payload.
            sig = Convert.ToBase64String(rsa.SignData(payload, "SHA256"));
        }
        var manifest = Encoding.UTF8.GetBytes(sig + "\n" + Encoding.UTF8.GetString(payload));

        var outDir = Path.Combine(dir, "output", "patch");
        var files = Path.Combine(outDir, "files");
        Directory.CreateDirectory(files);
        foreach (var it in items)
        {
            var dst = Path.Combine(files, it.Hash);
            // Files are content-addressed, so a hash that is already present, or two items with
            // identical content, cause only one copy.
            if (!File.Exists(dst)) File.Copy(it.Path, dst);
        }
        File.WriteAllBytes(Path.Combine(outDir, "manifest.txt"), manifest);
        File.Copy(patcherExe, Path.Combine(outDir, selfName), true);
        Say("Prepared version " + ver + " in " + outDir);

        // Ready-made package for players
        if (LauncherZip)
        {
            var z = Path.Combine(dir, "output", Path.GetFileNameWithoutExtension(selfName) + "_for_players.zip");
            // Create mode needs the zip to be absent, so any zip from a previous run is removed
            // first.
            if (File.Exists(z)) File.Delete(z);
            using (var zip = ZipFile.Open(z, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(patcherExe, selfName);
                foreach (var kv in Extras) zip.CreateEntryFromFile(kv.Value, kv.Key);
            }
            Say("Give this file to your players: " + z);
        }

        // The bar is set to 55 % before uploading, and the uploaders fill it from 55 to 95 %.
        Progress(55);
        if (mode == 1) Scp(items, manifest, files);
        else if (mode == 2) Ftp(items, manifest, files);

        // The version is saved only after any upload finishes. A run that throws earlier reuses
        // the same number next time.
        File.WriteAllText(verFile, ver.ToString());
        Progress(100);
        Say(mode == 0 ? "Done. Upload the contents of the 'patch' folder to your update address."
                       : "Published version " + ver + ".");
    }

    static Item MakeItem(string name, string path, bool once, Dictionary<string, object[]> cache)
    {
        var fi = new FileInfo(path);
        object[] c;
        string h;
        // The hash is reused only when both the length and the millisecond write time match. Ticks
        // divided by 10000 turns 100 ns ticks into milliseconds.
        if (cache.TryGetValue(path, out c) && Convert.ToInt64(c[0]) == fi.Length && Convert.ToInt64(c[1]) == fi.LastWriteTimeUtc.Ticks / 10000)
            h = (string)c[2];
        else { h = Hash(path); cache[path] = new object[] { fi.Length, fi.LastWriteTimeUtc.Ticks / 10000, h }; }
        return new Item { Name = name, Path = path, Hash = h, Size = fi.Length, Once = once };
    }

    /// <summary>
    /// Runs a console program with no window and returns its stdout followed by its stderr, with
    /// the exit code in code.
    /// </summary>
    string Run(string exe, string args, out int code)
    {
        using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(); code = p.ExitCode;
            return o;
        }
    }

    /// <summary>
    /// Yields -i "path" plus a trailing space, or an empty string so that ssh uses its default key.
    /// </summary>
    string KeyArg { get { return V("sshKey") == "" ? "" : "-i \"" + V("sshKey") + "\" "; } }

    /// <summary>
    /// Single-quotes a value for the remote POSIX shell, writing each ' as '\''. Double quotes are
    /// escaped because the whole remote command sits inside double quotes on the ssh command line.
    /// </summary>
    static string Sq(string s) { return "'" + s.Replace("'", "'\\''").Replace("\"", "\\\"") + "'"; }

    void Scp(List<Item> items, byte[] manifest, string files)
    {
        string host = V("host"), rdir = V("remote").TrimEnd('/');
        if (host == "" || rdir == "") throw new Exception("Fill in Server and Remote folder.");
        int code;
        // BatchMode stops ssh from prompting, so it fails instead. The same call creates the files
        // folder and lists the hashes already on the server.
        string have = Run("ssh", KeyArg + "-o BatchMode=yes \"" + host + "\" \"mkdir -p " + Sq(rdir + "/files") + " && ls " + Sq(rdir + "/files") + "\"", out code);
        if (code != 0) throw new Exception("SSH failed: " + have.Trim());
        var set = new HashSet<string>(have.Split(new[] { '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        // Only hashes missing on the server are sent, and each is sent once even when several
        // items share it.
        var send = items.Where(i => !set.Contains(i.Hash)).GroupBy(i => i.Hash).Select(g => g.First()).ToList();
        Say("Sending " + send.Count + " files over SSH...");
        long total = Math.Max(1, send.Sum(i => i.Size)), done = 0;
        foreach (var it in send)
        {
            // Each file is uploaded under a .tmp name and then moved into place, so a half-sent
            // file never appears under its hash name.
            var tmp = rdir + "/files/" + it.Hash + ".tmp";
            Run("scp", KeyArg + "-q \"" + it.Path + "\" \"" + host + ":" + tmp + "\"", out code);
            if (code != 0) throw new Exception("Upload failed: " + it.Name);
            Run("ssh", KeyArg + "\"" + host + "\" \"chmod 644 " + Sq(tmp) + " && mv " + Sq(tmp) + " " + Sq(rdir + "/files/" + it.Hash) + "\"", out code);
            if (code != 0) throw new Exception("Upload failed: " + it.Name);
            done += it.Size;
            // Progress is weighted by bytes. Half of total sent gives 55 + 20 = 75.
            Progress(55 + (int)(40 * done / total));
            Say("  " + it.Name);
        }
        var selfName = Path.GetFileName(patcherExe);
        foreach (var pair in new[] { Tuple.Create(Path.Combine(Path.GetDirectoryName(files), "manifest.txt"), "manifest.tmp"), Tuple.Create(patcherExe, selfName + ".tmp") })
        {
            Run("scp", KeyArg + "-q \"" + pair.Item1 + "\" \"" + host + ":" + rdir + "/" + pair.Item2 + "\"", out code);
            if (code != 0) throw new Exception("Upload failed: " + pair.Item2);
        }
        // The patcher is renamed into place before the manifest, and the manifest goes last.
        // Players therefore see a new manifest only once every file it lists is present.
        Run("ssh", KeyArg + "\"" + host + "\" \"cd " + Sq(rdir) + " && chmod 644 manifest.tmp " + Sq(selfName + ".tmp") + " && mv " + Sq(selfName + ".tmp") + " " + Sq(selfName) + " && mv manifest.tmp manifest.txt\"", out code);
        if (code != 0) throw new Exception("Could not finish the upload.");
    }

    FtpWebRequest Ftp(string path, string method)
    {
        string h = V("host"); if (!h.StartsWith("ftp://")) h = "ftp://" + h;
        var req = (FtpWebRequest)WebRequest.Create(h.TrimEnd('/') + "/" + path.TrimStart('/'));
        req.Method = method;
        req.Credentials = new NetworkCredential(V("ftpUser"), V("ftpPass"));
        // Passive binary transfers are used, and because KeepAlive is false each request closes
        // its connection.
        req.UsePassive = true; req.UseBinary = true; req.KeepAlive = false;
        return req;
    }

    void FtpSend(string path, string file)
    {
        var req = Ftp(path, WebRequestMethods.Ftp.UploadFile);
        using (var s = req.GetRequestStream())
        using (var f = File.OpenRead(file)) f.CopyTo(s, 131072);
        req.GetResponse().Close();
    }

    void FtpSend(string path, byte[] data)
    {
        var req = Ftp(path, WebRequestMethods.Ftp.UploadFile);
        using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        req.GetResponse().Close();
    }

    void FtpMove(string from, string to)
    {
        var req = Ftp(from, WebRequestMethods.Ftp.Rename); req.RenameTo = Path.GetFileName(to);
        // If the rename fails, the target is deleted and the rename is tried once more. A failure
        // on that second rename propagates.
        try { req.GetResponse().Close(); }
        catch (WebException)
        {
            // Some servers refuse to rename over an existing file
            try { Ftp(to, WebRequestMethods.Ftp.DeleteFile).GetResponse().Close(); } catch (WebException) { }
            var r = Ftp(from, WebRequestMethods.Ftp.Rename); r.RenameTo = Path.GetFileName(to); r.GetResponse().Close();
        }
    }

    void Ftp(List<Item> items, byte[] manifest, string files)
    {
        string rdir = V("remote").Trim('/');
        if (V("host") == "") throw new Exception("Fill in Server.");
        // create directories left to right
        var cur = "";
        foreach (var part in (rdir + "/files").Split('/').Where(x => x != ""))
        {
            cur += "/" + part;
            // Errors are ignored because a folder may already exist. For "var/patch" this creates
            // /var, /var/patch and /var/patch/files in order.
            try { Ftp(cur, WebRequestMethods.Ftp.MakeDirectory).GetResponse().Close(); }
            catch (WebException) { }
        }
        var have = new HashSet<string>();
        try
        {
            var req = Ftp(rdir + "/files/", WebRequestMethods.Ftp.ListDirectory);
            using (var resp = req.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream()))
                foreach (var n in rd.ReadToEnd().Split('\n')) have.Add(Path.GetFileName(n.Trim()));
        }
        catch (WebException ex) { throw new Exception("FTP failed: " + ex.Message); }

        var send = items.Where(i => !have.Contains(i.Hash)).GroupBy(i => i.Hash).Select(g => g.First()).ToList();
        Say("Sending " + send.Count + " files over FTP...");
        long total = Math.Max(1, send.Sum(i => i.Size)), done = 0;
        foreach (var it in send)
        {
            FtpSend(rdir + "/files/" + it.Hash + ".tmp", it.Path);
            FtpMove(rdir + "/files/" + it.Hash + ".tmp", rdir + "/files/" + it.Hash);
            done += it.Size;
            Progress(55 + (int)(40 * done / total));
            Say("  " + it.Name);
        }
        var selfName = Path.GetFileName(patcherExe);
        // Every hashed file is uploaded first, then the patcher, and the manifest last. Each goes
        // through a .tmp name followed by a rename, matching the order used for SSH.
        FtpSend(rdir + "/" + selfName + ".tmp", patcherExe);
        FtpMove(rdir + "/" + selfName + ".tmp", rdir + "/" + selfName);
        FtpSend(rdir + "/manifest.tmp", manifest);
        FtpMove(rdir + "/manifest.tmp", rdir + "/manifest.txt");
    }
}
