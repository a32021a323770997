/*
 * Plays an RTSP stream through a bundled ffplay.exe as a fullscreen, borderless window, then
 * reparents that window under the desktop's Progman window so the video sits behind the desktop.
 * SetScreen drives the whole sequence: it kills every running ffplay, launches a new one with
 * CreateProcess, polls for the window by the title it put on the command line, then calls Init
 * before SetParent. Init stores the Progman handle in programIntPtr, which SetParent then uses, so
 * Init must run first. Once a player has been started, later failures kill it before the exception
 * propagates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace screenbg.Common
{
    internal class Screenbg
    {
        // RTSP地址（必传）
        public string RtspUrl { get; set; } = string.Empty;
        // 音量（0-100，默认10）
        public int Volume { get; set; } = 10;

        /// <summary>
        /// Handle of the Progman window. It stays IntPtr.Zero until Init succeeds and is the new
        /// parent passed to SetParent.
        /// </summary>
        private IntPtr programIntPtr = IntPtr.Zero;
        private const int SW_HIDE = 0;
        /// <summary>
        /// Placed in STARTUPINFO.wShowWindow for the started ffplay.
        /// </summary>
        private const int SW_MAXIMIZE = 3;
        /// <summary>
        /// Creation flag passed to CreateProcess so the launched ffplay gets no console window of
        /// its own.
        /// </summary>
        private const int CREATE_NO_WINDOW = 0x08000000;

        // Windows API 声明
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(
            IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam,
            uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindowEx(
            IntPtr hwndParent, IntPtr hwndAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// Calls the callback for each top-level window until the callback returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

        /// <summary>
        /// Called with lpApplicationName null, so the executable is taken from the first token of
        /// lpCommandLine; that is why SetScreen quotes the ffplay path.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CreateProcess(
            string? lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment,
            string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetConsoleWindow();

        // 结构体
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Marshaled by position, so the field order must match the native STARTUPINFO layout, and
        /// cb must hold its marshaled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct STARTUPINFO
        {
            public int cb;
            public string? lpReserved;
            public string? lpDesktop;
            public string? lpTitle;
            public int dwX, dwY, dwXSize, dwYSize;
            public int dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        // 杀进程
        public void KillAllProcessesByName(string processName)
        {
            try
            {
                // The name is matched without the .exe extension, so callers pass "ffplay".
                Process[] processes = Process.GetProcessesByName(processName);
                if (processes.Length == 0)
                {
                    Console.WriteLine($"ℹ️  未找到 {processName}.exe 进程");
                    return;
                }
                // Each process gets its own try, so one that exits between lookup and Kill, or
                // that cannot be killed, does not stop the rest.
                foreach (Process proc in processes)
                {
                    try
                    {
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                            // Waits at most one second; the message below is printed even if the
                            // process has not exited by then.
                            proc.WaitForExit(1000);
                            Console.WriteLine($"ℹ️  已终止进程：{processName}.exe（PID：{proc.Id}）");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"⚠️  终止进程 {proc.Id} 失败：{ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️  查找进程失败：{ex.Message}");
            }
        }

        // 初始化
        public void Init()
        {
            // A missing Progman ends setup with an exception, because SetParent needs this handle.
            programIntPtr = FindWindow("Progman", null);
            if (programIntPtr == IntPtr.Zero)
            {
                throw new Exception("未找到桌面管理器窗口（Progman），可能不支持当前系统");
            }

            // The reply is ignored; the call waits up to 1000 ms for Progman to handle the message
            // before enumeration starts.
            SendMessageTimeout(programIntPtr, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out _);

            bool isWorkerWHidden = false;
            // For each top-level window that holds a SHELLDLL_DefView child, the next top-level
            // WorkerW after it in z-order is hidden. The callback always returns true, so every
            // match is hidden, not only the first.
            EnumWindows((hwnd, lParam) =>
            {
                if (FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                {
                    IntPtr workerw = FindWindowEx(IntPtr.Zero, hwnd, "WorkerW", null);
                    if (workerw != IntPtr.Zero)
                    {
                        ShowWindow(workerw, SW_HIDE);
                        isWorkerWHidden = true;
                    }
                }
                return true;
            }, IntPtr.Zero);

            // A missing WorkerW is only reported; setup continues with reparenting under Progman.
            if (!isWorkerWHidden)
            {
                Console.WriteLine("ℹ️  未找到需隐藏的WorkerW窗口，继续执行...");
            }
        }

        // 设置桌面背景
        public void SetScreen()
        {
            // Killing older players first keeps the title lookup below from finding another
            // player's "wallpaper" window.
            KillAllProcessesByName("ffplay");

            // ffplay.exe is expected in an ffmpeg folder inside the application's base directory.
            string ffplayDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");
            string ffplayPath = Path.Combine(ffplayDir, "ffplay.exe");
            if (!File.Exists(ffplayPath))
            {
                throw new Exception($"未找到ffplay.exe，路径：{ffplayPath}\n请放入程序目录\\ffmpeg文件夹");
            }

            // The URL is wrapped in quotes on the command line, so a quote inside it would end
            // that argument early.
            string safeUrl = RtspUrl.Replace("\"", string.Empty);
            // The window title here is the exact text WaitForFfplayWindow searches for, so the two
            // must stay in sync. Volume is passed as is; for example, 30 gives -volume 30.
            string ffplayCmd = $"-fs -noborder -window_title \"wallpaper\" -loop 0 -loglevel quiet -volume {Volume} \"{safeUrl}\"";

            string fullCmd = $"\"{ffplayPath}\" {ffplayCmd}";

            STARTUPINFO si = new()
            {
                cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                wShowWindow = SW_MAXIMIZE,
                dwFlags = 0x00000001
            };

            // A null environment and a null current directory make the child use the caller's
            // environment and current directory.
            bool success = CreateProcess(null, fullCmd,
                IntPtr.Zero, IntPtr.Zero, false, CREATE_NO_WINDOW,
                IntPtr.Zero, null, ref si, out PROCESS_INFORMATION pi);

            if (!success)
            {
                // GetLastWin32Error returns the failure code only because the import sets
                // SetLastError = true.
                throw new Exception($"启动ffplay失败，错误码：{Marshal.GetLastWin32Error()}");
            }

            // Blocks the calling thread for up to 60 seconds while polling.
            IntPtr targetWindow = WaitForFfplayWindow();

            if (targetWindow == IntPtr.Zero)
            {
                try
                {
                    // Finds the player by the process id that CreateProcess returned, so only this
                    // process is killed on this path.
                    using (Process proc = Process.GetProcessById(pi.dwProcessId))
                    {
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                            proc.WaitForExit(1000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️  清理无效进程失败：{ex.Message}");
                }
                finally
                {
                    // The process and thread handles from CreateProcess must be closed on every
                    // path. This branch closes them itself because it throws before reaching the
                    // later finally.
                    if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
                    if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                }
                throw new Exception("ffplay启动成功，但60秒内未找到窗口（可能RTSP地址无效）");
            }

            try
            {
                // Init runs only after the player window exists. Its exceptions, like a SetParent
                // failure, fall into the catch below.
                Init();

                if (!SetParent(targetWindow, programIntPtr))
                {
                    throw new Exception($"设置父窗口失败，错误码：{Marshal.GetLastWin32Error()}");
                }
            }
            catch
            {
                // A player that is not under the desktop window is not left running fullscreen.
                KillAllProcessesByName("ffplay");
                // Rethrowing keeps the original exception, so the caller prints the Init or
                // SetParent message.
                throw;
            }
            finally
            {
                // Closing the handles does not stop ffplay; it keeps running as the background
                // after this method returns.
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
            }

            // Takes the console window of this process, not another program's.
            IntPtr consoleWindow = GetConsoleWindow();
            // The handle is zero when this process has no console, and then nothing is hidden.
            if (consoleWindow != IntPtr.Zero)
            {
                ShowWindow(consoleWindow, SW_HIDE);
            }
        }

        // 等待窗口
        private IntPtr WaitForFfplayWindow()
        {
            IntPtr hWnd = IntPtr.Zero;
            // Polls every 500 ms until 60 seconds after the call.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            int checkCounter = 0;

            while (DateTime.Now < deadline)
            {
                // Matches any top-level window titled exactly "wallpaper", whichever process owns
                // it.
                hWnd = FindWindow(null, "wallpaper");
                if (hWnd != IntPtr.Zero)
                {
                    Console.WriteLine($"ℹ️  找到ffplay窗口（句柄：{hWnd}）");
                    return hWnd;
                }

                checkCounter++;
                // Progress is printed on every fourth failed poll, about every two seconds: count
                // 4 prints 2 and count 8 prints 4.
                if (checkCounter % 4 == 0)
                {
                    Console.WriteLine($"ℹ️  等待ffplay窗口生成（已等待：{checkCounter * 0.5}秒）");
                }
                Thread.Sleep(500);
            }

            // SetScreen treats zero as failure and kills the player it started.
            return IntPtr.Zero;
        }
    }
}
