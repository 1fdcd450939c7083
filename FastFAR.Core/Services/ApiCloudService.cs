/*
 * Sends requests to the cloud script endpoint and turns each outcome into a Result instead of
 * letting exceptions escape. Every call first checks that the cloud host is reachable, then
 * creates its own HttpClient, sets the base address and Accept header, and builds a relative URL
 * from the action and the stored user settings. One CallApiAsync overload POSTs a file as a
 * multipart form, and the other sends a GET with optional extra query parameters. In both, the
 * caller's handler receives the response while it is still open and must read the body before
 * returning, because the response and client are disposed right after. CheckPreconditions runs the
 * same reachability test synchronously.
 */
using CommonLibrary.Exceptions;
using CommonLibrary.Extensions;
using CommonLibrary.FileSystem;
using FastFAR.Core.Repositories;
using FastFAR.Core.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace FastFAR.Core.Services
{
    public class ApiCloudService
    {
        private const string CloudHostUrl = "http://www.cloudhost.example/";

        private CommonLibrary.Network.Reachability reachability;
        private UserSettingRepository userSettingsRepository;

        public ApiCloudService(CommonLibrary.Network.Reachability reachability, UserSettingRepository userSettingsRepository)
        {
            if (reachability == null)
            {
                // Both dependencies are required; a null dependency fails here instead of at the
                // first request.
                throw new ArgumentException("reachability");
            }

            if (userSettingsRepository == null)
            {
                throw new ArgumentException("userSettingsRepository");
            }

            this.reachability = reachability;
            this.userSettingsRepository = userSettingsRepository;
        }

        /// <summary>
        /// The whole file is read into memory and sent as one form part; a missing or unreadable
        /// file throws inside the try and comes back as a failed Result.
        /// </summary>
        public async Task<Result<string>> CallApiAsync(string filePath, CloudAction action, Func<HttpResponseMessage, Result<string>> responseHandler)
        {
            if (!await this.reachability.IsHostReachableAsync(CloudHostUrl))
            {
                return Result.Fail<string>(Constants.CloudReachabilityMessage);
            }

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    this.InitializeClient(client);

                    MultipartFormDataContent form = new MultipartFormDataContent();

                    // Add the file
                    var fileContent = new ByteArrayContent(DSFile.ReadAllBytes(filePath));
                    // The part is named "db", and only the file name, without its directory, goes
                    // into the Content-Disposition header.
                    fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                    {
                        Name = "db",
                        FileName = Path.GetFileName(filePath)
                    };

                    form.Add(fileContent);

                    // Post the request
                    using (HttpResponseMessage response = await client.PostAsync(this.UrlFromAction(action), form))
                    {
                        // Handle the request result
                        return responseHandler.Invoke(response);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from reading the file, from sending the request, or thrown by the
                // handler itself all end up here, and only the exception message is kept.
                return Result.Fail<string>(ex.Message);
            }
        }

        /// <summary>
        /// When parameters is null, the URL carries only the fixed fields added by UrlFromAction.
        /// </summary>
        public async Task<Result<string>> CallApiAsync(CloudAction action, Func<HttpResponseMessage, Result<string>> responseHandler, Dictionary<string, string> parameters = null)
        {
            if (!await this.reachability.IsHostReachableAsync(CloudHostUrl))
            {
                return Result.Fail<string>(Constants.CloudReachabilityMessage);
            }

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    this.InitializeClient(client);

                    // Send the request
                    using (HttpResponseMessage response = await client.GetAsync(this.UrlFromAction(action, parameters)))
                    {
                        // Handle the request result
                        return responseHandler.Invoke(response);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and exceptions thrown by the handler are reported as a failed
                // Result that carries only the message.
                return Result.Fail<string>(ex.Message);
            }
        }

        public Result CheckPreconditions()
        {
            if (!this.reachability.IsHostReachable(CloudHostUrl))
            {
                return Result.Fail(Constants.CloudReachabilityMessage);
            }

            return Result.Ok();
        }

        private void InitializeClient(HttpClient client)
        {
            // Every URL built by UrlFromAction is relative and is resolved against this base
            // address.
            client.BaseAddress = new Uri("http://www.cloudsync.example/script/cloudsync/");
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
        }

        /// <summary>
        /// Builds the relative query URL. For example, CheckUserInfo with parameters {q: "a b"}
        /// gives
        /// "default.aspx?action=checkuserinfo&amp;email=&lt;hex&gt;&amp;groupid=...&amp;appid=...&amp;device=win&amp;q=a%20b".
        /// The email is always sent, hex-encoded and then escaped; the password is sent the same
        /// way only when it is not blank.
        /// </summary>
        private string UrlFromAction(CloudAction action, Dictionary<string, string> parameters = null)
        {
            var sb = new StringBuilder()
                .Append("default.aspx")
                .Append("?action=" + this.GetActionString(action))
                .Append("&email=" + Uri.EscapeDataString(this.userSettingsRepository.Email.ToHex()))
                .Append("&groupid=" + Constants.GroupId)
                .Append("&appid=" + Constants.VersionId);
            if (!String.IsNullOrWhiteSpace(this.userSettingsRepository.Password))
            {
                sb.Append("&password=" + Uri.EscapeDataString(this.userSettingsRepository.Password.ToHex()));
            }

            sb.Append("&device=win");

            // With no extra parameters the URL ends at the device field.
            if (parameters == null)
            {
                return sb.ToString();
            }

            foreach (var param in parameters)
            {
                // Parameter values are escaped, but keys are appended as given, so keys must
                // already be safe in a query string.
                sb.Append($"&{param.Key}=" + Uri.EscapeDataString(param.Value));
            }

            return sb.ToString();
        }

        private string GetActionString(CloudAction action)
        {
            // The enum member name is lowercased with invariant culture, for example CheckUserInfo
            // becomes "checkuserinfo".
            return action.ToString().ToLowerInvariant();
        }
    }
}
