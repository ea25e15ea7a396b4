/*
 * Loads settings from a skin.json beside the executable or from the embedded copy, applies
 * command-line overrides, picks the install folder, and opens one window per folder under a named
 * mutex. Updater works inside that folder. Fetch downloads the file list and verifies its
 * signature. Run checks local files against the list, using a hash cache kept in the marker file.
 * It then downloads missing or changed files with resume and retries, and deletes listed
 * leftovers. Run returns true when it has replaced the launcher's own executable, and in that case
 * it downloads nothing else.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// While this is false, T always returns its English argument.
    /// </summary>
    public static readonly bool Italian = false;

    public static Skin S;
    public static string Server;
    public static bool Preview;
    public static string Here;
    public static string Game { get { return S.game; } }
    public static string T(string it, string en) { return Italian ? it : en; }

    [STAThread]
    private static void Main(string[] args)
    {
        Assembly me = Assembly.GetExecutingAssembly();
        Here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        string beside = Path.Combine(Here, "skin.json");
        try
        {
            // A skin.json beside the executable takes priority over the embedded resource.
            if (File.Exists(beside))
                S = new JavaScriptSerializer().Deserialize<Skin>(File.ReadAllText(beside, Encoding.UTF8));
            else
                using (StreamReader r = new StreamReader(me.GetManifestResourceStream("skin.json"), Encoding.UTF8))
                    S = new JavaScriptSerializer().Deserialize<Skin>(r.ReadToEnd());
        }
        catch (Exception e)
        {
            // Any read or parse error ends the program before a window opens.
            MessageBox.Show("skin.json could not be read. Check commas and quotes.\n\n" + e.Message,
                "Patcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The first line of credit.txt becomes the credit text and the second, if present, the
        // link. Both override skin.json. Without the resource, the skin's values stay.
        Stream cr = me.GetManifestResourceStream("credit.txt");
        if (cr != null)
            using (StreamReader r = new StreamReader(cr))
            {
                string[] lines = r.ReadToEnd().Replace("\r", "").Split('\n');
                S.creditText = lines[0].Trim();
                S.creditUrl = lines.Length > 1 ? lines[1].Trim() : "";
            }
        // An empty string in skin.json would blank a label, so each field falls back to the same
        // default as its initializer.
        if (string.IsNullOrEmpty(S.communityTitle)) S.communityTitle = "Our community";
        if (string.IsNullOrEmpty(S.communityText)) S.communityText = "News, events and help on Discord";
        if (string.IsNullOrEmpty(S.joinText)) S.joinText = "Join the Discord";
        if (string.IsNullOrEmpty(S.newsTitle)) S.newsTitle = "News";
        if (string.IsNullOrEmpty(S.playText)) S.playText = "PLAY";
        if (string.IsNullOrEmpty(S.waitText)) S.waitText = "WAIT";
        if (string.IsNullOrEmpty(S.settingsLabel)) S.settingsLabel = "Settings";
        if (string.IsNullOrEmpty(S.readyText)) S.readyText = "The game is up to date.";
        if (string.IsNullOrEmpty(S.connectText)) S.connectText = "Connecting...";
        // The trailing slash lets Request append "manifest.txt" or "files/<hash>" directly.
        Server = S.patchUrl.EndsWith("/") ? S.patchUrl : S.patchUrl + "/";

        // --preview takes no value, so it is removed before pairing. Otherwise "--preview --server
        // X" would pair --preview with --server.
        Preview = args.Contains("--preview");
        args = args.Where(a => a != "--preview").ToArray();
        Point? at = null;
        string foto = null;
        // The remaining arguments are read as name/value pairs. A lone trailing argument and
        // unknown names are ignored, and a later pair overrides an earlier one.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--server") Server = args[i + 1].EndsWith("/") ? args[i + 1] : args[i + 1] + "/";
            if (args[i] == "--foto") foto = args[i + 1];
            if (args[i] == "--preview") Preview = true;
            if (args[i] == "--pos") at = ParsePoint(args[i + 1]);
        }
        // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

        string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // If the game executable or the marker file already sits beside the launcher, that folder
        // is the install. Otherwise the install is the folderName subfolder.
        bool inPlace = File.Exists(Path.Combine(folder, Game)) || File.Exists(Path.Combine(folder, Updater.Marker));
        string dir = inPlace ? folder : Path.Combine(folder, S.folderName);

        bool single;
        // The name joins the skin name with the hash of the lowercased folder path. Launchers for
        // the same folder share one mutex, while different folders run side by side. A second
        // instance for the same folder exits silently. The mutex is held until Application.Run
        // returns.
        using (Mutex once = new Mutex(true, "AegisPatcher_" + S.name + dir.ToLowerInvariant().GetHashCode(), out single))
        {
            if (!single) return;
            string pos = Path.Combine(dir, "posizione_finestra.txt");
            // A --pos argument takes priority over the saved position file.
            if (!at.HasValue && File.Exists(pos))
                at = ParsePoint(File.ReadAllText(pos));
            Application.EnableVisualStyles();
            Application.Run(new Window(dir, at, foto));
        }
    }

    /// <summary>
    /// Takes the first and last pieces, so "120, 40" splits into "120", "", "40" and gives (120,
    /// 40). Anything with fewer than two pieces or non-numeric ends gives null.
    /// </summary>
    private static Point? ParsePoint(string text)
    {
        string[] v = text.Trim().Split(',', ' ');
        int x, y;
        if (v.Length >= 2 && int.TryParse(v[0], out x) && int.TryParse(v[v.Length - 1], out y))
            return new Point(x, y);
        return null;
    }
}

internal class Updater
{
    private readonly string dir;
    /// <summary>
    /// Keys are relative paths, compared case-insensitively. Each value is path, length, UTC write
    /// ticks and hash, the same fields as one '|'-joined line of the marker file.
    /// </summary>
    private readonly Dictionary<string, string[]> cache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    public Updater(string dir) { this.dir = Path.GetFullPath(dir); }
    public static string Marker { get { return Program.S.marker; } }

    /// <summary>
    /// The first line is a base64 RSA signature over the exact UTF-8 bytes after the first '\n'.
    /// The rest is JSON. A failed check throws before anything is parsed.
    /// </summary>
    public static Manifest Fetch()
    {
        string text;
        using (WebResponse r = Request("manifest.txt", 0).GetResponse())
        using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            text = s.ReadToEnd();
        int cut = text.IndexOf('\n');
        byte[] sig = Convert.FromBase64String(text.Substring(0, cut).Trim());
        byte[] payload = Encoding.UTF8.GetBytes(text.Substring(cut + 1));
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
        {
            key.FromXmlString(Program.S.publicKey);
            if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig))
                throw new InvalidDataException(Program.T("Firma degli aggiornamenti non valida.", "Invalid update signature."));
        }
        JavaScriptSerializer json = new JavaScriptSerializer();
        // This raises the serializer's default length limit to 64 MB for large file lists.
        json.MaxJsonLength = 64 * 1024 * 1024;
        return json.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
    }

    private static HttpWebRequest Request(string path, long from)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Program.Server + path);
        r.UserAgent = "AegisPatcher"; r.Timeout = 30000; r.ReadWriteTimeout = 30000;
        r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        // A nonzero offset sends a Range header from that byte to the end, which Download uses to
        // resume.
        if (from > 0) r.AddRange(from);
        return r;
    }

    /// <summary>
    /// Resolves the path under the install folder and throws if it lands outside, so "../x.dll" is
    /// refused. Every manifest path goes through here.
    /// </summary>
    private string Local(string relative)
    {
        string full = Path.GetFullPath(Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(relative);
        return full;
    }

    /// <summary>
    /// Produces lowercase hex without dashes, the same form as Entry.h, reading with a 1 MB buffer.
    /// </summary>
    private static string Hash(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Stores the file's current size and write time with the manifest hash. Current then trusts
    /// that hash while both stay unchanged.
    /// </summary>
    private void Remember(Entry e)
    {
        FileInfo i = new FileInfo(Local(e.p));
        cache[e.p] = new string[] { e.p, i.Length.ToString(), i.LastWriteTimeUtc.Ticks.ToString(), e.h };
    }

    /// <summary>
    /// Returns false for a missing file and true for any existing once entry. A wrong size fails
    /// without hashing. If the cached size and ticks match the file, the stored hash decides.
    /// Otherwise the file is hashed and, on a match, cached.
    /// </summary>
    private bool Current(Entry e)
    {
        FileInfo i = new FileInfo(Local(e.p));
        if (!i.Exists) return false;
        if (e.once) return true;
        if (i.Length != e.s) return false;
        string[] c;
        if (cache.TryGetValue(e.p, out c) && c[1] == i.Length.ToString()
            && c[2] == i.LastWriteTimeUtc.Ticks.ToString())
            return c[3] == e.h;
        if (Hash(i.FullName) != e.h) return false;
        Remember(e);
        return true;
    }

    private void Save()
    {
        File.WriteAllLines(Path.Combine(dir, Marker), cache.Values.Select(c => string.Join("|", c)).ToArray());
    }

    public bool Run(Manifest manifest, Action<string, long, long> report)
    {
        Directory.CreateDirectory(dir);
        foreach (string f in Program.S.folders)
            Directory.CreateDirectory(Path.Combine(dir, f));
        string state = Path.Combine(dir, Marker);
        if (File.Exists(state))
            foreach (string[] c in File.ReadAllLines(state).Select(l => l.Split('|')))
                if (c.Length == 4) cache[c[0]] = c; else File.WriteAllText(state, "");
        List<Entry> todo = new List<Entry>();
        for (int i = 0; i < manifest.files.Count; i++)
        {
            report(Program.T("Controllo dei file...", "Checking files..."), i, manifest.files.Count);
            if (!Current(manifest.files[i])) todo.Add(manifest.files[i]);
        }
        // Saving here keeps the hashes just computed even if a later download fails.
        Save();
        string me = Assembly.GetExecutingAssembly().Location;
        // An entry that resolves to the running executable is handled alone.
        Entry self = todo.FirstOrDefault(e => string.Equals(Local(e.p), me, StringComparison.OrdinalIgnoreCase));
        if (self != null)
        {
            // The running file is moved aside under a new name, and the update is downloaded to
            // its path. On failure the old file is moved back if nothing replaced it, and the
            // error is rethrown.
            string spare = me + ".vecchio";
            File.Delete(spare); File.Move(me, spare);
            try { Download(self, 0, self.s, report); }
            catch { if (!File.Exists(me)) File.Move(spare, me); throw; }
            return true;
        }
        long total = todo.Sum(e => e.s), done = 0;
        DriveInfo d = new DriveInfo(Path.GetPathRoot(dir));
        // 200L << 20 adds 200 MB of headroom. The message shows the total in whole MB, rounded
        // down.
        if (d.AvailableFreeSpace < total + (200L << 20))
            throw new IOException(Program.T("Spazio su disco insufficiente: servono ", "Not enough disk space: you need ") + (total >> 20) + " MB.");
        foreach (Entry e in todo)
        {
            // done accumulates across files so reports show overall progress. Recording each file
            // right after it completes lets an interrupted run skip it next time.
            Download(e, done, total, report);
            done += e.s;
            Remember(e);
            Save();
        }
        foreach (string p in manifest.remove ?? new List<string>()) File.Delete(Local(p));
        return false;
    }

    private void Download(Entry e, long done, long total, Action<string, long, long> report)
    {
        string target = Local(e.p);
        // The first 8 hash characters are part of the temporary name, so a partial file of another
        // version is never resumed.
        string part = target + "." + e.h.Substring(0, 8) + ".parte";
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        for (int tries = 1; ; tries++)
        {
            try
            {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                if (have > e.s) { File.Delete(part); have = 0; }
                // A complete part file skips the request and goes straight to the hash check.
                // Zero-size entries always request.
                if (have < e.s || e.s == 0)
                {
                    using (HttpWebResponse resp = (HttpWebResponse)Request("files/" + e.h, have).GetResponse())
                    using (Stream source = resp.GetResponseStream())
                    {
                        // A server that ignores Range answers 200 with the whole body, so writing
                        // restarts at zero with FileMode.Create.
                        if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                        using (FileStream output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
                        {
                            byte[] buffer = new byte[131072];
                            int got;
                            while ((got = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, got);
                                have += got;
                                // More bytes than the entry's size abort this attempt.
                                if (have > e.s) throw new InvalidDataException(e.p);
                                report(e.p, done + have, total);
                            }
                        }
                    }
                }
                // A short file is retried and resumes from its length. A wrong hash deletes the
                // part, so the retry starts over.
                if (new FileInfo(part).Length < e.s) throw new IOException(e.p);
                if (Hash(part) != e.h) { File.Delete(part); throw new InvalidDataException(e.p); }
            }
            catch (Exception ex)
            {
                // Up to four attempts, retrying only network, I/O and data errors, with waits of
                // 1.5, 3 and 4.5 seconds.
                if (tries >= 4 || !(ex is WebException || ex is IOException || ex is InvalidDataException)) throw;
                Thread.Sleep(1500 * tries);
                continue;
            }
            break;
        }
        // Attributes are reset so a read-only target can be deleted before the part file takes its
        // place.
        if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
        File.Move(part, target);
    }
}
