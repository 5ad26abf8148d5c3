/*
 * Runs the built launcher end to end. Each test makes a temporary folder, copies Launcher.exe and
 * hl.exe into it, and runs the launcher under mono with QS_TEST_URL pointing at a local port. It
 * then reads back the arguments that hl.exe wrote to hl_args.txt. One test uses a port that was
 * just released, so nothing is expected to listen there. The other starts update-server.sh on the
 * port and waits until the port accepts connections. Both tests check the launcher's log and the
 * files left in the folder, and delete their folders afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the built Launcher.exe under Mono in a fresh folder beside the hl.exe stand-in, as a player does.
public class LauncherTests
{
    static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port, and stopping the listener leaves that
    /// port for the launcher or the server.
    /// </summary>
    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Starts the launcher in dir with the given command line and returns the lines hl.exe received.
    static string[] RunLauncher(string dir, int port, string args)
    {
        foreach (string f in new[] { "Launcher.exe", "hl.exe" }) File.Copy(Path.Combine(Built, f), Path.Combine(dir, f));
        ProcessStartInfo psi = new ProcessStartInfo("mono", "Launcher.exe " + args) { WorkingDirectory = dir, UseShellExecute = false };
        psi.EnvironmentVariables["QS_TEST_URL"] = "http://127.0.0.1:" + port + "/";
        // Tells Mono to resolve file paths regardless of case and separator style.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(psi))
        {
            if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("the launcher did not exit by itself"); }
        }
        string argsFile = Path.Combine(dir, "hl_args.txt");
        // Polls up to 300 times at 100 ms each, about 30 seconds, until the file exists and ends
        // with the newline that WriteAllLines puts after each line. This keeps a partly written
        // file from being read.
        for (int i = 0; i < 300 && !(File.Exists(argsFile) && File.ReadAllText(argsFile).EndsWith("\n")); i++) Thread.Sleep(100);
        return File.ReadAllLines(argsFile);
    }

    static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void GameStartsWithPlayerArgumentsWhenServerIsUnreachable()
    {
        string dir = NewDir();
        try
        {
            // A leftover Launcher.exe.old is expected to be removed by the launcher even when the
            // update fails.
            File.WriteAllText(Path.Combine(dir, "Launcher.exe.old"), "old");
            string[] got = RunLauncher(dir, FreePort(), "\"+connect 127.0.0.1:27015\" \"say \\\"hi\\\"\" \"\" \"-game cstrike\"");
            // The launcher must put -noupdate first and keep each quoted argument whole. For
            // example, "say \"hi\"" arrives as say "hi", and the empty "" survives as an empty
            // line.
            Assert.Equal(new[] { "-noupdate", "+connect 127.0.0.1:27015", "say \"hi\"", "", "-game cstrike" }, got);
            Assert.Contains("update failed", File.ReadAllText(Path.Combine(dir, "mirolin_launcher.log")));
            Assert.False(File.Exists(Path.Combine(dir, "Launcher.exe.old")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ManifestNotSignedWithBuiltInKeyIsRefused()
    {
        string dir = NewDir(), served = NewDir();
        Directory.CreateDirectory(Path.Combine(served, "files", "valve"));
        File.WriteAllText(Path.Combine(served, "files", "valve", "readme.txt"), "new content\n");
        int port = FreePort();
        Process server = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Built, "update-server.sh") + "\" \"" + served + "\" " + port) { UseShellExecute = false });
        try
        {
            // Waits up to about 30 seconds for update-server.sh to accept connections.
            for (int i = 0; i < 300 && !Listening(port); i++) Thread.Sleep(100);
            string[] got = RunLauncher(dir, port, "-game cstrike");
            // Unquoted, -game cstrike arrives as two separate arguments.
            Assert.Equal(new[] { "-noupdate", "-game", "cstrike" }, got);
            Assert.Contains("manifest signature invalid", File.ReadAllText(Path.Combine(dir, "mirolin_launcher.log")));
            // Nothing named valve and no cache file may appear, so no served content was applied
            // after the signature was refused.
            Assert.Empty(Directory.GetFileSystemEntries(dir, "valve*"));
            Assert.False(File.Exists(Path.Combine(dir, "mirolin_cache.dat")));
        }
        finally
        {
            server.Kill();
            server.WaitForExit(10000);
            Directory.Delete(dir, true);
            Directory.Delete(served, true);
        }
    }

    static bool Listening(int port)
    {
        // A completed connect means the server is accepting connections, and a SocketException
        // means it is not listening yet.
        try { using (TcpClient c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; } }
        catch (SocketException) { return false; }
    }
}
