/*
 * Copies Patcher.exe into an output folder under a file name built from the game's name, after
 * checking skin.json and adding the signing key's public part to it. The steps run in order: read
 * skin.json, check the update address, load or create the key, rewrite skin.json if its key
 * differs, copy the exe, then hand off to PublishForm. The form runs interactively, or through
 * RunNow when started with "--game" and a value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Builds the second program, "Patcher", from your skin.json.
static class PublisherMain {
    [STAThread]
    static void Main(string[] args) {
        // Headless mode needs both "--game" and a following argument, because args[1] is passed to
        // RunNow later.
        bool headless = args.Length >= 2 && args[0] == "--game";
        Application.EnableVisualStyles();
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        string skin = Path.Combine(dir, "skin.json");
        string bin = Path.Combine(dir, "Patcher.exe");
        if (!File.Exists(skin) || !File.Exists(bin)) {
            MessageBox.Show("Keep Publisher.exe in the same folder as Patcher.exe and skin.json.", "Publisher");
            return;
        }
        JavaScriptSerializer js = new JavaScriptSerializer();
        Dictionary<string, object> cfg;
        try { cfg = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(skin, Encoding.UTF8)); }
        catch (Exception ex) { MessageBox.Show("skin.json could not be read. Check commas and quotes.\n\n" + ex.Message, "Publisher"); return; }

        // realAddress is true only when patchUrl is non-blank and lacks "example.com", so the
        // prompt below appears for a blank or example address and never in headless mode.
        bool realAddress = cfg.ContainsKey("patchUrl") && cfg["patchUrl"].ToString().Trim() != "" && !cfg["patchUrl"].ToString().Contains("example.com");
        if (!headless && !realAddress &&
            MessageBox.Show("The update address in skin.json is still the example one.\nPlayers will not be able to download updates until you set \"patchUrl\".\n\nContinue anyway?", "Publisher", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

        string keyFile = Path.Combine(dir, "chiave_privata.xml");
        string pub;
        // PersistKeyInCsp false keeps the generated key out of the Windows key store, so the XML
        // file is its only copy. A key loaded from an existing file replaces the freshly generated
        // one.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false }) {
            if (File.Exists(keyFile)) rsa.FromXmlString(File.ReadAllText(keyFile));
            else { File.WriteAllText(keyFile, rsa.ToXmlString(true)); if (!headless) MessageBox.Show("A signing key was created: chiave_privata.xml\n\nKeep a backup copy and never share it. Without it you can no longer publish updates to patchers you already gave to players.", "Publisher"); }
            pub = rsa.ToXmlString(false);
        }
        // skin.json is rewritten only when the stored key differs, so repeat runs leave it
        // untouched.
        if (!cfg.ContainsKey("publicKey") || cfg["publicKey"].ToString() != pub) {
            cfg["publicKey"] = pub;
            StringBuilder sb = new StringBuilder("{\r\n");
            List<string> keys = new List<string>(cfg.Keys);
            // Each entry goes on its own line with a comma on all but the last; nested values come
            // out as compact JSON.
            for (int i = 0; i < keys.Count; i++) sb.Append("  " + js.Serialize(keys[i]) + ": " + js.Serialize(cfg[keys[i]]) + (i < keys.Count - 1 ? "," : "") + "\r\n");
            sb.Append("}\r\n");
            File.WriteAllText(skin, sb.ToString(), new UTF8Encoding(false));
        }

        string gameName = cfg.ContainsKey("name") ? cfg["name"].ToString() : "Game";
        // For example, "My Game?" becomes "My_Game" and the file "My_GamePatcher.exe".
        string safe = gameName.Replace(' ', '_');
        foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c.ToString(), "");
        string outDir = Path.Combine(dir, "output"); Directory.CreateDirectory(outDir);
        string outExe = Path.Combine(outDir, safe + "Patcher.exe");
        File.Copy(bin, outExe, true);

        PublishForm pf = new PublishForm(dir, outExe) { LauncherZip = true };
        pf.Extras["skin.json"] = skin;
        if (File.Exists(Path.Combine(dir, "logo.png"))) pf.Extras["logo.png"] = Path.Combine(dir, "logo.png");
        // Headless runs return after RunNow without ever showing the form.
        if (headless) { pf.RunNow(args[1]); return; }
        Application.Run(pf);
    }
}
