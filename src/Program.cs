/*
 * Turns command-line arguments into one of two actions on a Screenbg instance. A stop flag kills
 * every ffplay process; otherwise the RTSP address and volume are parsed, and SetScreen installs
 * the stream as the desktop background. Stop is recognized only as the first argument and returns
 * before any other argument is read. Setup errors are caught and printed. The stop and setup paths
 * wait for a key before exiting, but the usage-error path returns at once.
 */
using screenbg.Common;

namespace screenbg
{
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // 始终以控制台方式处理命令行参数，不创建UI
            HandleCommandLine(args);
        }

        private static void HandleCommandLine(string[] args)
        {
            // One instance carries the parsed RtspUrl and Volume into SetScreen.
            Screenbg bgx = new();

            // 停止壁纸指令：--stop
            if (args.Length > 0)
            {
                // The comparison trims and lowercases first, so " --STOP" also stops.
                string stopFlag = args[0].Trim().ToLower();
                if (stopFlag == "--stop" || stopFlag == "-s")
                {
                    Console.WriteLine("=====================================");
                    Console.WriteLine("🔍 开始取消桌面背景流...");
                    bgx.KillAllProcessesByName("ffplay");
                    Console.WriteLine("✅ 已终止所有ffplay进程，桌面背景已恢复");
                    Console.WriteLine("=====================================");
                    Console.WriteLine("按任意键退出...");
                    Console.ReadKey();
                    return;
                }
            }

            // 设置壁纸指令：--rtsp 地址 [--volume 音量]
            bool hasRtsp = false;
            // Arguments are read left to right, and a flag consumes the next argument by advancing
            // i. A later --rtsp or --volume overrides an earlier one.
            for (int i = 0; i < args.Length; i++)
            {
                // Only the flag is lowercased; values are read from args directly, so an RTSP URL
                // keeps its case.
                string arg = args[i].Trim().ToLower();
                switch (arg)
                {
                    case "--rtsp":
                    case "-r":
                        // A trailing --rtsp with no value is skipped and leaves hasRtsp false.
                        if (i + 1 < args.Length)
                        {
                            bgx.RtspUrl = args[i + 1].Trim();
                            hasRtsp = true;
                            i++;
                        }
                        break;
                    case "--volume":
                    case "-v":
                        // A missing or non-integer value keeps the current Volume and does not
                        // consume the next argument. For example, "-v loud" warns and then reports
                        // "loud" as an unknown parameter.
                        if (i + 1 < args.Length && int.TryParse(args[i + 1].Trim(), out int vol))
                        {
                            // Out-of-range values are clamped: 150 becomes 100 and -5 becomes 0.
                            bgx.Volume = Math.Clamp(vol, 0, 100);
                            i++;
                        }
                        else
                        {
                            Console.WriteLine("⚠️  音量参数无效，使用默认值10");
                        }
                        break;
                    default:
                        Console.WriteLine($"❌ 未知参数：{arg}，忽略");
                        break;
                }
            }

            // 校验参数（非停止指令时）
            if (!hasRtsp || string.IsNullOrWhiteSpace(bgx.RtspUrl))
            {
                Console.WriteLine("=====================================");
                Console.WriteLine("❌ 错误：缺少必选参数「RTSP地址」");
                Console.WriteLine("正确用法：");
                Console.WriteLine("  设置壁纸：WinFormsApp2.exe --rtsp [地址] [--volume 音量]");
                Console.WriteLine("  取消壁纸：WinFormsApp2.exe --stop 或 -s");
                Console.WriteLine("示例：");
                Console.WriteLine("  WinFormsApp2.exe -r rtsp://192.168.1.100:554/camera -v 30");
                Console.WriteLine("  WinFormsApp2.exe -s");
                Console.WriteLine("=====================================");
                return;
            }

            // 设置壁纸
            try
            {
                Console.WriteLine("=====================================");
                Console.WriteLine("🔍 开始设置桌面背景：");
                Console.WriteLine($"   RTSP地址：{bgx.RtspUrl}");
                Console.WriteLine($"   音量：{bgx.Volume}（0-100）");
                Console.WriteLine("   （正在检查依赖...）");
                Console.WriteLine("=====================================");
                // May block for up to 60 seconds while the player window is awaited.
                bgx.SetScreen();
                Console.WriteLine("\n✅ 桌面背景设置成功！");
                Console.WriteLine("📌 停止方式：执行 WinFormsApp2.exe -s 或在任务管理器结束ffplay");
            }
            catch (Exception ex)
            {
                // Only the message is shown; the exception type and stack trace are dropped.
                Console.WriteLine($"\n❌ 设置失败：{ex.Message}");
                Console.WriteLine("💡 排查：检查RTSP地址/ffplay路径/管理员权限");
            }

            // Reached after both success and failure of setup.
            Console.WriteLine("\n按任意键退出...");
            Console.ReadKey();
        }
    }
}
