/*
 * Converts the project's result objects into ASP.NET Core action results and back, and adds
 * chainable logging. ToActionResult returns either a JsonResult or an XML ContentResult with
 * status 200. ToApiResultDtoStr reverses that step: it reads either kind of result as an
 * ApiResultDto of ApiResultSCM items and joins their data values with ";". The Log methods write
 * Msg to the given logger only when IsNotEmptyTrim holds, and they return the same instance so
 * calls can be chained.
 */
using ZALRAZO.Models;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ZALRAZO.Models.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// ApiResultExtension
    /// </summary>
    public static class ApiResultExtension
    {
        /// <summary>
        /// JsonResult
        /// </summary>
        /// <param name="apiResult"></param>
        /// <returns></returns>
        public static JsonResult ToJsonResult(this ApiResultSCM apiResult)
        {
            // JsonResult only holds the object here; it is serialized later, when MVC executes the
            // result.
            return new JsonResult(apiResult);
        }

        /// <summary>
        /// 返回结果状态码
        /// </summary>
        /// <param name="resultCode"></param>
        /// <returns></returns>
        public static int ToInt(this ResultCodeEnum resultCode)
        {
            // Returns the enum's underlying numeric value.
            return (int)resultCode;
        }

        /// <summary>
        /// JsonResult
        /// </summary>
        /// <param name="apiResult"></param>
        /// <returns></returns>
        public static JsonResult ToJsonResult<T>(this ApiResultDto<T> apiResult)
        {
            return new JsonResult(apiResult);
        }

        /// <summary>
        /// SetResult
        /// </summary>
        /// <param name="apiResult"></param>
        /// <param name="t"></param>
        public static ApiResultDto<T> SetResult<T>(this ApiResultDto<T> apiResult, T t)
        {
            // A null apiResult is returned unchanged instead of throwing, so a chain of calls
            // passes null through.
            if (apiResult != null)
            {
                apiResult.Result = t;
            }

            return apiResult;
        }

        /// <summary>
        /// 转换格式
        /// </summary>
        /// <param name="resultDto"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static IActionResult ToActionResult<T>(this ApiResultDto<T> resultDto, ContentTypeEnum contentType)
        {
            IActionResult result;
            // XmlApplication and XmlText share the same XML body with status 200 and differ only in content
            // type; every other value falls back to JSON.
            switch (contentType)
            {
                case ContentTypeEnum.XmlApplication:
                case ContentTypeEnum.XmlText:
                    result = new ContentResult
                    {
                        Content = resultDto.ToXmlStrEx(),
                        ContentType = contentType.ContentTypeStringEx(),
                        StatusCode = 200
                    };
                    break;
                default:
                    // Any enum value other than the two XML members ends up here, so JSON is the
                    // fallback format.
                    result = resultDto.ToJsonResult();
                    break;
            }


            return result;
        }

        /// <summary>
        /// ApiResultDto将结果转换为 ApiResultDtoList<string>
        /// </summary>
        /// <param name="res"></param>
        /// <returns></returns>
        public static ApiResultDto<List<string>> ToApiResultDtoListString(this ApiResultDto<List<object>> res)
        {
            // A null input gives a null output rather than an empty DTO.
            if (res == null)
            {
                return null;
            }

            // Each remaining element becomes its own JSON text. An object with a = 1 becomes
            // {"a":1}, and the string x becomes "x" with its quotes, so the output list can be
            // shorter than the input list.
            var jsonItems = res.Result.Where(d => d != null).Select(d => Newtonsoft.Json.JsonConvert.SerializeObject(d)).ToList(); //去掉null数据元素
            return new ApiResultDto<List<string>>()
            {
                Msg = res.Msg,
                ResultCode = res.ResultCode,
                Success = res.Success,
                Result = jsonItems
            };
        }

        /// <summary>
        /// 转换为ApiResultDtoStr
        /// </summary>
        /// <returns></returns>
        public static ApiResultDtoStr ToApiResultDtoStr(this IActionResult res)
        {
            if (res == null)
            {
                // A null result gives a failed DTO with a message instead of an exception.
                return ApiResultDtoStr.CreateFailResult("ActionResult不能为空!");
            }

            // The content is read as JSON of ApiResultDto<List<ApiResultSCM>>; an XML body (XmlApplication
            // and XmlText, as ToXmlStrEx writes it under "Response") is first turned back into
            // that JSON, where a single Result element comes back as an object, not a list.
            if (res is ContentResult contentResult)
            {
                var content = contentResult.Content;
                // Only content whose first non-whitespace character is '<' is treated as XML.
                // Anything else goes straight to the JSON deserializer.
                if (content.IsNotEmptyTrim() && content.TrimStart().StartsWith('<'))
                {
                    // The object under the Response root is the part that holds Msg, Success and
                    // Result, so only that part is kept.
                    var jo = (JObject)JObject.Parse(content.XML2Json())["Response"];
                    if (jo["Result"] is JObject one) jo["Result"] = new JArray(one);
                    content = jo.ToString();
                }
                var apiResults = JsonConvert.DeserializeObject<ApiResultDto<List<ApiResultSCM>>>(content);
                // Success needs both HTTP status 200 and the body's own Success flag. Otherwise
                // the fail message is the untouched Content (the original XML or JSON), not the
                // converted text.
                if (contentResult.StatusCode == 200 && apiResults.Success)
                {
                    // Only Msg and the joined data are copied over, so ResultCode keeps whatever
                    // CreateSuccessResult gives it.
                    var r = ApiResultDtoStr.CreateSuccessResult("");
                    r.Msg = apiResults.Msg;
                    if (apiResults.Result.IsNotEmpty())
                    {
                        // With items whose data values are "A" and "B", Result becomes "A;B".
                        r.Result = apiResults.Result.Select(d => d.data).Join(";");
                    }

                    return r;
                }
                else
                {
                    return ApiResultDtoStr.CreateFailResult(contentResult.Content);
                }
            }
            else if (res is JsonResult jsonResult)
            {
                // A JsonResult that already wraps an ApiResultDtoStr is returned as that same
                // instance.
                if (jsonResult.Value is ApiResultDtoStr result)
                {
                    return result;
                }
                else if (jsonResult.Value is ApiResultDto<List<ApiResultSCM>> results)
                {
                    ApiResultDtoStr dtoStr = null;
                    if (results.Success)
                    {
                        dtoStr = ApiResultDtoStr.CreateSuccessResult("");
                        dtoStr.Msg = results.Msg;
                    }
                    else
                    {
                        dtoStr = ApiResultDtoStr.CreateFailResult(results.Msg);
                    }

                    // Unlike the ContentResult path, ResultCode is copied in both the success case
                    // and the fail case.
                    dtoStr.ResultCode = results.ResultCode;
                    if (results.Result.IsNotEmpty())
                    {
                        dtoStr.Result = results.Result.Select(d => d.data).Join(";");
                    }

                    return dtoStr;
                }
            }

            // Reached by any other IActionResult type, or by a JsonResult whose value is neither
            // of the two handled types. The result's ToString text becomes the fail message.
            return ApiResultDtoStr.CreateFailResult(res.ToString());
        }

        /// <summary>
        /// LogInfo
        /// </summary>
        /// <param name="a"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDto<T> LogInfo<T>(this ApiResultDto<T> a, LoggerEx logger)
        {
            // An empty or blank Msg is skipped, and the DTO is returned whether or not anything
            // was logged.
            if (a.Msg.IsNotEmptyTrim())
            {
                logger.Info(a.Msg);
            }

            return a;
        }

        /// <summary>
        /// LogDebug
        /// </summary>
        /// <param name="a"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDto<T> LogDebug<T>(this ApiResultDto<T> a, LoggerEx logger)
        {
            if (a.Msg.IsNotEmptyTrim())
            {
                logger.Debug(a.Msg);
            }

            return a;
        }

        /// <summary>
        /// LogError
        /// </summary>
        /// <param name="a"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDto<T> LogError<T>(this ApiResultDto<T> a, LoggerEx logger)
        {
            if (a.Msg.IsNotEmptyTrim())
            {
                logger.Error(a.Msg);
            }

            return a;
        }

        /// <summary>
        /// LogInfo
        /// </summary>
        /// <param name="a"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDtoStr LogInfo(this ApiResultDtoStr a, LoggerEx logger)
        {
            // Same pattern as the generic overloads, for the string-result DTO.
            if (a.Msg.IsNotEmptyTrim())
            {
                logger.Info(a.Msg);
            }

            return a;
        }

        /// <summary>
        /// LogDebug
        /// </summary>
        /// <param name="a"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDtoStr LogDebug(this ApiResultDtoStr a, LoggerEx logger)
        {
            if (a.Msg.IsNotEmptyTrim())
            {
                logger.Debug(a.Msg);
            }

            return a;
        }

        /// <summary>
        /// LogError
        /// </summary>
        /// <param name="a"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDtoStr LogError(this ApiResultDtoStr a, LoggerEx logger)
        {
            if (a.Msg.IsNotEmptyTrim())
            {
                logger.Error(a.Msg);
            }

            return a;
        }

        /// <summary>
        /// JsonResult
        /// </summary>
        /// <param name="apiResult"></param>
        /// <returns></returns>
        public static IActionResult ToJsonResult(this ApiResultDtoStr apiResult)
        {
            // This overload is typed as IActionResult, while the other ToJsonResult overloads
            // return JsonResult.
            return new JsonResult(apiResult);
        }

        /// <summary>
        /// 转换ApiResultDto<Str>
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public static ApiResultDtoStr ToApiResultDtoStr<T>(this ApiResultDto<T> dto)
        {
            // Only Msg, Success and ResultCode are copied. The source Result is not carried over,
            // so the new object's Result stays at its default.
            var result = new ApiResultDtoStr();
            result.Msg = dto.Msg;
            result.Success = dto.Success;
            result.ResultCode = dto.ResultCode;

            return result;
        }
    }
}
