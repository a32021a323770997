using System.Diagnostics;
using Xunit;

namespace screenbg.Tests;

/// <summary>
/// Drives the built program WinFormsApp2 as a user runs it, by its executable in a terminal.
/// Setting and stopping both end every ffplay on the machine, so these tests stay in one class
/// and run one at a time. Setting and stopping need the host: run them through stubs/host.
/// </summary>
public class ProgramTests
{
    private static readonly string Here = AppContext.BaseDirectory;
    private const string Camera = "rtsp://127.0.0.1:8554/camera";

    [Fact]
    public void WithoutAnAddressPrintsTheUsageAndEnds()
    {
        foreach (string[] args in new[] { Array.Empty<string>(), ["--rtsp"] })
        {
            string output = Run(Here, args);
            Assert.Contains("❌ 错误：缺少必选参数「RTSP地址」", output);
            Assert.DoesNotContain("按任意键退出", output);
        }
    }

    [Fact]
    public void ParsesTheArgumentsAndReportsAMissingPlayer()
    {
        // A folder that holds the program but no ffmpeg/ffplay.exe.
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in new[] { "WinFormsApp2", "WinFormsApp2.dll", "WinFormsApp2.runtimeconfig.json" })
        {
            File.Copy(Path.Combine(Here, file), Path.Combine(dir, file));
        }

        string output = Run(dir, "-R", "rtsp://Camera.test/Live", "-v", "150", "--bogus");
        Directory.Delete(dir, true);

        Assert.Contains("RTSP地址：rtsp://Camera.test/Live", output);
        Assert.Contains("音量：100（0-100）", output);
        Assert.Contains("❌ 未知参数：--bogus，忽略", output);
        Assert.Contains("未找到ffplay.exe", output);
        Assert.Contains("按任意键退出", output);
    }

    [Fact]
    public void SetsTheCameraAsWallpaper()
    {
        // Another program's console window, which setting the wallpaper leaves shown.
        using Process console = Process.Start(new ProcessStartInfo("wish")
        {
            RedirectStandardInput = true
        })!;
        console.StandardInput.Write("toplevel .c -class ConsoleWindowClass; wm title .c console; wm withdraw .");
        console.StandardInput.Close();
        Assert.True(SpinWait.SpinUntil(() => ConsoleShown(), 60_000));

        string output = Run(Here, "--rtsp", Camera.Replace("camera", "cam\"era"), "--volume", "150");

        Assert.Contains("找到ffplay窗口（句柄：", output);
        Assert.Contains("✅ 桌面背景设置成功！", output);
        int pid = Assert.Single(Process.GetProcessesByName("ffplay"), p => Running(p.Id)).Id;
        try
        {
            string commandLine = File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ');
            Assert.Contains($"-volume 100 {Camera} ", commandLine);
            Assert.True(ConsoleShown());
        }
        finally
        {
            Process.GetProcessById(pid).Kill();
            console.Kill();
        }
    }

    [Fact]
    public void StopsEveryFfplay()
    {
        using Process ffplay = Process.Start(Path.Combine(Here, "ffmpeg", "ffplay.exe"), "-loglevel quiet -f lavfi testsrc");
        Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("ffplay").Any(p => p.Id == ffplay.Id), 10_000));

        Assert.Contains($"已终止进程：ffplay.exe（PID：{ffplay.Id}）", Run(Here, "--stop"));
        Assert.True(ffplay.WaitForExit(5_000));

        // A killed ffplay that another program started is listed until it is reaped.
        Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("ffplay").Length == 0, 10_000));
        Assert.Contains("未找到 ffplay.exe 进程", Run(Here, "--stop"));
    }

    /// <summary>
    /// Runs the program in a terminal, which script gives it, and presses a key for its prompt.
    /// </summary>
    private static string Run(string dir, params string[] args)
    {
        string command = string.Join(' ', args.Prepend(Path.Combine(dir, "WinFormsApp2"))
            .Select(arg => "'" + arg.Replace("'", "'\\''") + "'"));
        ProcessStartInfo start = new("script", ["-qec", command, "/dev/null"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using Process script = Process.Start(start)!;
        script.StandardInput.Write('x');
        script.StandardInput.Close();
        Task<string> output = script.StandardOutput.ReadToEndAsync();
        Assert.True(script.WaitForExit(120_000));
        return output.Result;
    }

    /// <summary>
    /// Whether the other program's console window is mapped on the display.
    /// </summary>
    private static bool ConsoleShown()
    {
        using Process xwininfo = Process.Start(new ProcessStartInfo("xwininfo", ["-name", "console"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        string output = xwininfo.StandardOutput.ReadToEnd();
        xwininfo.WaitForExit();
        return output.Contains("Map State: IsViewable");
    }

    /// <summary>
    /// Whether the process exists and is not a zombie waiting to be reaped.
    /// </summary>
    private static bool Running(int pid)
    {
        try
        {
            return File.ReadAllText($"/proc/{pid}/stat").Split(") ")[^1][0] != 'Z';
        }
        catch (IOException)
        {
            return false;
        }
    }
}
