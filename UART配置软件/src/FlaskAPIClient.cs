/*
 * Wraps a web server's account and device endpoints (registration, login, username change,
 * password reset, verification codes, device checks and the field query) as async methods. Each
 * method builds a new HttpClient and sends a JSON POST, or a GET with an escaped query string, to
 * baseUrl plus a fixed path. Most methods return a success flag, set only from the HTTP status
 * code, paired with either the raw response body or a fixed error text. The only shared state is
 * token: the three login methods store the server's access_token in it, and QueryFieldAsync sends
 * it as a Bearer header, so a login has to succeed before a query carries credentials.
 */
using System;
using System.IO.Ports;
using SunnyUI;
using System.Collections.Concurrent;
using System.Timers;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Management;
using System.Windows;
using System.Text;
using System.Windows.Forms;
using static UART配置软件.ShareCode;
using Microsoft.SqlServer.Server;
using System.Net.NetworkInformation;
using System.IO.Compression;


namespace UART配置软件
{
    /// <summary>
    /// Holds the server base URL and the most recent access token for one client instance.
    /// </summary>
    public class FlaskAPIClient
    {
        private readonly string baseUrl;
        /// <summary>
        /// Stays null until a login method gets a success status; each later successful login
        /// overwrites it. Only QueryFieldAsync reads it.
        /// </summary>
        private string token;

        /// <summary>
        /// The constructor only stores the URL, so nothing is contacted and no token exists until a
        /// login call.
        /// </summary>
        public FlaskAPIClient(string baseUrl)
        {
            this.baseUrl = baseUrl;
            this.token = null;
        }




