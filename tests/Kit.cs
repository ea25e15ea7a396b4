using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The window tests share static state (Program.S, one X display), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared steps: fresh folders holding copies of the built programs, runs under Mono, and the
/// patcher's window and the publisher's form driven in this process as the programs drive them.
/// </summary>
static class Kit
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    public static string Temp()
    {
        var d = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string P(string dir, string relative) { return Path.Combine(dir, relative); }

    /// <summary>
    /// Publisher.exe with what it needs beside it; key copies the shared signing key, so no new one
    /// is made.
    /// </summary>
    public static string PublisherDir(bool key)
    {
        var d = Temp();
        foreach (var f in new[] { "Publisher.exe", "Patcher.exe", "skin.json" }) File.Copy(P(Bin, f), P(d, f));
        if (key) File.Copy(P(Shared.Pub, "chiave_privata.xml"), P(d, "chiave_privata.xml"));
        return d;
    }

    /// <summary>
    /// Runs a built program under Mono in its folder. One still running after the wait is ended by
    /// its id, and -1 comes back.
    /// </summary>
    public static int Mono(string dir, string args, int seconds = 90)
    {
        using (var p = Process.Start(new ProcessStartInfo("mono", args) { WorkingDirectory = dir, UseShellExecute = false }))
        {
            if (p.WaitForExit(seconds * 1000)) return p.ExitCode;
            p.Kill(); p.WaitForExit();
            return -1;
        }
    }

    public static void Executable(string file) { Process.Start("chmod", "+x \"" + file + "\"").WaitForExit(); }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// The ids and command lines of the processes whose command line names the folder.
    /// </summary>
    public static Dictionary<int, string> Started(string folder)
    {
        var found = new Dictionary<int, string>();
        foreach (var p in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)))
            try { var line = File.ReadAllText("/proc/" + p + "/cmdline").Replace('\0', ' '); if (line.Contains(folder)) found[int.Parse(p)] = line; }
            catch (IOException) { }
        return found;
    }

    public static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    /// <summary>
    /// Calls a non-public method; a type in place of an object calls a static one.
    /// </summary>
    public static object Call(object o, string method, params object[] args)
    {
        var t = o as Type ?? o.GetType();
        return t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(o is Type ? null : o, args);
    }

    static void Pump(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(120);
        while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
        Application.DoEvents();
        Assert.True(done());
    }

    /// <summary>
    /// A patcher window on the install folder, set up as Program.Main sets it up.
    /// </summary>
    public static Window Open(string dir, Skin skin = null, string server = null)
    {
        Program.S = skin ?? Shared.Skin();
        Program.Server = server ?? Shared.Web.Url;
        Program.Here = Bin;
        return new Window(dir, null, null);
    }

    /// <summary>
    /// Shows the window and waits until Finished has taken the worker's outcome.
    /// </summary>
    public static Window Finish(Window w)
    {
        bool done = false;
        Get<BackgroundWorker>(w, "worker").RunWorkerCompleted += delegate { done = true; };
        w.Show();
        Pump(() => done);
        return w;
    }

    public static Window Patch(string dir, Skin skin = null, string server = null) { return Finish(Open(dir, skin, server)); }

    /// <summary>
    /// A publisher form on the folder with the game folder, the send mode and other boxes filled in
    /// as the owner types them.
    /// </summary>
    public static PublishForm Form(string dir, int mode, params string[] boxes)
    {
        var f = new PublishForm(dir, P(dir, "Patcher.exe"));
        var box = Get<Dictionary<string, Control>>(f, "box");
        box["gameDir"].Text = Shared.Game;
        for (int i = 0; i < boxes.Length; i += 2) box[boxes[i]].Text = boxes[i + 1];
        Get<ComboBox>(f, "mode").SelectedIndex = mode;
        return f;
    }

    /// <summary>
    /// Presses Publish and returns the log once the button is enabled again.
    /// </summary>
    public static string Press(PublishForm f)
    {
        var go = Get<Button>(f, "go");
        f.Show();
        go.PerformClick();
        Pump(() => go.Enabled);
        return Get<TextBox>(f, "log").Text;
    }
}

/// <summary>
/// One game folder published once by Publisher.exe --game, with player files, an exclude and news
/// set in publish.json, and its patch folder served on 127.0.0.1.
/// </summary>
static class Shared
{
    public static readonly string Game = MakeGame();
    public static readonly string Pub = Publish();
    public static readonly Served Web = new Served(Kit.P(Pub, "output/patch"));

    static string MakeGame()
    {
        var g = Kit.Temp();
        Directory.CreateDirectory(Kit.P(g, "data"));
        Directory.CreateDirectory(Kit.P(g, "logs"));
        File.WriteAllText(Kit.P(g, "game.exe"), "#!/bin/sh\npwd > started.txt\necho \"$@\" >> started.txt\n");
        File.WriteAllText(Kit.P(g, "data/a.dat"), "first data");
        File.WriteAllText(Kit.P(g, "settings.ini"), "volume=5");
        File.WriteAllText(Kit.P(g, "logs/x.log"), "not published");
        return g;
    }

    static string Publish()
    {
        var d = Kit.PublisherDir(false);
        File.WriteAllText(Kit.P(d, "publish.json"), "{\"exclude\":\"*.log\",\"keep\":\"settings.ini\",\"news\":\"12/01 | Hello | all\\n12/02 |  \\nno bar\"}");
        Assert.Equal(0, Kit.Mono(d, "Publisher.exe --game " + Game));
        return d;
    }

    /// <summary>
    /// The skin that Publisher wrote, with its public key, read afresh so a test may change it.
    /// </summary>
    public static Skin Skin() { return new JavaScriptSerializer().Deserialize<Skin>(File.ReadAllText(Kit.P(Pub, "skin.json"))); }
}

/// <summary>
/// Serves a folder on 127.0.0.1 as a static web server does, answering a Range request with the
/// rest of the file, and notes each path asked for with its Range.
/// </summary>
sealed class Served : IDisposable
{
    readonly HttpListener web = new HttpListener();
    readonly string root;
    public readonly string Url = "http://127.0.0.1:" + Kit.FreePort() + "/";
    readonly List<string> Asked = new List<string>();

    public Served(string root)
    {
        this.root = root;
        web.Prefixes.Add(Url);
        web.Start();
        new Thread(() => { while (web.IsListening) try { Answer(web.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
    }

    void Answer(HttpListenerContext c)
    {
        string path = c.Request.Url.AbsolutePath, range = c.Request.Headers["Range"];
        lock (Asked) Asked.Add(path + " " + range);
        var file = Kit.P(root, path.TrimStart('/'));
        using (var r = c.Response)
        {
            if (!File.Exists(file)) { r.StatusCode = 404; return; }
            var data = File.ReadAllBytes(file);
            int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
            if (range != null) r.StatusCode = 206;
            r.ContentLength64 = data.Length - from;
            r.OutputStream.Write(data, from, data.Length - from);
        }
    }

    /// <summary>
    /// What was asked for since the last call.
    /// </summary>
    public string[] Take() { lock (Asked) { var a = Asked.ToArray(); Asked.Clear(); return a; } }

    public void Dispose() { web.Close(); }
}
