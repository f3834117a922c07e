/*
 * End-to-end tests that run the built installer under mono as a user would. Each test gets a new
 * scratch folder holding a private HOME, a copy of the stub game and a copy of the stub build.
 * Message boxes and the main window are driven through xdotool and a raw X client message.
 * Afterwards the game files, the installed font, Mono's registry file and the CP932 user config
 * are compared with the stubs. The constructor creates HOME, and Dispose removes the whole scratch
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The jobs share one X display and press keys on it, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the stand-in build as its users do, each run in a scratch copy with its own HOME, which
/// holds Mono's HKCU, the user's fonts folder and the documents folder.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// The folder four levels above the test binaries. If they sit in tests/bin/Debug/net48, this
    /// is the folder holding tests and stubs.
    /// </summary>
    internal static readonly string Root = Path.GetFullPath(
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    /// <summary>
    /// Code page 932 is Shift-JIS, the encoding the user config is read and written in here.
    /// </summary>
    private static readonly Encoding Cp932 = Encoding.GetEncoding(932);
    /// <summary>
    /// xUnit makes a new instance for every test, so the 32-digit Guid gives every test its own
    /// scratch folder.
    /// </summary>
    private readonly string scratch = Path.Combine(Path.GetTempPath(), "installer-job-" + Guid.NewGuid().ToString("N"));
    private readonly string home;
    private readonly string release;

    public JobTests()
    {
        // Only home is created here; the release folder comes into being when Release copies files
        // into it.
        home = Directory.CreateDirectory(Path.Combine(scratch, "home")).FullName;
        release = Path.Combine(scratch, "release");
    }

    public void Dispose()
    {
        Directory.Delete(scratch, true);
    }

    internal static string Stubs(string path)
    {
        return Path.Combine(Root, "stubs", path);
    }

    private static void CopyFolder(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Cuts the source folder and its separator off the file path. For example, from
            // .../stubs/game and .../stubs/game/sub/a.bin the result is sub/a.bin. File.Copy does
            // not overwrite, so a folder can be copied into a target only once.
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    private string Game()
    {
        string game = Path.Combine(scratch, "game");
        // Called at most once per test, because a second copy into the same folder would throw.
        CopyFolder(Stubs("game"), game);
        return game;
    }

    private static string Release(string folder)
    {
        // Copies the whole stub build. The installer then writes install.log, selftest.log and
        // reports/ next to the exe, which the tests read.
        CopyFolder(Stubs(Path.Combine("bin", "Debug", "net48")), folder);
        return Path.Combine(folder, "FontPatchInstaller.exe");
    }

    private Process Start(string exe, params string[] args)
    {
        // Each argument is wrapped in double quotes so paths with spaces stay one argument. For
        // example: "…/FontPatchInstaller.exe" "--install" "…/game".
        var info = new ProcessStartInfo("mono",
            string.Join(" ", new[] { exe }.Concat(args).Select(arg => "\"" + arg + "\"")))
        {
            // Needed for EnvironmentVariables to be applied to the child.
            UseShellExecute = false,
        };
        // Points the installer at the scratch HOME. Mono's registry (~/.mono), the user's fonts
        // folder and the documents folder all live under it.
        info.EnvironmentVariables["HOME"] = home;
        // Without it, a data folder set in the test environment could pull the font out of
        // HOME/.local/share, where Font expects it.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return Process.Start(info);
    }

    /// <summary>Waits a minute at most; a process still running then is ended and fails the test.</summary>
    private static int Finish(Process process)
    {
        bool exited = process.WaitForExit(60000);
        // Kills before asserting, so a failing test does not leave a hung installer holding files
        // in the scratch folder.
        if (!exited) process.Kill();
        Assert.True(exited, process.StartInfo.FileName + " " + process.StartInfo.Arguments);
        return process.ExitCode;
    }

    private static string Xdotool(string args)
    {
        var info = new ProcessStartInfo("xdotool", args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using (var process = Process.Start(info))
        {
            Finish(process);
            // Output is only read after exit. For search it is the window id as decimal text.
            return process.StandardOutput.ReadToEnd().Trim();
        }
    }

    /// <summary>Waits for the installer's message box, found by its OK button, and presses Enter.</summary>
    private static void Confirm()
    {
        // With --sync xdotool blocks until a window whose name matches exactly OK (anchored regex)
        // appears.
        Xdotool("search --sync --name ^OK$");
        // Gives the box time to take the keyboard focus before Return is sent.
        Thread.Sleep(1000);
        Xdotool("key Return");
    }

    private static int Confirm(Process process)
    {
        Confirm();
        return Finish(process);
    }

    private string Home(string path)
    {
        return Path.Combine(home, path);
    }

    /// <summary>The user config's place below the documents folder, as the installer names it.</summary>
    private static readonly string UserConfigInDocuments = ((string)RuleTests.Call("UserConfigPath",
            Activator.CreateInstance(RuleTests.Installer.GetNestedType("Deployment", BindingFlags.NonPublic))))
        .Substring(Environment.GetFolderPath(Environment.SpecialFolder.Personal).Length + 1);

    /// <summary>
    /// Strips the test process's documents path and joins the rest to home. Under Mono the
    /// installer, run with HOME set to home, resolves its documents folder there.
    /// </summary>
    private string UserConfig => Home(UserConfigInDocuments);
    private string Font => Home(".local/share/Microsoft/Windows/Fonts/Panicon-Proxy-SC-877.ttf");
    /// <summary>
    /// Mono keeps HKCU as XML files under ~/.mono/registry. This file holds the values of the Fonts
    /// key.
    /// </summary>
    private string FontValue => Home(".mono/registry/CurrentUser/software/microsoft/windows nt/currentversion/fonts/values.xml");

    private static bool SameFile(string a, string b)
    {
        return File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b));
    }

    [Fact]
    public void SelfTestPassesItsScenariosAndRefusesAFolderWithoutTheGame()
    {
        string exe = Release(release);
        // The self-test needs a game folder and a previous script. It writes a JSON report with
        // the passed scenarios.
        Assert.Equal(0, Finish(Start(exe, "--self-test", Stubs("game"), Stubs("previous/script.bin"))));
        var report = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
            File.ReadAllText(Path.Combine(release, "reports", "installer-tests.json")));
        Assert.Equal(16, ((object[])report["passed"]).Length);

        // home has no game files, so the self-test exits 1 and its log names panicon.exe.
        Assert.Equal(1, Finish(Start(exe, "--self-test", home, Stubs("previous/script.bin"))));
        Assert.Contains("panicon.exe", File.ReadAllText(Path.Combine(release, "selftest.log")));
    }

    [Fact]
    public void CommandLineInstallsAndUninstalls()
    {
        string exe = Release(release);
        string game = Game();
        Assert.Equal(0, Confirm(Start(exe, "--install", game)));
        Assert.True(SameFile(Stubs("payload/script.bin"), Path.Combine(game, "script.bin")));
        Assert.True(SameFile(Stubs("payload/panicon.bin"), Path.Combine(game, "panicon.bin")));
        Assert.True(File.Exists(Path.Combine(game, "_panicon_font_install.json")));
        Assert.True(SameFile(Stubs("payload/_tl/PaniconProxy.ttf"), Font));
        Assert.Contains("Panicon Proxy SC Bold (TrueType)", File.ReadAllText(FontValue));
        string config = Cp932.GetString(File.ReadAllBytes(UserConfig));
        // With no user config before install, the font section comes out with size 26 in this
        // order and with CRLF line ends.
        Assert.Contains("Face=Panicon Proxy SC\r\nBold=1\r\nDialogueSize=26", config);
        Assert.True(File.Exists(Path.Combine(release, "install.log")));

        Assert.Equal(0, Confirm(Start(exe, "--uninstall", game)));
        // Uninstall must restore each of these stub files byte for byte.
        foreach (string name in new[] { "script.bin", "panicon.bin", "configure.cfg", "panicon.exe" })
            Assert.True(SameFile(Stubs("game/" + name), Path.Combine(game, name)), name);
        Assert.False(File.Exists(Path.Combine(game, "_panicon_font_install.json")));
        Assert.False(File.Exists(UserConfig));
        Assert.False(File.Exists(Font));
        // The values file may be gone after uninstall; a missing file counts as empty.
        Assert.DoesNotContain("Panicon Proxy SC", File.Exists(FontValue) ? File.ReadAllText(FontValue) : "");

        // The game saves an option of its own, a repair follows, then uninstall: the option stays.
        Assert.Equal(0, Confirm(Start(exe, "--install", game)));
        File.AppendAllText(UserConfig, "[Screen]\r\nWindowWidth=1280\r\n", Cp932);
        // A second install over an installed game is the repair.
        Assert.Equal(0, Confirm(Start(exe, "--install", game)));
        Assert.Equal(0, Confirm(Start(exe, "--uninstall", game)));
        // Only the game's own section is left, after one CRLF. The file is kept, unlike the first
        // uninstall where it was deleted.
        Assert.Equal("\r\n[Screen]\r\nWindowWidth=1280\r\n", Cp932.GetString(File.ReadAllBytes(UserConfig)));
    }

    [Fact]
    public void InstallOfAMissingFolderFailsWithItsReasonInTheLog()
    {
        string exe = Release(release);
        // Even on failure the installer shows a box, which must be confirmed before it exits with
        // 1.
        Assert.Equal(1, Confirm(Start(exe, "--install", Path.Combine(scratch, "missing"))));
        // The Chinese text says the game directory does not exist.
        Assert.Contains("游戏目录不存在", File.ReadAllText(Path.Combine(release, "install.log")));
    }

    /// <summary>
    /// Direct Xlib calls, used only by Close to send a client message.
    /// </summary>
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] clientMessage);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

    /// <summary>Asks a window to close as a window manager's close button does (WM_DELETE_WINDOW).</summary>
    private static void Close(string window)
    {
        IntPtr display = XOpenDisplay(null);
        // An XClientMessageEvent laid out as 64-bit longs: type, serial, send_event, display,
        // window, message_type, format, then the data.
        var message = new long[24];
        // 33 is ClientMessage in the X11 protocol; send_event is set to 1 below.
        message[0] = 33;
        message[2] = 1;
        message[3] = (long)display;
        // The window id as printed by xdotool.
        message[4] = long.Parse(window);
        message[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
        // Format 32 means the data is read as longs. data.l[0] below is the WM_DELETE_WINDOW atom.
        message[6] = 32;
        message[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
        // With propagate false and an empty mask, the event goes to the client that created the
        // window.
        XSendEvent(display, new IntPtr(message[4]), false, IntPtr.Zero, message);
        // Closing the display flushes the queued event to the server before returning.
        XCloseDisplay(display);
    }

    [Fact]
    public void WindowInstallsWithTheSizeFoundInTheUserConfig()
    {
        string game = Game();
        // The build sits inside the game folder and is started without arguments. The window then
        // offers this game folder, since the install lands there.
        string exe = Release(Path.Combine(game, "release"));
        Directory.CreateDirectory(Path.GetDirectoryName(UserConfig));
        // A preset size of 24 must survive install and be recorded in place of the default.
        File.WriteAllBytes(UserConfig, Cp932.GetBytes("[Font]\r\nDialogueSize=24\r\n"));
        var process = Start(exe);
        // The main window's title contains v1.0.0. Its id is kept for Close.
        string window = Xdotool("search --sync --name v1.0.0");
        Thread.Sleep(1000);
        // The path box has the focus; Tab passes 浏览… and the size list to 安装 / 修复.
        Xdotool("key Tab Tab Tab space");
        // Presses OK on the box shown after installing.
        Confirm();
        Thread.Sleep(1000);
        // Exit code 0 is expected after the window is closed the way a window manager closes it.
        Close(window);
        Assert.Equal(0, Finish(process));

        Assert.True(SameFile(Stubs("payload/script.bin"), Path.Combine(game, "script.bin")));
        Assert.Contains("DialogueSize=24", Cp932.GetString(File.ReadAllBytes(UserConfig)));
        Assert.Contains("\"DialogueSize\":24", File.ReadAllText(Path.Combine(game, "_panicon_font_install.json")));
    }
}
