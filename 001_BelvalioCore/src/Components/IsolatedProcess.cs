/*
 * Runs a component executable as a child process and returns its exit code and captured output.
 * Both the executable and the working directory must pass AppPaths.IsInsideSandbox. PATH is
 * narrowed to the component folder plus the system folder, TEMP and TMP point to a private folder,
 * and the process tree is killed once the timeout passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Belvalio.Core.Components
{
    /// <summary>「隔离运行」的落地：
    /// 组件程序只服务后台，作为子进程带上软件自己的 PATH 和临时夹运行，
    /// 不安装全局软件、不接管系统文件关联、不写系统目录。</summary>
    public sealed class ProcessResult
    {
        public int ExitCode { get; init; }
        public string StandardOutput { get; init; } = "";
        public string StandardError { get; init; } = "";
        /// <summary>
        /// Only exit code zero counts as success; stderr content does not affect it.
        /// </summary>
        public bool Ok => ExitCode == 0;
    }

    public static class IsolatedProcess
    {
        public static ProcessResult Run(string exe, IEnumerable<string> args,
            string? workDir = null, int timeout = 600_000)
        {
            // A relative exe is resolved against the current directory before the sandbox test.
            var full = Path.GetFullPath(exe);
            if (!AppPaths.IsInsideSandbox(full))
                throw new InvalidOperationException("只能运行软件目录里的组件，不会调用系统里的程序。");
            if (!File.Exists(full)) throw new FileNotFoundException("组件还没准备好。", full);

            // 若提供工作目录，它也必须在沙盒内；默认用组件自己的目录。
            var wd = workDir is { Length: > 0 } ? Path.GetFullPath(workDir) : Path.GetDirectoryName(full)!;
            if (!AppPaths.IsInsideSandbox(wd))
                throw new InvalidOperationException("组件工作目录必须在软件目录里。");

            var psi = new ProcessStartInfo
            {
                FileName = full,
                WorkingDirectory = wd,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            var componentDir = Path.GetDirectoryName(full)!;
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            AppPaths.Ensure();
            var temp = Path.Combine(AppPaths.ComponentTemp, "proc");
            Directory.CreateDirectory(temp);
            // PATH holds just the component's folder and the system folder, so bare program names
            // the component launches resolve only there.
            psi.Environment["PATH"] = componentDir + Path.PathSeparator + system;
            psi.Environment["TEMP"] = temp;
            psi.Environment["TMP"] = temp;
            // 组件不该顺着系统里残留的环境找别的程序——ffmpeg/tesseract 都自带依赖。
            psi.Environment["TESSDATA_PREFIX"] = "";
            psi.Environment.Remove("PYTHONPATH");
            psi.Environment.Remove("PYTHONHOME");
            psi.Environment.Remove("FFMPEG");
            psi.Environment.Remove("FFPROBE");
            // ArgumentList passes each argument separately, so spaces in paths need no manual
            // quoting.
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var proc = new Process { StartInfo = psi };
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            // A null Data marks the end of the stream and is skipped.
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // The default timeout of 600_000 ms is ten minutes; when it expires, the tree is
            // killed and TimeoutException is thrown, so no partial output is returned.
            if (!proc.WaitForExit(timeout))
            {
                try { proc.Kill(entireProcessTree: true); } catch { /* 已经退出 */ }
                throw new TimeoutException("组件运行超时。");
            }
            // 等异步读取的输出全部收完。
            proc.WaitForExit();
            return new ProcessResult { ExitCode = proc.ExitCode, StandardOutput = stdout.ToString(), StandardError = stderr.ToString() };
        }
    }
}
