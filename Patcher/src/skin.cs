/*
 * Holds the launcher's look and settings as read from skin.json, plus the shape of the signed file
 * list that Updater downloads and checks. JavaScriptSerializer fills Skin, so any key missing from
 * the JSON keeps the default written here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

public class Skin
{
    public int[] portal;
    /// <summary>
    /// Drops a leading '#' and reads three two-digit hex channels, so "#96703A" gives 150, 112, 58.
    /// Alpha is always opaque.
    /// </summary>
    public static Color Hex(string s)
    {
        s = s.TrimStart('#');
        return Color.FromArgb(Convert.ToInt32(s.Substring(0, 2), 16), Convert.ToInt32(s.Substring(2, 2), 16), Convert.ToInt32(s.Substring(4, 2), 16));
    }

    public string name = "My Server";
    public string folderName = "Game";
    public string patchUrl = "";
    public string game = "game.exe";
    public string gameArgs = "";
    public string marker = ".aegis_patch";
    public string publicKey = "";
    public string siteUrl = "";
    public string siteLabel = "";
    public string discordInvite = "";
    public string settingsExe = "";
    public string settingsLabel = "Settings";
    public string newsTitle = "News";
    public string communityTitle = "Our community";
    public string communityText = "News, events and help on Discord";
    public string joinText = "Join the Discord";
    public string playText = "PLAY";
    public string waitText = "WAIT";
    public string readyText = "The game is up to date.";
    public string connectText = "Connecting...";
    public bool showNews = true;
    public bool showCommunity = true;
    public bool embers = true;
    public string gold = "#ECC880";
    public string bronze = "#96703A";
    public string night = "#0C0908";
    public string cream = "#EEE6D6";
    public string accent = "#5865F2";
    public string fire = "#FF8C23";
    public string fontTitle = "Palatino Linotype";
    public string fontBody = "Segoe UI";
    public string creditText = "";
    public string creditUrl = "";
    public List<int[]> glows = new List<int[]>();
    public List<string> folders = new List<string>();
}

/// <summary>
/// p is a path relative to the install folder with '/' separators, s its size in bytes, and h its
/// lowercase hex SHA-256, which also names the download. once marks a file that is accepted as soon
/// as it exists.
/// </summary>
public class Entry
{
    public string p;
    public long s;
    public string h;
    public bool once;
}

public class News
{
    public string d;
    public string it;
    public string en;
}

public class Manifest
{
    public int version;
    public List<Entry> files;
    public List<News> news;
    /// <summary>
    /// These relative paths are deleted after all downloads finish. The list may be null.
    /// </summary>
    public List<string> remove;
}
