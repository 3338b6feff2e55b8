/*
 * Copies every file under the source folder into the target folder by relative path, overwriting,
 * then deletes the source and starts an executable in the target; the first exception stops all
 * later steps.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

class Updater
{
    private static void Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("用法: Updater <sourceDir> <targetDir>");
            return;
        }

        string sourceDir = args[0];
        string targetDir = args[1].Trim('"');

        Console.WriteLine("更新程序222已启动" + sourceDir + targetDir + "123");

        Thread.Sleep(5000);
        try
        {
            Console.WriteLine("替换文件");
            // 替换文件
            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Files in subfolders keep their relative path, overwriting same-named ones.
                string destFile = Path.Combine(targetDir, file.Substring(sourceDir.Length).TrimStart('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                File.Copy(file, destFile, true);
            }
            // Reached only when every copy succeeded, so a failed copy leaves the source folder
            // intact.
            Console.WriteLine("删除更新文件夹");

            // 删除更新文夹
            Directory.Delete(sourceDir, true);

            Console.WriteLine("重启主程序");
            // 重启主程序
            Process.Start(Path.Combine(targetDir, "UART配置软件.exe"));
        }
        catch (Exception ex)
        {
            Console.WriteLine("更新过程中发生错误: " + ex.Message);
        }
    }
}
