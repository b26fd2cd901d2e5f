/*
 * Fills in derived identifier fields on item DTOs. Each element of the list is read as a JObject
 * holding an array under "v". Every entry of that array gets TTID from the logger. Entries that
 * have an OwnerID also get owner, item and pack ids built from TTID, OwnerID and ItemID. The same
 * list is returned as the success result.
 */
using System;
using System.Collections.Generic;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;
using Newtonsoft.Json.Linq;

namespace ZALRAZO.Middleware.Inbound.File
{
    /// <summary>
    ///商品报文的处理都是一样的,所以一个中间件就够了
    /// </summary>
    public class ItemExChangeOtherData : IExChangeOtherDataMiddleware
    {
        public ApiResultDto<List<object>> ChangeOtherData(InboundFileRequest request, InboundFileConfig config,
            InboundFileContent fileContent,
            List<object> data,
            LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行ItemExChangeOtherData");
                if (data.IsEmpty())
                {
                    return ApiResultDto<List<object>>.CreateFailResult("要转换的数据不能为空");
                }

                foreach (var jObject in data)
                {
                    // Elements with no array under "v" are passed through untouched.
                    JArray v = (jObject as JObject).SelectToken("v") as JArray;
                    if (v != null)
                    {
                        foreach (var item in v)
                        {
                            // ItemID is read before the owner check so that the same value feeds
                            // all the ids below.
                            string itemId = item.SelectToken("ItemID").Value<string>();
                            item.SetChildValue("TTID", logger.TTID, true);
                            var owner = item.SelectToken("OwnerID");
                            if (owner != null)
                            {
                                string ownerId = owner.Value<string>();
                                // For example, TTID "T1", OwnerID "O9" and ItemID "A100" give
                                // OwnerGID "T1.O9" and an ItemGID and PackGID of
                                // "T1.PUBLIC.O9.A100". PackID and PackName both become "A100".
                                item.SetChildValue("OwnerGID", $"{logger.TTID}.{ownerId}", true);
                                item.SetChildValue("ItemGID", $"{logger.TTID}.PUBLIC.{ownerId}.{itemId}", true);
                                item.SetChildValue("PackGID", $"{logger.TTID}.PUBLIC.{ownerId}.{itemId}", true);
                                item.SetChildValue("PackID", itemId, true);
                                item.SetChildValue("PackName", itemId, true);
                            }
                        }
                    }
                }

                return ApiResultDto<List<object>>.CreateSuccessResult(data);
            }
            catch (Exception e)
            {
                logger.Error(e, "执行ItemExChangeOtherData时发生错误");
                return ApiResultDto<List<object>>.CreateFailResult(e);
            }
            finally
            {
                logger.Info("结束执行ItemExChangeOtherData");
            }
        }
    }
}
