/*
 * Sends HTTP requests through RestSharp with optional headers, parameters and a millisecond
 * timeout. GetResponse returns the raw response. GetResponseStr wraps it and turns any transport
 * failure or non-200 status into an exception, returning the body otherwise.
 */
using ZALRAZO.Extensions;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using static RestSharp.Method;

namespace ZALRAZO.Common
{
    /// <summary>
    /// RestSharpHelper
    /// </summary>
    public class RestSharpHelper
    {
        /// <summary>
        /// GetResponse
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static IRestResponse GetResponse(string url, int timeOut = 3000, Method method = GET, IDictionary<string, string> dicParameter = null, IDictionary<string, string> dicHeader = null, bool IsParameterBody = true, bool isIgnoreServerCertificateValidation = false)
        {
            // A new RestClient is created on every call, and url is its base address.
            var client = new RestClient(url);
            if (isIgnoreServerCertificateValidation)
            {
                client.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            var request = new RestRequest(method);
            if (dicHeader != null && dicHeader.Count > 0)
            {
                foreach (var item in dicHeader)
                {
                    request.AddHeader(item.Key, item.Value);
                }
            }

            if (dicParameter != null && dicParameter.Count > 0)
            {
                foreach (var item in dicParameter)
                {
                    // With ParameterType.RequestBody, RestSharp treats the key as the content type
                    // and the value as the raw body. That is why RobotMsgHelper passes
                    // {"application/json", json}.
                    if (IsParameterBody)
                    {
                        request.AddParameter(item.Key, item.Value, ParameterType.RequestBody);
                    }
                    else
                    {
                        request.AddParameter(item.Key, item.Value);
                    }
                }
            }
            // RestSharp reads Timeout in milliseconds, so the default 3000 is 3 seconds.
            request.Timeout = timeOut;
            return client.Execute(request);
        }

        public static string GetResponseStr(string url, int timeOut = 3000, Method method = GET, IDictionary<string, string> requestBodyDic = null, IDictionary<string, string> headersDic = null, bool IsParameterBody = true, bool isIgnoreServerCertificateValidation = false)
        {
            var response = GetResponse(url, timeOut, method, requestBodyDic, headersDic, IsParameterBody, isIgnoreServerCertificateValidation);
            // All three conditions must pass. A 201 or 204 therefore also counts as a failure,
            // because StatusCode must equal OK.
            if (response.ResponseStatus != ResponseStatus.Completed
                 || response.StatusCode != HttpStatusCode.OK
                 || !response.IsSuccessful)
            {
                // A captured transport exception is rethrown as is. Otherwise the message lists
                // the response fields to help with diagnosis.
                if (response.ErrorException != null)
                    throw response.ErrorException;
                else
                    throw new Exception($@"
调用接口发生通信错误:
ErrorMessage:{response.ErrorMessage}
ResponseStatus:{response.ResponseStatus}
IsSuccessful:{response.IsSuccessful}
StatusCode:{response.StatusCode}
Content:{response.Content}
StatusDescription:{response.StatusDescription}
");
            }
            return response.Content;
        }

    }
}
