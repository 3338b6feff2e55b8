// Stand-in for the program's account service (a sign-in server these machines can't have): it answers only what FlaskAPIClient calls, keeping users, codes and tokens in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AccountServer
{
    public class Server
    {
        class User
        {
            public string Username, Password, PhoneNumber;
            public List<string> Devices = new List<string>();
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<User> users = new List<User>();
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        private readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        private readonly Random random = new Random();

        public Server(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5000/";
            new Server(prefix).Start();
            Console.WriteLine("账户服务替身已启动: " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening and answers requests one at a time on a background thread.</summary>
        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    lock (users) Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The code last "sent" to a phone, as written on the console, or null.</summary>
        public string SentCode(string phoneNumber)
        {
            lock (users) return codes.TryGetValue(phoneNumber, out var code) ? code : null;
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = JObject.Parse(request.HasEntityBody ? new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() : "{}");
            (int Status, object Body) answer = Answer(request.Url.AbsolutePath, name => (string)body[name] ?? request.QueryString[name] ?? "", request.Headers["Authorization"]);
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.Body));
            context.Response.StatusCode = answer.Status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static (int, object) Refuse(int status, string message) => (status, new { message });

        private (int, object) Answer(string path, Func<string, string> field, string authorization)
        {
            var phone = field("phone_number");
            var username = field("username");
            var user = users.FirstOrDefault(u => u.Username == username);
            var phoneUser = users.FirstOrDefault(u => u.PhoneNumber == phone);
            var codeMatches = codes.TryGetValue(phone, out var code) && code == field("verification_code");
            switch (path)
            {
                case "/request_verification_code":
                    if (phone == "") return Refuse(400, "手机号不能为空");
                    codes[phone] = random.Next(1000000).ToString("D6");
                    Console.WriteLine($"验证码 {phone}: {codes[phone]}");
                    return (200, new { message = "验证码已发送" });
                case "/register":
                    if (new[] { username, field("password"), phone, field("verification_code") }.Contains("")) return Refuse(400, "字段不能为空");
                    if (!codeMatches) return Refuse(400, "验证码错误");
                    if (user != null) return Refuse(409, "用户名已存在");
                    if (phoneUser != null) return Refuse(409, "手机号已注册");
                    users.Add(new User { Username = username, Password = field("password"), PhoneNumber = phone });
                    return (200, new { message = "注册成功" });
                case "/login":
                    user = phone != "" ? (codeMatches ? phoneUser : null) : (user?.Password == field("password") ? user : null);
                    if (user == null) return Refuse(401, "登录失败");
                    var token = Guid.NewGuid().ToString("N");
                    tokens[token] = user;
                    return (200, new { access_token = token });
                case "/get_username_by_phone":
                    return phoneUser == null ? Refuse(404, "用户不存在") : (200, new { username = phoneUser.Username });
                case "/update_username_by_phone":
                    if (!codeMatches) return Refuse(400, "验证码错误");
                    if (phoneUser == null) return Refuse(404, "用户不存在");
                    if (field("new_username") == "") return Refuse(400, "字段不能为空");
                    if (users.Any(u => u.Username == field("new_username"))) return Refuse(409, "用户名已存在");
                    phoneUser.Username = field("new_username");
                    return (200, new { message = "用户名已更新" });
                case "/reset_password":
                    if (!codeMatches) return Refuse(400, "验证码错误");
                    if (phoneUser == null) return Refuse(404, "用户不存在");
                    if (field("new_password") == "") return Refuse(400, "字段不能为空");
                    phoneUser.Password = field("new_password");
                    return (200, new { message = "密码已重置" });
                case "/request_password_reset":
                    user = users.FirstOrDefault(u => u.Username == field("email"));
                    if (user == null) return Refuse(404, "用户不存在");
                    Console.WriteLine($"重置密码邮件 {field("email")}: 请用手机 {user.PhoneNumber} 的验证码重置密码");
                    return (200, new { message = "重置邮件已发送" });
                case "/query_field":
                    if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7))) return Refuse(401, "未登录或令牌无效");
                    var names = new[] { "username", "phone_number" };
                    if (field("table") != "users" || !names.Contains(field("a_field")) || !names.Contains(field("b_field"))) return Refuse(400, "不支持的表或字段");
                    Func<User, string, string> get = (u, name) => name == "username" ? u.Username : u.PhoneNumber;
                    user = users.FirstOrDefault(u => get(u, field("a_field")) == field("a_value"));
                    if (user == null) return Refuse(404, "未找到记录");
                    return (200, new Dictionary<string, string> { [field("b_field")] = get(user, field("b_field")) });
            }
            if (path != "/add_device_to_user" && path != "/verify_device_for_user" && path != "/restore_device") return Refuse(404, "接口不存在");
            if (user == null) return Refuse(404, "用户不存在");
            var device = field("device_code");
            var has = user.Devices.Contains(device);
            switch (path)
            {
                case "/add_device_to_user":
                    if (has) return Refuse(409, "设备已存在");
                    user.Devices.Add(device);
                    return (200, new { message = "设备已添加" });
                case "/verify_device_for_user":
                    return has ? (200, new { message = "设备验证通过" }) : Refuse(403, "设备未授权");
                default:
                    if (!has) user.Devices.Add(device);
                    return (200, new { message = "设备已恢复" });
            }
        }
    }
}
