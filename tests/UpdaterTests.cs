/*
 * Tests the Updater program by running it as a separate mono process, and provides Run, NewDir and
 * BinDir, which AccountTests also uses. Run writes the given input to the child's standard input
 * and returns everything it writes to standard output. Updater is expected to copy a source folder
 * over a target, keeping target files it does not replace, then delete the source and restart
 * UART配置软件.exe. The restarted program inherits the same streams, so its answers appear in the same
 * output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class UpdaterTests
{
    /// <summary>
    /// This is the build output folder, which holds Updater.exe, the main exe, its config and
    /// Newtonsoft.Json.dll.
    /// </summary>
    internal static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>Runs a built program of this solution under mono, feeding it the input and returning all it writes.</summary>
    internal static string Run(string exe, string arguments, string input)
    {
        // The arguments go in as a single string, so callers must quote paths themselves.
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // A UTF-8 locale makes mono use UTF-8 for console text and file names, which the Chinese
        // file names and messages need.
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        using (var process = Process.Start(start))
        {
            process.StandardInput.Write(input);
            // Closing stdin signals end of input, so the main program's ReadLine loop gets null
            // and exits; otherwise ReadToEnd would never return.
            process.StandardInput.Close();
            // Output is read fully before WaitForExit, so a full pipe buffer cannot leave the
            // child waiting on us.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    internal static string NewDir()
    {
        // A GUID name gives each call its own empty folder, so tests never share files.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private readonly string updater = Path.Combine(BinDir, "Updater.exe");

    [Fact]
    public void WrongArgumentCountWritesUsageAndTouchesNothing()
    {
        var source = NewDir();
        File.WriteAllText(Path.Combine(source, "a.txt"), "new");
        // With only one argument, Updater must print exactly the usage line and leave the source
        // untouched.
        Assert.Equal("用法: Updater <sourceDir> <targetDir>\n", Run(updater, $"\"{source}\"", ""));
        Assert.True(File.Exists(Path.Combine(source, "a.txt")));
    }

    [Fact]
    public void UpdateCopiesFilesDeletesStagingAndRestartsTheProgram()
    {
        var source = NewDir();
        var target = NewDir();
        foreach (var name in new[] { "UART配置软件.exe", "UART配置软件.exe.config", "Newtonsoft.Json.dll" })
            File.Copy(Path.Combine(BinDir, name), Path.Combine(source, name));
        Directory.CreateDirectory(Path.Combine(source, "lang"));
        File.WriteAllText(Path.Combine(source, "lang", "zh.txt"), "中文");
        // The target starts with an old exe and a file absent from the source, so the test can
        // check both overwrite and preservation.
        File.WriteAllText(Path.Combine(target, "UART配置软件.exe"), "old");
        File.WriteAllText(Path.Combine(target, "settings.txt"), "kept");

        // The restarted program inherits the Updater's input and answers the line on it.
        var output = Run(updater, $"\"{source}\" \"{target}\"", "Unknown\n");

        Assert.Contains("重启主程序", output);
        Assert.Contains("发生了一个错误: 未知命令 Unknown", output);
        Assert.False(Directory.Exists(source));
        Assert.Equal(File.ReadAllBytes(Path.Combine(BinDir, "UART配置软件.exe")), File.ReadAllBytes(Path.Combine(target, "UART配置软件.exe")));
        Assert.True(File.Exists(Path.Combine(target, "UART配置软件.exe.config")));
        Assert.Equal("中文", File.ReadAllText(Path.Combine(target, "lang", "zh.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "settings.txt")));
    }

    [Fact]
    public void MissingSourceWritesErrorAndLeavesTarget()
    {
        var target = NewDir();
        File.WriteAllText(Path.Combine(target, "a.txt"), "old");
        var output = Run(updater, $"\"{Path.Combine(target, "missing")}\" \"{target}\"", "");
        Assert.Contains("更新过程中发生错误: ", output);
        Assert.DoesNotContain("删除更新文件夹", output);
        // The target still holds only a.txt: nothing was copied, deleted or created there.
        Assert.Equal(new[] { Path.Combine(target, "a.txt") }, Directory.GetFiles(target));
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "a.txt")));
    }
}
