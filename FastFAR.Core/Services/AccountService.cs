/*
 * Checks the signed-in account against the cloud service and validates credentials typed in
 * locally. IsAccountValidAsync asks ApiCloudService for a GET with the CheckUserInfo action and
 * passes a handler that turns the HTTP response body into a Result. It then deserializes a
 * successful body into a User. The synchronous validators each return a Result, and
 * IsValidCredentials merges the email and password checks through Result.Combine.
 */
using CommonLibrary.Exceptions;
using CommonLibrary.Extensions;
using FastFAR.Core.Classes;
using FastFAR.Core.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace FastFAR.Core.Services
{
    public class AccountService
    {
        private ApiCloudService apiCloudService;

        public AccountService(ApiCloudService apiCloudService)
        {
            if (apiCloudService == null)
            {
                // A null dependency is rejected at construction, so the methods below use the
                // field without checking it.
                throw new ArgumentException("apiCloudService");
            }

            this.apiCloudService = apiCloudService;
        }

        public async Task<Result<User>> IsAccountValidAsync()
        {
            // The handler reads the body before it returns because ApiCloudService disposes the
            // response as soon as the handler returns. On a non-OK status the body text becomes
            // the failure message; on OK it becomes the JSON to parse.
            Result<string> result = await this.apiCloudService.CallApiAsync(CloudAction.CheckUserInfo,
                response => {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return Result.Fail<string>(Task.Run(async () => await response?.Content?.ReadAsStringAsync()).Result);
                    }

                    return Result.Ok<string>(Task.Run(async () => await response?.Content?.ReadAsStringAsync()).Result);
                });

            if (result.IsFailure)
            {
                return Result.Fail<User>(result.Error);
            }

            // A body that deserializes to null, such as an empty string or the JSON literal null,
            // is reported as a failure rather than returned as an empty user.
            var user = JsonConvert.DeserializeObject<User>(result.Value);
            if (user == null)
            {
                return Result.Fail<User>("Unable to check user info.");
            }

            return Result.Ok<User>(user);
        }

        public Result IsValidCredentials(string email, string password)
        {
            return Result.Combine(this.IsValidEmail(email), this.IsValidPassword(password));
        }

        public Result IsValidEmail(string email)
        {
            List<string> errors = new List<string>();
            // Null, empty and whitespace-only input all count as missing, and only non-blank input
            // reaches the format check, so at most one message is collected.
            if (String.IsNullOrWhiteSpace(email))
            {
                errors.Add("Missing email address");
            }
            else if (!email.IsValidEmail())
            {
                errors.Add("Invalid email format");
            }

            // No errors means success; otherwise any messages are joined with newlines into a
            // single failure text.
            if (errors.Count <= 0)
            {
                return Result.Ok();
            }

            return Result.Fail(String.Join(Environment.NewLine, errors.ToArray()));
        }

        public Result IsValidPassword(string password)
        {
            // Only presence is checked here; any non-blank password passes.
            if (!String.IsNullOrWhiteSpace(password))
            {
                return Result.Ok();
            }
            else
            {
                return Result.Fail("Missing password");
            }
        }
    }
}
