/*
 * Runs a console loop that turns each typed line into one awaited call on FlaskAPIClient, aimed at
 * the server address from the config file, and prints whatever that call returns. Lines are
 * handled strictly one after another, because each call finishes before the next line is read. Any
 * exception, including one caused by a missing argument, is printed as an error, and the loop goes
 * on.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace UART配置软件
{
    static class Program
    {
        /// <summary>
        /// 程序入口：用 App.config 的 ServerUrl 创建客户端，逐行读取控制台命令，直到输入结束。
        /// 每行第一个词是 FlaskAPIClient 的方法名（去掉 Async），其余以单个空格分隔的词依次作为参数。
        /// </summary>
        static async Task Main()
        {
            // ServerUrl is read only once, at start-up. The tests point the program at their own
            // server by rewriting this value in the .config file beside the exe.
            var client = new FlaskAPIClient(ConfigurationManager.AppSettings["ServerUrl"]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splitting on each single space keeps empty words. For example, "Register  pw 101
                // 1" gives "Register", "", "pw", "101", "1", so the username is empty and every
                // later argument shifts one place right.
                var words = line.Split(' ');
                try
                {
                    // A line with too few words throws IndexOutOfRangeException on words[n], and
                    // the catch below prints it; extra words are simply ignored. An empty line
                    // gives words[0] == "" and falls to default.
                    switch (words[0])
                    {
                        // What gets printed is the returned value's ToString, so a tuple result
                        // shows as "(True, ...)".
                        case "Register": Console.WriteLine(await client.RegisterAsync(words[1], words[2], words[3], words[4])); break;
                        case "UpdateUsernameByPhone": Console.WriteLine(await client.UpdateUsernameByPhoneAsync(words[1], words[2], words[3])); break;
                        case "Login": Console.WriteLine(await client.LoginAsync(words[1], words[2])); break;
                        case "LoginWithUsername": Console.WriteLine(await client.LoginWithUsernameAsync(words[1], words[2])); break;
                        case "LoginWithPhoneNumber": Console.WriteLine(await client.LoginWithPhoneNumberAsync(words[1], words[2])); break;
                        case "RequestPasswordReset": Console.WriteLine(await client.RequestPasswordResetAsync(words[1])); break;
                        case "ResetPassword": Console.WriteLine(await client.ResetPasswordAsync(words[1], words[2], words[3])); break;
                        case "QueryField": Console.WriteLine(await client.QueryFieldAsync(words[1], words[2], words[3], words[4])); break;
                        case "VerifyDeviceForUser": Console.WriteLine(await client.VerifyDeviceForUserAsync(words[1], words[2])); break;
                        case "AddDeviceToUser": Console.WriteLine(await client.AddDeviceToUserAsync(words[1], words[2])); break;
                        case "RequestVerificationCode": Console.WriteLine(await client.RequestVerificationCodeAsync(words[1])); break;
                        case "RestoreDevice": Console.WriteLine(await client.RestoreDeviceAsync(words[1], words[2])); break;
                        case "GetUsernameByPhoneNumber": Console.WriteLine(await client.GetUsernameByPhoneNumberAsync(words[1])); break;
                        default: Console.WriteLine($"发生了一个错误: 未知命令 {words[0]}"); break;
                    }
                }
                catch (Exception ex)
                {
                    // This also catches exceptions thrown by the client calls themselves, so one
                    // failing command never ends the loop.
                    Console.WriteLine($"发生了一个错误: {ex.Message}");
                }
            }
        }
    }
}