        /// <summary>
        /// Registration needs a verification code, presumably obtained earlier through
        /// RequestVerificationCodeAsync.
        /// </summary>
        public async Task<(bool Suc, string Message)> RegisterAsync(string username, string password, string phoneNumber, string verificationCode)
    {
        try
        {
            using (var client = new HttpClient())
            {
                // Anonymous-object property names become the JSON keys: username and password keep
                // their names, and the other two are sent in snake_case as phone_number and
                // verification_code.
                var registerData = new { username, password, phone_number = phoneNumber, verification_code = verificationCode };
                var content = new StringContent(JsonConvert.SerializeObject(registerData), Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{baseUrl}/register", content);
                var responseData = await response.Content.ReadAsStringAsync();

                // Both branches return the response body unparsed, so a server error text still
                // reaches the caller; the flag depends only on the status code.
                if (response.IsSuccessStatusCode)
                {
                    return (true, responseData);
                }
                else
                {
                    return (false, responseData);
                }
            }
        }
        catch (HttpRequestException)
        {
            // A failed connection becomes this fixed message, and any other exception is reduced
            // to its Message text below, so this method never throws to its caller.
            return (false, "无法连接到服务器，请检查您的网络连接或服务器状态。");
        }
        catch (Exception ex)
        {
            return (false, $"发生了一个错误: {ex.Message}");
        }
    }


        /// <summary>
        /// Sends the phone number, the new username and a verification code. The result follows the
        /// same body-passthrough and exception-to-message pattern as RegisterAsync.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateUsernameByPhoneAsync(string phoneNumber, string newUsername, string verificationCode)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var data = new
                    {
                        phone_number = phoneNumber,
                        new_username = newUsername,
                        verification_code = verificationCode
                    };

                    var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync($"{baseUrl}/update_username_by_phone", content);
                    var responseData = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        return (true, responseData);
                    }
                    else
                    {
                        return (false, responseData);
                    }
                }
            }
            catch (HttpRequestException)
            {
                return (false, "无法连接到服务器，请检查您的网络连接或服务器状态。");
            }
            catch (Exception ex)
            {
                return (false, $"发生了一个错误: {ex.Message}");
            }
        }


        /// <summary>
        /// Unlike the two other login methods, this one returns the whole response body on success
        /// rather than a fixed message, and it does not return the token.
        /// </summary>
        public async Task<(bool Suc, string Message)> LoginAsync(string username, string password)
    {
        try
        {
            using (var client = new HttpClient())
            {
                var loginData = new { username, password };
                var content = new StringContent(JsonConvert.SerializeObject(loginData), Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{baseUrl}/login", content);
                var responseData = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // Parses the body as JSON and copies its access_token into the shared field
                    // before returning, so later QueryFieldAsync calls send it.
                    dynamic jsonResponse = JsonConvert.DeserializeObject(responseData);
                    token = jsonResponse.access_token;
                    return (true, responseData);
                }
                else
                {
                    return (false, responseData);
                }
            }

        }
        catch (HttpRequestException)
        {
            // Specific handling for connection-related errors
            return (false, "无法连接到服务器，请检查您的网络连接或服务器状态。");
        }
        catch (Exception ex)
        {
            // General error handling
            return (false, $"发生了一个错误: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the same request to the same /login path as LoginAsync, but returns the token
    /// directly. Only HttpRequestException is caught, so other failures, such as a success body
    /// that is not valid JSON, propagate to the caller.
    /// </summary>
    public async Task<(bool Suc, string Message,string Token)> LoginWithUsernameAsync(string username, string password)
    {
        try
        {
            using (var client = new HttpClient())
            {
                var loginData = new { username, password };
                var content = new StringContent(JsonConvert.SerializeObject(loginData), Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{baseUrl}/login", content);
                var responseData = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    dynamic jsonResponse = JsonConvert.DeserializeObject(responseData);
                    token = jsonResponse.access_token; // Store the access token
                    // On success the Message element is a fixed success text and the body is not
                    // returned; on failure the Token element is null.
                    return (true, "登录成功", token);
                }
                else
                {
                    return (false, responseData, null);
                }
            }
        }
        catch (HttpRequestException)
        {
            // Specific handling for connection-related errors
            return (false, "无法连接到服务器。",null);
        }
    }

        /// <summary>
        /// Posts phone_number and verification_code to the same /login path used by the username
        /// logins. It stores and returns the token the same way and has the same narrow exception
        /// handling.
        /// </summary>
        public async Task<(bool Success, string Message, string Token)> LoginWithPhoneNumberAsync(string phoneNumber, string verificationCode)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var loginData = new { phone_number = phoneNumber, verification_code = verificationCode };
                    var content = new StringContent(JsonConvert.SerializeObject(loginData), Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{baseUrl}/login", content);
                    var responseData = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        dynamic jsonResponse = JsonConvert.DeserializeObject(responseData);
                        token = jsonResponse.access_token; // Store the access token
                        return (true, "登录成功", token);
                    }
                    else
                    {
                        return (false, responseData, null);
                    }
                }
            }
            catch (HttpRequestException)
            {
                // Specific handling for connection-related errors
                return (false, "无法连接到服务器。", null);
            }
        }

        /// <summary>
        /// Sends only an email key. The other phone-based flows in this class send phone_number
        /// instead.
        /// </summary>
        public async Task<(bool Suc, string Message)> RequestPasswordResetAsync(string email)
    {
        try
        {
            using (var client = new HttpClient())
            {
                var resetData = new { email };
                var content = new StringContent(JsonConvert.SerializeObject(resetData), Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{baseUrl}/request_password_reset", content);
                var responseData = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return (true, responseData);
                }
                else
                {
                    return (false, responseData);
                }
            }
        }
        catch (HttpRequestException)
        {
            return (false, "无法连接到服务器，请检查您的网络连接或服务器状态。");
        }
        catch (Exception ex)
        {
            return (false, $"发生了一个错误: {ex.Message}");
        }
    }




        /// <summary>
        /// Resets a password using a phone number and verification code instead of an old password.
        /// </summary>
        public async Task<(bool Success, string Message)> ResetPasswordAsync(string phoneNumber, string verificationCode, string newPassword)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var resetData = new
                    {
                        phone_number = phoneNumber,
                        verification_code = verificationCode,
                        new_password = newPassword
                    };

                    var content = new StringContent(JsonConvert.SerializeObject(resetData), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync($"{baseUrl}/reset_password", content);
                    var responseData = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // The success body is discarded in favour of a fixed English text; only
                        // the failure branch passes the server's body through.
                        return (true, "Password reset successfully");
                    }
                    else
                    {
                        return (false, responseData);
                    }
                }
            }
            catch (HttpRequestException)
            {
                return (false, "无法连接到服务器，请检查您的网络连接或服务器状态。");
            }
            catch (Exception ex)
            {
                return (false, $"发生了一个错误: {ex.Message}");
            }
        }

        /// <summary>
        /// This is the only method that sends the stored token. It returns a plain string, so
        /// callers can tell results from errors only by the string's content.
        /// </summary>
        public async Task<string> QueryFieldAsync(string table, string aField, string aValue, string bField)
    {
        try
        {
            using (var client = new HttpClient())
            {
                // The header uses whatever token holds. Before any successful login that is null.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // The arguments are escaped into the query string. For example,
                // table "users", aField "phone", aValue "123" and bField "name" produce
                // "/query_field?table=users&a_field=phone&a_value=123&b_field=name".
                var url = $"{baseUrl}/query_field?table={Uri.EscapeDataString(table)}&a_field={Uri.EscapeDataString(aField)}&a_value={Uri.EscapeDataString(aValue)}&b_field={Uri.EscapeDataString(bField)}";
                var response = await client.GetAsync(url);
                var responseData = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return responseData;
                }
                else
                {
                    // HTTP failures get an "Error: " prefix. Connection errors and other
                    // exceptions return the plain messages below without that prefix.
                    return $"Error: {responseData}";
                }
            }
        }
        catch (HttpRequestException)
        {
            return "无法连接到服务器，请检查您的网络连接或服务器状态。";
        }
        catch (Exception ex)
        {
            return $"发生了一个错误: {ex.Message}";
        }
    }




        /// <summary>
        /// 验证用户是否拥有某个特定的设备代码。
        /// 这个方法调用服务器端的验证函数，以检查用户的设备列表中是否包含指定的设备代码。
        /// </summary>
        /// <param name="username">用户名，用于识别用户。</param>
        /// <param name="deviceCode">设备代码，用于验证用户是否拥有该设备的访问权限。</param>
        /// <returns>返回一个由布尔值和字符串组成的元组，布尔值表示验证结果，字符串提供详细的响应信息。</returns>
        public async Task<(bool Suc, string Message)> VerifyDeviceForUserAsync(string username, string deviceCode)
    {
        // Exceptions are turned into messages, so the method always returns a tuple.
        try
        {
            using (var client = new HttpClient())
            {
                var data = new { username, device_code = deviceCode };
                var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{baseUrl}/verify_device_for_user", content);
                var responseData = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // The body is returned unparsed in both branches, so any verification verdict
                    // the server puts in the body has to be read by the caller; the flag reflects
                    // only the HTTP status.
                    return (true, responseData);
                }
                else
                {
                    return (false, responseData);
                }
            }
        }
        catch (HttpRequestException)
        {
            return (false, "无法连接到服务器，请检查您的网络连接或服务器状态。");
        }
        catch (Exception ex)
        {
            return (false, $"发生了一个错误: {ex.Message}");
        }
    }

    


        /// <summary>
        /// 将指定的设备代码添加到用户的账户中。
        /// 这个方法向服务器发送请求，将设备代码与用户的账户关联起来。
        /// </summary>
        /// <param name="username">用户名，用于识别操作的对象用户。</param>
        /// <param name="deviceCode">设备代码，表示需要添加到用户账户的设备标识。</param>
        /// <returns>返回一个由布尔值和字符串组成的元组，布尔值表示操作是否成功，字符串包含操作的结果或错误信息。</returns>
        public async Task<(bool Suc, string Message)> AddDeviceToUserAsync(string username, string deviceCode)
    {
        try
        {
            using (var client = new HttpClient())
            {
                var data = new { username, device_code = deviceCode };
                var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");


                // The request body matches the one sent to verify_device_for_user; only the path
                // differs.
                var response = await client.PostAsync($"{baseUrl}/add_device_to_user", content);
                var responseData = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return (true, responseData);
                }
                else
                {
                    return (false, responseData);
                }
            }
        }
        catch (HttpRequestException)
        {
            return (false, "无法连接到服务器，请检查您的网络连接或服务器状态。");
        }
        catch (Exception ex)
        {
            return (false, $"发生了一个错误: {ex.Message}");
        }
    }



        /// <summary>
        /// 请求验证码并发送到指定的电话号码。
        /// 这个方法构造一个HTTP POST请求，将电话号码发送到服务器请求验证码。
        /// </summary>
        /// <param name="phoneNumber">目标电话号码</param>
        /// <returns>返回一个包含请求结果的元组，包括成功与否和响应消息</returns>
        public async Task<(bool Suc, string Message)> RequestVerificationCodeAsync(string phoneNumber)
    {
        try
        {
            using (var client = new HttpClient())
            {
                var data = new { phone_number = phoneNumber };
                var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                // RegisterAsync, UpdateUsernameByPhoneAsync, LoginWithPhoneNumberAsync and
                // ResetPasswordAsync all take a verificationCode. This is the only method in the
                // class that requests one, keyed by phone_number.
                var response = await client.PostAsync($"{baseUrl}/request_verification_code", content);
                var responseData = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return (true, responseData);
                }
                else
                {
                    return (false, responseData);
                }
            }
        }
        catch (HttpRequestException)
        {
            return (false, "无法连接到服务器，请检查您的网络连接或服务器状态。");
        }
        catch (Exception ex)
        {
            return (false, $"发生了一个错误: {ex.Message}");
        }
    }

        /// <summary>
        /// 请求服务器恢复设备。
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="deviceCode">设备码</param>
        public async Task<(bool Suc, string Message)> RestoreDeviceAsync(string username, string deviceCode)
    {
        // There is no try/catch here, unlike the sibling methods, so connection failures and other
        // exceptions propagate to the caller instead of becoming a message tuple.
        using (var client = new HttpClient())
        {
            var requestData = new { username = username, device_code = deviceCode };
            var content = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");

            var response = await client.PostAsync($"{baseUrl}/restore_device", content);
            // The body is read in both branches and returned as is; only the status code decides
            // the flag.
            if (response.IsSuccessStatusCode)
            {
                var responseData = await response.Content.ReadAsStringAsync();
                return (true, responseData);
            }
            else
            {
                var errorData = await response.Content.ReadAsStringAsync();
                return (false, errorData);
            }
        }
    }



     /// <summary>
     /// Uses a GET with the phone number in the query string. Only HttpRequestException is caught,
     /// so a success body that is not valid JSON throws out of the method.
     /// </summary>
     public async Task<(bool Success, string Message)> GetUsernameByPhoneNumberAsync(string phoneNumber)
    {
        try
        {
            using (var client = new HttpClient())
            {
                // The phone number is escaped into the query string.
                var response = await client.GetAsync(baseUrl + "/get_username_by_phone?phone_number=" + Uri.EscapeDataString(phoneNumber));
                var responseData = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    dynamic jsonResponse = JsonConvert.DeserializeObject(responseData);
                    // Returns only the username value from the JSON, not the whole body; on
                    // failure the raw body is returned below.
                    return (true, jsonResponse.username.ToString());
                }
                else
                {
                    return (false, responseData);
                }
            }
        }
        catch (HttpRequestException)
        {
            return (false, "无法连接到服务器。");
        }
    }






}
}
