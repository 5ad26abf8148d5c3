/*
 * Keeps the game folder in step with a signed file list from the server, then starts the game.
 * Once the window is shown, a background thread does the update check. It downloads the list and
 * its signature and checks the signature with the embedded RSA public key. It then hashes local
 * files, reusing hashes from a cache file when size and write time match, and downloads and
 * verifies each file whose hash differs. Any exception in the check is logged and the game starts
 * anyway. If the running launcher itself was replaced, the new copy is started with the same
 * arguments and this process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Launcher. Pobiera manifest.txt + podpis (RSA z kluczem publicznym
// wpisanym w tym pliku), porownuje SHA256 lokalnych plikow, dociaga
// brakujace / zmienione pliki i uruchamia hl.exe z argumentami jak w skrocie gracza.
class Launcher : Form
{
    /// <summary>
    /// The environment variable overrides the server address; it must end with a slash, because
    /// file names are appended to it directly.
    /// </summary>
    static string BaseUrl = Environment.GetEnvironmentVariable("QS_TEST_URL") ?? "https://client.mirolin.example/";
    const string PublicKey = "<RSAKeyValue><Modulus>vKPX4CgEtcibu7n3JFP6vr5iuD1R2TfwlJVWmYX5aV3acdT4oQ+9fKP317gPp4v476E4fcXR0aD4wOtshMcIHw5uUp5hApzi/tafvkpCN7EBvgl609ibibjvEjwGaMSDRz71zuprcW4p9F86rtNW3ZahwhvhjCk6b2NRvWKEP4wkt6vcRB+YE/lxiC9gweaYar1LsYdO0h71fQawyaFvhl6wRogQZyRVncbwuDVeo8dPoXSy/u27vnB44DAsMObxDaOCxpH6BlTMek0FGr3HCxOdIbJRdtYyasNfj7zuJD4ucLz3XrYfSjzMgPiG7+EzBIiylm1F7Ho8aTp/aVJLxM8Pb+00JpP/uYoil2xVjI4GAJxo83NLx4lKZwa6ZsZNtzMH/f2F4nE0FBmypN4rm43dOkMk0yyEmIMnAvaGMIeKuPP/SOK5zrkfeY4JuKRyscP/y1h6buvhVMr7Y9KsOB9o/MxaSEnUi9Tyb56M5h71nGTQ67hdvdQpm/hHQbUJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    const string GameExe = "hl.exe";
    const string GameArgs = "-noupdate";
    /// <summary>
    /// Cache lines are the manifest path, a tab, then "size|mtimeTicks|sha".
    /// </summary>
    const string CacheFile = "mirolin_cache.dat";

    /// <summary>
    /// The executable's directory; manifest paths, the cache, the log and the game all resolve
    /// against it.
    /// </summary>
    string root;
    Label status = new Label();
    ProgressBar bar = new ProgressBar();

    Launcher(string[] args)
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        Text = "MiroLin.com";
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(420, 90);
        BackColor = System.Drawing.Color.FromArgb(24, 24, 28);
        status.ForeColor = System.Drawing.Color.White;
        status.Font = new System.Drawing.Font("Segoe UI", 9.0f);
        status.SetBounds(14, 14, 392, 22);
        status.Text = "Sprawdzanie aktualizacji...";
        bar.SetBounds(14, 46, 392, 20);
        Controls.Add(status);
        Controls.Add(bar);
        passArgs = args;
        // Work starts only after the form is shown, so BeginInvoke has a window handle. The thread
        // is a background thread, so it does not keep the process alive once the form closes.
        Shown += delegate { new Thread(Work) { IsBackground = true }.Start(); };
    }

    /// <summary>
    /// The launcher's own arguments, forwarded both to the game and to a restarted launcher.
    /// </summary>
    string[] passArgs;

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new Launcher(args));
    }

    /// <summary>
    /// BeginInvoke queues the action on the UI thread without waiting. Exceptions, for example
    /// after the form is gone, are swallowed so the worker keeps going.
    /// </summary>
    void Ui(Action a) { try { BeginInvoke(a); } catch { } }
    void SetStatus(string s) { Ui(delegate { status.Text = s; }); }
    /// <summary>
    /// Maximum is kept at least 1 and Value is clamped so ProgressBar does not throw; max 0 becomes
    /// Maximum 1.
    /// </summary>
    void SetProgress(int v, int max) { Ui(delegate { bar.Maximum = Math.Max(1, max); bar.Value = Math.Min(v, bar.Maximum); }); }

    static string QuoteArg(string a)
    {
        // Arguments with no space, tab or quote pass unchanged; an empty string still gets quoted,
        // so it stays an argument.
        if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        // Backslashes before a quote or before the end are doubled and quotes are escaped, as
        // Windows command-line parsing expects. For example, a"b becomes "a\"b", and C:\My Dir\
        // becomes "C:\My Dir\\".
        return "\"" + Regex.Replace(a, "(\\\\*)(\"|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value.Length > 0 ? "\\\"" : "")) + "\"";
    }

    static string JoinArgs(string[] args)
    {
        List<string> quoted = new List<string>();
        foreach (string a in args) quoted.Add(QuoteArg(a ?? ""));
        return string.Join(" ", quoted);
    }

    /// <summary>
    /// Runs on the background thread; a failed check only delays the game start by the status
    /// message and sleep.
    /// </summary>
    void Work()
    {
        try { CheckUpdates(); }
        catch (Exception ex)
        {
            // Updater niedostepny - gracz nie jest zablokowany offline.
            SetStatus("Brak polaczenia z serwerem aktualizacji - uruchamiam gre...");
            Log("update failed: " + ex);
            Thread.Sleep(1200);
        }
        StartGame();
    }

    /// <summary>
    /// Lowercase hex without dashes, the same form as manifest hashes, so a plain string comparison
    /// works.
    /// </summary>
    static string Sha256File(string path)
    {
        using (FileStream fs = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    byte[] Download(string url)
    {
        using (WebClient wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.UserAgent] = "MiroLinLauncher/1.0";
            return wc.DownloadData(url);
        }
    }

    void CheckUpdates()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // A tick-based query string makes each URL unique, so caches in between do not return an
        // old list.
        string cacheBust = "?t=" + DateTime.UtcNow.Ticks;
        byte[] manifest = Download(BaseUrl + "manifest.txt" + cacheBust);
        byte[] sig = Convert.FromBase64String(Encoding.ASCII.GetString(Download(BaseUrl + "manifest.sig" + cacheBust)).Trim());
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(PublicKey);
            // The signature covers the exact manifest bytes with SHA-256. On failure Work catches
            // the exception and starts the game without updating.
            if (!rsa.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), sig))
                throw new Exception("manifest signature invalid");
        }

        // wpisy: sha256 size path
        List<string[]> entries = new List<string[]>();
        foreach (string line in Encoding.UTF8.GetString(manifest).Split('\n'))
        {
            string l = line.Trim('\r');
            if (l.Length == 0 || l[0] == '#') continue;
            // The split is limited to 3 parts so paths may contain spaces: "hash 1024 maps/de
            // dust.bsp" gives hash, size and "maps/de dust.bsp". Lines with fewer parts are
            // skipped.
            string[] p = l.Split(new char[] { ' ' }, 3);
            if (p.Length == 3 && !p[2].Contains("..")) entries.Add(p);
        }

        Dictionary<string, string> cache = LoadCache();     // path -> "size|mtimeTicks|sha"
        Dictionary<string, string> newCache = new Dictionary<string, string>();
        List<string[]> todo = new List<string[]>();
        SetStatus("Sprawdzanie plikow gry...");
        for (int i = 0; i < entries.Count; i++)
        {
            string[] e = entries[i];
            string dest = Path.Combine(root, e[2].Replace('/', '\\'));
            SetProgress(i, entries.Count);
            string cur = null;
            if (File.Exists(dest))
            {
                FileInfo fi = new FileInfo(dest);
                // The cached hash is reused only when both the length and the UTC write ticks
                // match; otherwise the file is hashed again.
                string key = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string cached;
                // With key "1024|5000" and cached "1024|5000|ab12", the substring after the key
                // and separator is "ab12".
                if (cache.TryGetValue(e[2], out cached) && cached.StartsWith(key + "|")) cur = cached.Substring(key.Length + 1);
                else cur = Sha256File(dest);
                // newCache only gets manifest entries that exist locally, so paths dropped from
                // the manifest vanish from the saved cache.
                newCache[e[2]] = key + "|" + cur;
            }
            // A missing file leaves cur null, which never equals a hash, so it is queued. The
            // comparison is case-sensitive.
            if (cur != e[0]) todo.Add(e);
        }

        // Sizes are used only for progress; a non-numeric size makes long.Parse throw and aborts
        // the update.
        long total = 0; foreach (string[] e in todo) total += long.Parse(e[1]);
        long done = 0;
        bool selfUpdated = false;
        for (int i = 0; i < todo.Count; i++)
        {
            string[] e = todo[i];
            SetStatus(string.Format("Aktualizacja {0}/{1}: {2}", i + 1, todo.Count, Path.GetFileName(e[2])));
            // Progress is in KiB so large totals fit in int; 3 GB becomes about 2.9 million.
            SetProgress((int)(done / 1024), (int)(total / 1024));
            byte[] data = Download(BaseUrl + "files/" + Uri.EscapeUriString(e[2]));
            string got;
            using (SHA256 sha = SHA256.Create()) got = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            // A mismatch aborts the remaining downloads, and the cache is not saved.
            if (got != e[0]) throw new Exception("hash mismatch for " + e[2]);

            string dest = Path.Combine(root, e[2].Replace('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // Full paths are compared to detect that the entry is this launcher's own executable.
            if (string.Equals(Path.GetFullPath(dest), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
            {
                // launcher nie mozna nadpisac w uzyciu - odstaw na bok, usun przy nastepnym starcie
                string old = dest + ".old";
                if (File.Exists(old)) File.Delete(old);
                // A running executable can be renamed but not overwritten, so the move frees its
                // name for the new file.
                File.Move(dest, old);
                selfUpdated = true;
            }
            // The data goes to a temporary file first, so the destination is replaced only after a
            // complete write.
            string tmp = dest + ".qsdl";
            File.WriteAllBytes(tmp, data);
            // Normal attributes clear read-only, so Delete succeeds.
            if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
            File.Move(tmp, dest);
            FileInfo fiN = new FileInfo(dest);
            // The new size and time are recorded with the verified hash, so the next run skips
            // hashing this file.
            newCache[e[2]] = fiN.Length + "|" + fiN.LastWriteTimeUtc.Ticks + "|" + e[0];
            done += data.Length;
        }
        SaveCache(newCache);
        if (selfUpdated)
        {
            // nowa wersja jest juz na miejscu - wystartuj ja i zakoncz sie
            Process.Start(Application.ExecutablePath, JoinArgs(passArgs));
            // Exits before StartGame, leaving the restarted launcher to start the game.
            Environment.Exit(0);
        }
    }

    Dictionary<string, string> LoadCache()
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        try
        {
            foreach (string line in File.ReadAllLines(Path.Combine(root, CacheFile)))
            {
                // Lines without a tab, or starting with one, are skipped. A missing or unreadable
                // file yields an empty cache and full hashing.
                int t = line.IndexOf('\t'); if (t <= 0) continue;
                d[line.Substring(0, t)] = line.Substring(t + 1);
            }
        }
        catch { }
        return d;
    }
    void SaveCache(Dictionary<string, string> d)
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in d) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
            // Write errors are ignored; the next run just hashes again.
            File.WriteAllText(Path.Combine(root, CacheFile), sb.ToString());
        }
        catch { }
    }

    void Log(string s)
    {
        try { File.AppendAllText(Path.Combine(root, "mirolin_launcher.log"), DateTime.Now + " " + s + "\r\n"); } catch { }
    }

    void StartGame()
    {
        // sprzataj .old jesli zostal po aktualizacji launchera
        try { string old = Application.ExecutablePath + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }
        try
        {
            // Fixed arguments come first, then the forwarded ones; Trim drops the trailing space
            // when none were passed.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(root, GameExe), (GameArgs + " " + JoinArgs(passArgs)).Trim());
            psi.WorkingDirectory = root;
            Process.Start(psi);
        }
        catch (Exception ex) { try { Invoke((Action)delegate { MessageBox.Show(this, "Nie mozna uruchomic gry:\n" + ex.Message, "MiroLin.com"); }); } catch { } }
        // The form closes whether or not the game started. On failure Invoke waits until the
        // player dismisses the message box, so the box is never closed with the form.
        Ui(delegate { Close(); });
    }
}
