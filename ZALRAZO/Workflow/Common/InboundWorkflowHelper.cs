/*
 * Turns the XML configuration of an inbound workflow into the model objects the workflow runs on:
 * middleware stage settings for HTTP and file flows, and field mappings for XML/JSON, text and EDI
 * payloads. The two middleware builders read one child element per stage and pass it to
 * GetInboundMiddlewareClassValue to get a full class name. They then fill each stage that is still
 * unset from a caller-supplied default set. The three mapping loaders share one shape: read the
 * Mapping element's children into DicChild, check each Relationship entry against DicChild, then
 * collect the Return values, handing per-field parsing to their own item reader. The class has no
 * fields, so calls share no state and can be made in any order.
 */
using ZALRAZO.Common;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound;
using ZALRAZO.Models.Inbound.File;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ZALRAZO.Workflow.Common
{
    /// <summary>
    /// All members are static and the class declares no fields. The internal methods are the entry
    /// points, and the private readers exist only to serve them: GetFieldMappingDto for both
    /// builders, and one item reader per mapping loader, with GetXY used by the EDI reader.
    /// </summary>
    public  static class InboundWorkflowHelper
    {
        /// <summary>
        /// Normalises the Class value of a middleware node to a full type name. "Middleware.X"
        /// becomes "ZALRAZO.Middleware.X", "Inbound.X" becomes "ZALRAZO.Middleware.Inbound.X", and
        /// names already starting with "ZALRAZO." or with any other prefix are returned as written.
        /// A null node or a missing Class gives an empty string, which every caller treats as
        /// "stage not configured".
        /// </summary>
        internal static string GetInboundMiddlewareClassValue(XmlNode node)
        {
            // Callers pass the result of SelectSingleNodeEx straight in, so an absent stage
            // element can arrive here. Mapping null to an empty string lets each caller's
            // IsNotEmptyTrim check skip the stage without a separate null test.
            if (node == null)
                return string.Empty;
            string classStr = node.GetChildNodeOrAttrValue("Class");
            if (classStr == null) return string.Empty;
            // The "ZALRAZO." test must stay first, so a fully qualified name is never prefixed
            // twice.
            if (classStr.StartsWith("ZALRAZO.")) return classStr;
            // The prefix tests are case-sensitive and use the default string comparison. A
            // lower-case "middleware.Check" therefore matches no branch and is returned unchanged
            // as "middleware.Check".
            if (classStr.StartsWith("Middleware."))
            {
                // Example: "Middleware.Inbound.Http.Check" becomes
                // "ZALRAZO.Middleware.Inbound.Http.Check".
                return $"ZALRAZO.{classStr}";
            }
            else if (classStr.StartsWith("Inbound."))
            {
                // Example: "Inbound.Http.Check" becomes "ZALRAZO.Middleware.Inbound.Http.Check",
                // the same name the "Middleware." form above yields, so either short form may be
                // used in the configuration.
                return $"ZALRAZO.Middleware.{classStr}";
            }
            // Any other name, such as "Custom.Check", passes unchanged. An empty Class string also
            // reaches this line and comes back empty, so callers still read it as not configured.
            return classStr;
        }

        /// <summary>
        /// Resolves a DTO type from the element name of the node. With the default namespace, a
        /// node named "Order" is looked up as "ZALRAZO.Dto.Order". Returns null for a null node or
        /// a blank element name.
        /// </summary>
        internal static Type GetInboundDtoType(XmlNode node,string nameSpace = "ZALRAZO.Dto")
        {
            if (node == null || node.Name.IsEmptyTrim()) return null;
            string name = node.Name;
            // A namespace argument starting with neither "ZALRAZO." nor "Dto." is discarded and
            // rebuilt from the node name.
            if (!nameSpace.StartsWith("ZALRAZO.", StringComparison.OrdinalIgnoreCase)&&!nameSpace.StartsWith("Dto.", StringComparison.OrdinalIgnoreCase)) 
            {
                // Example: nameSpace "Other" with a node named "Order" sets nameSpace to
                // "ZALRAZO.Dto.Order", so the full name looked up becomes
                // "ZALRAZO.Dto.Order.Order". The two prefix tests above ignore case, unlike the
                // element-name test below.
                nameSpace = $"ZALRAZO.Dto.{name}";
            }
            else if (name.StartsWith("Dto."))
            {
                // Reached only when nameSpace passed the prefix test and the element name itself
                // starts with "Dto." under a case-sensitive comparison. The node name then
                // replaces the namespace, so a node named "Dto.Order" is looked up as
                // "ZALRAZO.Dto.Order.Dto.Order".
                nameSpace = $"ZALRAZO.{name}";
            }
            // The namespace and element name are joined with a dot. The first argument is the same
            // fixed string on every call, and whatever RuntimeHelper.GetType returns, including a
            // not-found result, goes straight back to the caller.
            return RuntimeHelper.GetType("ZALRAZO.Dto", $"{nameSpace}.{name}");
        }

        /// <summary>
        /// 读取http模型的中间件配置
        /// </summary>
        /// <param name="nodeParent"></param>
        /// <param name="defaultMiddlewareDto"></param>
        /// <returns></returns>
        internal static InboundHttpMiddlewareDto GetInboundHttpMiddlewareDto(XmlNode nodeParent, InboundHttpMiddlewareDto defaultMiddlewareDto = null)
        {
            // Each stage is read from its own child element. A stage stays null when its Class
            // resolves to empty, so the fallback block at the end can fill it from the defaults.
            InboundHttpMiddlewareDto middleware = new InboundHttpMiddlewareDto();
            // Only the Class of ValidateMiddleware is read. Any other settings on that element are
            // ignored by this builder.
            string validateClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("ValidateMiddleware"));
            if (validateClass.IsNotEmptyTrim())
            {
                middleware.ValidateDto = new HttpValidateMiddlewareDto
                {
                    Class = validateClass
                };
            }
            // The decrypt stage is kept only when its Class resolves to a value. Its parameter
            // names and key are read only in that case, so a node without a Class leaves the stage
            // to the defaults.
            XmlNode nodeDecrypt = nodeParent.SelectSingleNodeEx("DecryptMiddleware");
            if (nodeDecrypt != null)
            {
                // The decrypt DTO is created before its Class is known. When the Class turns out
                // blank, the object is simply dropped and DecryptDto stays null for the fallback
                // below.
                HttpDecryptMiddlewareDto decryptDto = new HttpDecryptMiddlewareDto();
                string decryptClass = GetInboundMiddlewareClassValue(nodeDecrypt);
                if (decryptClass.IsNotEmptyTrim())
                {
                    decryptDto.Class = decryptClass;
                    // The four decrypt settings are copied exactly as GetChildNodeOrAttrValue
                    // returns them, without trimming or checks. A setting missing from the element
                    // keeps that helper's missing-value result.
                    decryptDto.SignParamName = nodeDecrypt.GetChildNodeOrAttrValue("SignParamName");
                    decryptDto.PrivateKey = nodeDecrypt.GetChildNodeOrAttrValue("PrivateKey");
                    decryptDto.VersionParamName = nodeDecrypt.GetChildNodeOrAttrValue("VersionParamName");
                    decryptDto.RequestTimeParamName = nodeDecrypt.GetChildNodeOrAttrValue("RequestTimeParamName");
                    middleware.DecryptDto = decryptDto;
                }
            }
            // The result stage follows the same rule as the validate stage: only the Class is
            // read, and a blank Class leaves ResultDto null.
            string resultClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("ResultMiddleware"));
            if (resultClass.IsNotEmptyTrim())
            {
                middleware.ResultDto = new HttpResultMiddlewareDto
                {
                    Class = resultClass
                };
            }
            // The node is kept in a variable because DataParamName is read from the same element
            // once its Class resolves.
            XmlNode nodeDtoExchange = nodeParent.SelectSingleNodeEx("DtoExchangeMiddleware");
            string classDtoExchange = GetInboundMiddlewareClassValue(nodeDtoExchange);
            if (classDtoExchange.IsNotEmptyTrim())
            {
                // DataParamName is read only inside this branch. A missing element gives an empty
                // Class and never reaches it, so nodeDtoExchange is not dereferenced when the
                // element is absent.
                middleware.DtoExchangeDto = new HttpDtoExchangeMiddlewareDto
                {
                    Class = classDtoExchange,
                    DataParamName = nodeDtoExchange.GetChildNodeOrAttrValue("DataParamName"),
                };
            }
            // The element name must be spelt "ExChangeOtherDataMiddleware" as written here, with
            // its own capitalisation, which differs from the other stage names.
            string exchangeOtherDataClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("ExChangeOtherDataMiddleware"));
            if (exchangeOtherDataClass.IsNotEmptyTrim())
            {
                middleware.ExChangeOtherDataDto = new HttpExChangeOtherDataMiddlewareDto
                {
                    Class = exchangeOtherDataClass,
                };
            }
            // The field-mapping stage can be non-null even when its Class is empty, because
            // GetFieldMappingDto builds it whenever the element exists.
            middleware.FieldMappingDto = GetFieldMappingDto(nodeParent);

            string requestOpenApiClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("RequestOpenApiMiddleware"));
            if (requestOpenApiClass.IsNotEmptyTrim())
            {
                middleware.RequestOpenApiDto = new HttpRequestOpenApiMiddlewareDto
                {
                    Class = requestOpenApiClass,
                };
            }
            // A GetTokenMiddlewareDto type exists in both the Http and the File model namespaces,
            // and both are imported. The name is therefore written in full to pick the HTTP one.
            string getTokenClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("GetTokenMiddleware"));
            if (getTokenClass.IsNotEmptyTrim())
            {
                middleware.GetTokenDto = new ZALRAZO.Models.Inbound.Http.GetTokenMiddlewareDto
                {
                    Class = getTokenClass,
                };
            }
            // Fallback to the shared defaults, one stage at a time. A stage set on this node wins,
            // and any stage that is null or reports IsNull takes the default's stage. With no
            // defaults passed, such a stage stays null.
            if (middleware.ValidateDto == null || middleware.ValidateDto.IsNull)
            {
                // Example: a node with only ValidateMiddleware Class="Inbound.V", given defaults
                // that hold a decrypt stage, yields ValidateDto "ZALRAZO.Middleware.Inbound.V"
                // from the node and DecryptDto from the defaults.
                middleware.ValidateDto = defaultMiddlewareDto?.ValidateDto;
            }
            if (middleware.DecryptDto == null || middleware.DecryptDto.IsNull)
            {
                middleware.DecryptDto = defaultMiddlewareDto?.DecryptDto;
            }
            if (middleware.DtoExchangeDto == null || middleware.DtoExchangeDto.IsNull)
            {
                middleware.DtoExchangeDto = defaultMiddlewareDto?.DtoExchangeDto;
            }
            if (middleware.ExChangeOtherDataDto == null || middleware.ExChangeOtherDataDto.IsNull)
            {
                middleware.ExChangeOtherDataDto = defaultMiddlewareDto?.ExChangeOtherDataDto;
            }
            if (middleware.ResultDto == null || middleware.ResultDto.IsNull)
            {
                middleware.ResultDto = defaultMiddlewareDto?.ResultDto;
            }
            // GetFieldMappingDto builds an object whenever the element exists, even with an empty
            // Class. Whether that object is replaced here therefore depends on its IsNull, not on
            // the null test.
            if (middleware.FieldMappingDto == null || middleware.FieldMappingDto.IsNull)
            {
                middleware.FieldMappingDto = defaultMiddlewareDto?.FieldMappingDto;
            }
            if (middleware.RequestOpenApiDto == null || middleware.RequestOpenApiDto.IsNull)
            {
                middleware.RequestOpenApiDto = defaultMiddlewareDto?.RequestOpenApiDto;
            }
            if (middleware.GetTokenDto == null || middleware.GetTokenDto.IsNull)
            {
                middleware.GetTokenDto = defaultMiddlewareDto?.GetTokenDto;
            }
            // A new InboundHttpMiddlewareDto is created on every call, even when every stage came
            // from the defaults or stayed null.
            return middleware;

        }
        /// <summary>
        /// 获取字段替换中间件
        /// </summary>
        /// <param name="nodeParent"></param>
        /// <returns></returns>
        private static InboundFieldMappingMiddlewareDto GetFieldMappingDto(XmlNode nodeParent)
        {
            // Returns null when FieldMappingMiddleware is absent. The caller's fallback then
            // supplies the default mapping stage.
            var nodeFiledMapping = nodeParent.SelectSingleNodeEx("FieldMappingMiddleware");
            if (nodeFiledMapping == null) return null;
            string fieldMappringClass = GetInboundMiddlewareClassValue(nodeFiledMapping);
            // Class may be empty here, and the object is still created. Mappings starts as an
            // empty list rather than null, so readers of the result can enumerate it without a
            // null check.
            InboundFieldMappingMiddlewareDto fieldMappingDto = new InboundFieldMappingMiddlewareDto
            {
                Class = fieldMappringClass,
                Mappings = new List<InboundFieldMappingMiddlewareDtoItem>()
            };
            // The element's own PName and Category form the first entry, ahead of any from its
            // children. For example, <FieldMappingMiddleware PName="a" Category="b"/> on its own
            // yields exactly one mapping.
            string name = nodeFiledMapping.GetAttributValue("PName");
            string category = nodeFiledMapping.GetAttributValue("Category");
            // An entry is kept when either value passes IsNotEmptyTrim. PName "a" with no Category
            // still gives an entry, with Category holding whatever was read.
            if (name.IsNotEmptyTrim() || category.IsNotEmptyTrim())
            {
                fieldMappingDto.Mappings.Add(new InboundFieldMappingMiddlewareDtoItem
                {
                    PName = name,
                    Category = category
                });
            }
            // Each child adds one more entry in document order, using the same either-value rule.
            // Entries are not merged, so two children with PName "a" give two entries.
            foreach (XmlNode item in nodeFiledMapping.ChildNodes)
            {
                string itemName = item.GetAttributValue("PName");
                string itemCategory = item.GetAttributValue("Category");
                if (itemName.IsNotEmptyTrim() || itemCategory.IsNotEmptyTrim())
                {
                    fieldMappingDto.Mappings.Add(new InboundFieldMappingMiddlewareDtoItem
                    {
                        PName = itemName,
                        Category = itemCategory
                    });
                }
            }

            return fieldMappingDto;
        }

        /// <summary>
        /// 读取文件类型的中间件
        /// </summary>
        /// <param name="nodeParent"></param>
        /// <param name="defaultMiddlewareDto"></param>
        /// <returns></returns>
        internal static InboundFileMiddlewareDto GetInboundFileMiddlewareDto(this XmlNode nodeParent, InboundFileMiddlewareDto defaultMiddlewareDto = null)
        {
            InboundFileMiddlewareDto middleware = new InboundFileMiddlewareDto();
            // The download, file-content, validate, exchange, open-API, upload and backup stages
            // carry only their Class. Any other settings on those elements are not read by this
            // builder.
            string downLoadClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("DownLoadMiddleware"));
            if (downLoadClass.IsNotEmptyTrim())
            {
                middleware.DownLoad = new DownLoadMiddlewareDto
                {
                    Class = downLoadClass
                };
            }
            string getFileContentClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("GetFileContentMiddleware"));
            if (getFileContentClass.IsNotEmptyTrim())
            {
                middleware.GetFileContent = new GetFileContentMiddlewareDto
                {
                    Class = getFileContentClass
                };
            }
            string validateFileClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("ValidateFileMiddleware"));
            if (validateFileClass.IsNotEmptyTrim())
            {
                middleware.ValidateFile = new ValidateFileMiddlewareDto
                {
                    Class = validateFileClass
                };
            }
            // Unlike the HTTP builder, this builder reads no DataParamName for the DtoExchange
            // stage of file flows. The stage keeps only its Class.
            string dtoExchangeClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("DtoExchangeMiddleware"));
            if (dtoExchangeClass.IsNotEmptyTrim())
            {
                middleware.DtoExchange = new DtoExchangeMiddlewareDto
                {
                    Class = dtoExchangeClass
                };
            }
            string exchangeOtherDataClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("ExChangeOtherDataMiddleware"));
            if (exchangeOtherDataClass.IsNotEmptyTrim())
            {
                middleware.ExChangeOtherData = new ExChangeOtherDataMiddlewareDto
                {
                    Class = exchangeOtherDataClass
                };
            }
            string requestOpenApiClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("RequestOpenApiMiddleware"));
            if (requestOpenApiClass.IsNotEmptyTrim())
            {
                middleware.RequestOpenApiDto = new RequestOpenApiMiddlewareDto
                {
                    Class = requestOpenApiClass,
                };
            }
            string uploadResultClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("UploadResultMiddleware"));
            if (uploadResultClass.IsNotEmptyTrim())
            {
                middleware.UploadResult = new UploadResultMiddlewareDto
                {
                    Class = uploadResultClass
                };
            }
            string bakFileClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("BakFileMiddleware"));
            if (bakFileClass.IsNotEmptyTrim())
            {
                middleware.BakFile = new BakFileMiddlewareDto
                {
                    Class = bakFileClass
                };
            }
            XmlNode nodeSendEmail = nodeParent.SelectSingleNodeEx("SendEmailMiddleware");

            // The e-mail settings are read only when the element has a Class. Without one, the
            // e-mail stage comes from the defaults.
            if (nodeSendEmail != null)
            {
                // The e-mail DTO is created before its Class is known. When the Class is blank,
                // the object is dropped and SendEmail stays null for the fallback below.
                SendEmailMiddlewareDto sendEmail = new SendEmailMiddlewareDto();

                string classSendEmail = GetInboundMiddlewareClassValue(nodeSendEmail);
                if (classSendEmail.IsNotEmptyTrim())
                {
                    // Email is created only on this path. A SendEmail stage taken from this node
                    // therefore always carries a non-null Email.
                    sendEmail.Email = new EmailDto();
                    sendEmail.Class = classSendEmail;
                    // Recipients may be separated by ',' or ';', so "a@x,b@y;c@z" gives three
                    // entries.
                    sendEmail.Email.SendToMail = nodeSendEmail.GetChildNodeOrAttrValue("SendToMail").Split(new char[] { ',', ';' }).ToList();
                    // FromSmtp, FromUser and FromPwd are copied exactly as read, without trimming
                    // or checks.
                    sendEmail.Email.FromSmtp = nodeSendEmail.GetChildNodeOrAttrValue("FromSmtp");
                    sendEmail.Email.FromUser = nodeSendEmail.GetChildNodeOrAttrValue("FromUser");
                    sendEmail.Email.FromPwd = nodeSendEmail.GetChildNodeOrAttrValue("FromPwd");

                    string portString = nodeSendEmail.GetChildNodeOrAttrValue("Port");
                    // A blank or non-numeric Port falls back to SMTP's 25.
                    if (portString.IsNotEmptyTrim() && int.TryParse(portString, out int port))
                    {
                        // Any value int.TryParse accepts is kept as written. "587" sets 587, and
                        // "0" or a negative number is stored too.
                        sendEmail.Email.Port = port;
                    }
                    else
                    {
                        sendEmail.Email.Port = 25;
                    }

                    sendEmail.Email.DisplayName = nodeSendEmail.GetChildNodeOrAttrValue("DisplayName");
                    // IsHtml and IsAttach default to false when the element gives no value for
                    // them.
                    sendEmail.Email.IsHtml = nodeSendEmail.GetChildNodeOrAttrBoolValue("IsHtml", false);
                    sendEmail.Email.IsAttach = nodeSendEmail.GetChildNodeOrAttrBoolValue("IsAttach", false);
                    string fileType = nodeSendEmail.GetChildNodeOrAttrValue("AttachFileType");
                    // The AttachFileType text is passed through Helper.GetFileType, and its result
                    // is stored as returned.
                    sendEmail.Email.AttachFileType = Helper.GetFileType(fileType);
                    sendEmail.Email.SubJect = nodeSendEmail.GetChildNodeOrAttrValue("SubJect");
                    sendEmail.Email.ContentTemplate = nodeSendEmail.GetChildNodeOrAttrValue("ContentTemplate");
                    sendEmail.Email.AttachLoaclDir = nodeSendEmail.GetChildNodeOrAttrValue("AttachLoaclDir");
                    // The lookup keys keep the spellings "SubJect", "AttachLoaclDir" and
                    // "AttchFileName", so the configuration must use those exact spellings for the
                    // values to be found.
                    sendEmail.Email.AttchFileName = nodeSendEmail.GetChildNodeOrAttrValue("AttchFileName");
                    middleware.SendEmail = sendEmail;
                }
            }
            // The same helper as in the HTTP builder is used here, so the field-mapping rules are
            // identical for file flows.
            middleware.FieldMappingDto = GetFieldMappingDto(nodeParent);
            string getTokenClass = GetInboundMiddlewareClassValue(nodeParent.SelectSingleNodeEx("GetTokenMiddleware"));
            if (getTokenClass.IsNotEmptyTrim())
            {
                // This is the File namespace's GetTokenMiddlewareDto, which is distinct from the
                // HTTP type of the same name.
                middleware.GetTokenDto = new ZALRAZO.Models.Inbound.File.GetTokenMiddlewareDto
                {
                    Class = getTokenClass,
                };
            }
            // The same per-stage fallback as the HTTP builder, covering the file-only stages as
            // well.
            if (middleware.DownLoad == null || middleware.DownLoad.IsNull)
            {
                middleware.DownLoad = defaultMiddlewareDto?.DownLoad;
            }
            if (middleware.GetFileContent == null || middleware.GetFileContent.IsNull)
            {
                middleware.GetFileContent = defaultMiddlewareDto?.GetFileContent;
            }
            if (middleware.ValidateFile == null || middleware.ValidateFile.IsNull)
            {
                middleware.ValidateFile = defaultMiddlewareDto?.ValidateFile;
            }
            if (middleware.DtoExchange == null || middleware.DtoExchange.IsNull)
            {
                middleware.DtoExchange = defaultMiddlewareDto?.DtoExchange;
            }
            if (middleware.ExChangeOtherData == null || middleware.ExChangeOtherData.IsNull)
            {
                middleware.ExChangeOtherData = defaultMiddlewareDto?.ExChangeOtherData;
            }
            if (middleware.RequestOpenApiDto == null || middleware.RequestOpenApiDto.IsNull)
            {
                middleware.RequestOpenApiDto = defaultMiddlewareDto?.RequestOpenApiDto;
            }
            if (middleware.UploadResult == null || middleware.UploadResult.IsNull)
            {
                middleware.UploadResult = defaultMiddlewareDto?.UploadResult;
            }
            if (middleware.SendEmail == null || middleware.SendEmail.IsNull)
            {
                middleware.SendEmail = defaultMiddlewareDto?.SendEmail;
            }
            if (middleware.BakFile == null || middleware.BakFile.IsNull)
            {
                middleware.BakFile = defaultMiddlewareDto?.BakFile;
            }
            if (middleware.FieldMappingDto == null || middleware.FieldMappingDto.IsNull)
            {
                middleware.FieldMappingDto = defaultMiddlewareDto?.FieldMappingDto;
            }
            if (middleware.GetTokenDto == null || middleware.GetTokenDto.IsNull)
            {
                middleware.GetTokenDto = defaultMiddlewareDto?.GetTokenDto;
            }
            // A new InboundFileMiddlewareDto is returned on every call. Stages that neither the
            // node nor the defaults provide stay null.
            return middleware;

        }

        /// <summary>
        /// 加载xml/json类型的映射关系
        /// </summary>
        /// <param name="rootNode"></param>
        /// <returns></returns>
        internal static InboundXmlJsonMapping LoadXmlJsonMapping(this XmlNode rootNode)
        {
            // Returns null when Mapping is absent or has no child nodes. In that case
            // Relationship, NameSpaces and Return are not read at all, so callers must handle a
            // null mapping.
            XmlNode node = rootNode.SelectSingleNodeEx("Mapping");
            if (node == null || !node.HasChildNodes) return null;
            // DicChild is created up front so the Relationship lookups below never meet a null
            // dictionary. ListRelationShip, DicTemplateNameSpace and BodyRemoveStr are assigned
            // only when their sections exist, and otherwise keep whatever the model gives them.
            InboundXmlJsonMapping mapping = new InboundXmlJsonMapping
            {
                DicChild = new Dictionary<string, InboundXmlJsonMappingDto>(),
            };
            // A RootPath given on Mapping takes precedence. Otherwise the Path of the first child
            // is used, and that Path falls back to the child's name.
            mapping.RootPath = node.GetChildNodeOrAttrValue("RootPath");
            #region 替换节点

            // Each child node of Mapping becomes one mapped node, keyed in DicChild by its element
            // name.
            foreach (XmlNode item in node.ChildNodes)
            {
                InboundXmlJsonMappingDto htempNode = new InboundXmlJsonMappingDto
                {
                    Name = item.Name,
                    Path = item.GetChildNodeOrAttrValue("Path"),
                };

                if (htempNode.Path.IsEmptyTrim())
                {
                    htempNode.Path = htempNode.Name;
                }
                // Example: with no RootPath on Mapping and a first child <Order
                // Path="Data.Order">, RootPath becomes "Data.Order". Without a Path on that child,
                // it becomes "Order". Later children also reach this test, but RootPath is no
                // longer blank by then.
                if (mapping.RootPath.IsEmptyTrim())
                {
                    mapping.RootPath = htempNode.Path;
                }
                // RootName is always the first child's name, because later children find it
                // already set.
                if (mapping.RootName.IsEmptyTrim())
                {
                    mapping.RootName = htempNode.Name;
                }
                // Each mapped node gets its own fresh field dictionary. A duplicate field name can
                // only clash within one node, never across nodes.
                htempNode.DicMappingItems = new Dictionary<string, InboundXmlJsonMappingDtoItem>();
                // A child with no sub-elements is itself the single field of its node. Otherwise
                // each sub-element is a field.
                if (!item.HasChildNodes)
                {
                    // With no child nodes, the node element itself is read as the field. For
                    // example, <Code Path="a.b"/> gives a node "Code" with a single field "Code"
                    // at path "a.b".
                    var itemNode = GetXmlJsonMappingDtoItem(item);
                    htempNode.DicMappingItems.Add(itemNode.Name, itemNode);
                }
                else
                {
                    foreach (XmlNode itemNode in item.ChildNodes)
                    {
                        var itemNodeChild = GetXmlJsonMappingDtoItem(itemNode);
                        // When two fields or nodes share a name, the one later in the document
                        // replaces the earlier one.
                        if (htempNode.DicMappingItems.ContainsKey(itemNodeChild.Name))
                        {
                            htempNode.DicMappingItems[itemNodeChild.Name] = itemNodeChild;
                        }
                        else
                        {
                            htempNode.DicMappingItems.Add(itemNodeChild.Name, itemNodeChild);
                        }
                    }
                }
                if (mapping.DicChild.ContainsKey(htempNode.Name))
                {
                    // The whole earlier node is dropped, fields included. RootName and RootPath
                    // still come from the first child, even if that child is the one replaced
                    // here.
                    mapping.DicChild[htempNode.Name] = htempNode;
                }
                else
                {
                    mapping.DicChild.Add(htempNode.Name, htempNode);
                }
            }
            #endregion
            #region 关联关系
            // Each Relationship child must name a node already present in Mapping, matched with
            // CompareEx, or loading fails with an exception. Relationship is therefore read only
            // after all mapped nodes are in DicChild.
            var nodeRelation = rootNode.SelectSingleNodeEx("Relationship");
            // The section is optional. When it is present, ListRelationShip holds one entry per
            // child, in document order.
            if (nodeRelation != null && nodeRelation.HasChildNodes)
            {
                mapping.ListRelationShip = new List<InboundMappingRelation>();
                foreach (XmlNode child in nodeRelation.ChildNodes)
                {
                    InboundMappingRelation mappingRelation = new InboundMappingRelation();
                    string childeName = child.Name;
                    // Where followed by FirstOrDefault yields a default pair with a null Value
                    // when nothing matches, and that is what the null-Value test below catches.
                    // The match is made against each node's Name, which equals its dictionary key.
                    var childkv = mapping.DicChild.Where(kv => kv.Value.Name.CompareEx(childeName))?.FirstOrDefault();
                    if (childkv == null || childkv.Value.Value == null)
                    {
                        throw new Exception($"Relationship中设置的{child.Name}节点错误");
                    }
                    // Child stores the Relationship element's own name, not the matched DicChild
                    // name. Any spelling CompareEx accepts is therefore kept exactly as written.
                    mappingRelation.Child = childeName;
                    // Keys accept both the ASCII comma and the full-width comma, so "A，B" and
                    // "A,B" both give ["A","B"].
                    mappingRelation.ChildKey = child.GetChildNodeOrAttrValue("Key")?.Split(new char[] { ',', '，' })?.ToList();
                    // Underscores are removed from Parent, so "Order_Head" is stored as
                    // "OrderHead".
                    string parent = child.GetChildNodeOrAttrValue("Parent").Replace("_", string.Empty);
                    // Parent is stored without any check against DicChild, unlike Child, which
                    // must match a mapped node.
                    mappingRelation.Parent = parent;
                    // Example: Key="Id,Line" with ParentKey="Id" gives a two-item ChildKey and a
                    // one-item ParentKey. The two lists are stored without comparing their
                    // lengths.
                    mappingRelation.ParentKey = child.GetChildNodeOrAttrValue("ParentKey")?.Split(new char[] { ',', '，' })?.ToList();
                    mapping.ListRelationShip.Add(mappingRelation);
                }
            }

            #endregion
            // NameSpaces and Relationship are looked up on rootNode, as siblings of Mapping.
            // BodyRemoveStr and Return are read from Mapping itself.
            List<XmlNode> nodeNameSpaces = rootNode.SelectSingleNodeEx("NameSpaces")?.SelectNodesEx("NameSpace");
            if (!nodeNameSpaces.IsEmpty())
            {
                mapping.DicTemplateNameSpace = new Dictionary<string, string>();
                foreach (XmlNode child in nodeNameSpaces)
                {
                    // Example: <NameSpace Prefix="ns1" Uri="..."/> stores that Uri under the key
                    // "ns1" in DicTemplateNameSpace.
                    string prefix = child.GetChildNodeOrAttrValue("Prefix");
                    string uri = child.GetChildNodeOrAttrValue("Uri");
                    // When a namespace prefix is declared twice, the later Uri wins.
                    if (mapping.DicTemplateNameSpace.ContainsKey(prefix))
                    {
                        mapping.DicTemplateNameSpace[prefix] = uri;
                    }
                    else
                    {
                        mapping.DicTemplateNameSpace.Add(prefix, uri);
                    }

                }
            }
            string bodyRemoveString = node.GetChildNodeOrAttrValue("BodyRemoveStr");
            if (bodyRemoveString.IsNotEmptyTrim())
            {
                // The separators are the same as for keys: the ASCII comma and the full-width
                // comma.
                mapping.BodyRemoveStr = bodyRemoveString.Split(new char[] { ',', '，' })?.ToList();
            }
            #region 返回值省略
            // DicReturn is always created, even when empty. Each attribute of a Return child is
            // stored under "{element}_{attribute}", and the element's own text is stored under the
            // element name. Empty values are skipped, and the first value stored for a key is
            // kept.
            mapping.DicReturn = new Dictionary<string, string>();
            // Return is found with the plain XmlNode.SelectSingleNode, so "Return" is an XPath
            // relative to Mapping and selects its first Return child element.
            var nodeReturn = node.SelectSingleNode("Return");
            if (nodeReturn != null && nodeReturn.HasChildNodes)
            {
                foreach (XmlNode child in nodeReturn.ChildNodes)
                {
                    // The guard skips any child with an empty name before its attributes or text
                    // are read.
                    if (child == null || child.Name.IsEmpty())
                    {
                        continue;
                    }
                    if (child.Attributes != null && child.Attributes.Count > 0)
                    {
                        foreach (XmlAttribute item in child.Attributes)
                        {
                            string definValue = child.GetAttributValue(item.Name);
                            if (!definValue.IsEmpty())
                            {
                                // Example: <Code Msg="ok" Type="1"/> inside Return adds the keys
                                // "Code_Msg" with "ok" and "Code_Type" with "1".
                                string key = StringExtension.FormatStr("{0}_{1}", child.Name, item.Name);
                                if (!mapping.DicReturn.ContainsKey(key))
                                {
                                    mapping.DicReturn.Add(key, definValue);
                                }
                            }
                        }
                    }
                    {
                        // This braced block is not an else. It runs for every child, so one
                        // element can contribute both attribute keys and a text key; the braces
                        // only give the second definValue its own scope.
                        string definValue = child.GetNodeValue();
                        if (!definValue.IsEmpty() && !mapping.DicReturn.ContainsKey(child.Name))
                        {
                            mapping.DicReturn.Add(child.Name, definValue);
                        }
                    }
                }
            }
            #endregion
            // DicReturn is never null in the result, while the optional sections may have been
            // left unset.
            return mapping;
        }

        /// <summary>
        /// Reads one XML/JSON field. A blank Path falls back to the element name, and every flag
        /// defaults to false.
        /// </summary>
        private static InboundXmlJsonMappingDtoItem GetXmlJsonMappingDtoItem(XmlNode nodeItem)
        {
            // Each setting may be omitted. The text settings keep whatever the lookup returns for
            // a missing value, and the five flags fall back to false.
            InboundXmlJsonMappingDtoItem mappingItem = new InboundXmlJsonMappingDtoItem
            {
                Name = nodeItem.Name,
                Path = nodeItem.GetChildNodeOrAttrValue("Path"),
                DefaultValue = nodeItem.GetChildNodeOrAttrValue("DefaultValue"),
                Attribute = nodeItem.GetChildNodeOrAttrValue("Attribute"),
                TimeFormat = nodeItem.GetChildNodeOrAttrValue("TimeFormat"),
                IsNotNull = nodeItem.GetChildNodeOrAttrBoolValue("IsNotNull", false),
                IsGetOutStr = nodeItem.GetChildNodeOrAttrBoolValue("IsGetOutStr", false),
                IsConvertYN = nodeItem.GetChildNodeOrAttrBoolValue("IsConvertYN", false),
                IsDateNow = nodeItem.GetChildNodeOrAttrBoolValue("IsDateNow", false),
                IsTemp = nodeItem.GetChildNodeOrAttrBoolValue("IsTemp", false),
            };
            if (mappingItem.Path.IsEmptyTrim())
            {
                // Example: <Qty/> with no Path setting reads from path "Qty".
                mappingItem.Path = mappingItem.Name;
            }
            return mappingItem;
        }

        /// <summary>
        /// 加载txt类型的映射关系
        /// </summary>
        /// <param name="rootNode"></param>
        /// <returns></returns>
        internal static InboundTxtMapping LoadTxtMapping(this XmlNode rootNode)
        {
            XmlNode node = rootNode.SelectSingleNodeEx("Mapping");
            // As in the XML/JSON loader, a missing or empty Mapping returns null before anything
            // else is read.
            if (node == null || !node.HasChildNodes) return null;
            // Unlike the XML/JSON loader, this loader keeps no RootPath and reads no NameSpaces.
            // Only the first child's name is recorded, as RootName.
            InboundTxtMapping mapping = new InboundTxtMapping
            {
                DicChild = new Dictionary<string, InboundTxtMappingDto>(),
            };
            #region 替换节点

            foreach (XmlNode item in node.ChildNodes)
            {
                InboundTxtMappingDto htempNode = new InboundTxtMappingDto
                {
                    Name = item.Name,
                };
                htempNode.DicMappingItems = new Dictionary<string, InboundTxtMappingDtoItem>();
                if (mapping.RootName.IsEmptyTrim())
                {
                    mapping.RootName = htempNode.Name;
                }
                // A child with no child nodes becomes a node with one field named after itself,
                // the same way the XML/JSON loader handles it.
                if (!item.HasChildNodes)
                {
                    var itemNode = GetTxtMappingDtoItem(item);
                    htempNode.DicMappingItems.Add(itemNode.Name, itemNode);
                }
                else
                {
                    foreach (XmlNode itemNode in item.ChildNodes)
                    {
                        var itemNodeChild = GetTxtMappingDtoItem(itemNode);
                        if (htempNode.DicMappingItems.ContainsKey(itemNodeChild.Name))
                        {
                            htempNode.DicMappingItems[itemNodeChild.Name] = itemNodeChild;
                        }
                        else
                        {
                            htempNode.DicMappingItems.Add(itemNodeChild.Name, itemNodeChild);
                        }
                    }
                }
                if (mapping.DicChild.ContainsKey(htempNode.Name))
                {
                    // A repeated node name replaces the earlier node completely, while RootName
                    // keeps the first child's name.
                    mapping.DicChild[htempNode.Name] = htempNode;
                }
                else
                {
                    mapping.DicChild.Add(htempNode.Name, htempNode);
                }
            }
            #endregion
            #region 关联关系
            // Relationship follows the same rules as in the XML/JSON loader. A child that names no
            // mapped node stops loading with an exception, and Key and ParentKey are split on
            // either comma.
            var nodeRelation = rootNode.SelectSingleNodeEx("Relationship");
            if (nodeRelation != null && nodeRelation.HasChildNodes)
            {
                mapping.ListRelationShip = new List<InboundMappingRelation>();
                foreach (XmlNode child in nodeRelation.ChildNodes)
                {
                    InboundMappingRelation mappingRelation = new InboundMappingRelation();
                    string childeName = child.Name;
                    var childkv = mapping.DicChild.Where(kv => kv.Value.Name.CompareEx(childeName))?.FirstOrDefault();
                    if (childkv == null || childkv.Value.Value == null)
                    {
                        throw new Exception($"Relationship中设置的{child.Name}节点错误");
                    }
                    mappingRelation.Child = childeName;
                    mappingRelation.ChildKey = child.GetChildNodeOrAttrValue("Key")?.Split(new char[] { ',', '，' })?.ToList();
                    string parent = child.GetChildNodeOrAttrValue("Parent").Replace("_", string.Empty);
                    mappingRelation.Parent = parent;
                    mappingRelation.ParentKey = child.GetChildNodeOrAttrValue("ParentKey")?.Split(new char[] { ',', '，' })?.ToList();
                    mapping.ListRelationShip.Add(mappingRelation);
                }
            }

            #endregion
            // BodyRemoveStr is read from Mapping itself and split on the ASCII comma or the
            // full-width comma.
            string bodyRemoveString = node.GetChildNodeOrAttrValue("BodyRemoveStr");
            if (bodyRemoveString.IsNotEmptyTrim())
            {
                mapping.BodyRemoveStr = bodyRemoveString.Split(new char[] { ',', '，' })?.ToList();
            }
            #region 返回值省略
            // DicReturn is always created. Attribute values are stored under
            // "{element}_{attribute}" and text under the element name, and the first value stored
            // for a key wins.
            mapping.DicReturn = new Dictionary<string, string>();
            var nodeReturn = node.SelectSingleNode("Return");
            if (nodeReturn != null && nodeReturn.HasChildNodes)
            {
                foreach (XmlNode child in nodeReturn.ChildNodes)
                {
                    if (child == null || child.Name.IsEmpty())
                    {
                        continue;
                    }
                    if (child.Attributes != null && child.Attributes.Count > 0)
                    {
                        foreach (XmlAttribute item in child.Attributes)
                        {
                            string definValue = child.GetAttributValue(item.Name);
                            if (!definValue.IsEmpty())
                            {
                                string key = StringExtension.FormatStr("{0}_{1}", child.Name, item.Name);
                                if (!mapping.DicReturn.ContainsKey(key))
                                {
                                    mapping.DicReturn.Add(key, definValue);
                                }
                            }
                        }
                    }
                    {
                        // This block runs for every Return child, whether or not it had
                        // attributes.
                        string definValue = child.GetNodeValue();
                        if (!definValue.IsEmpty() && !mapping.DicReturn.ContainsKey(child.Name))
                        {
                            mapping.DicReturn.Add(child.Name, definValue);
                        }
                    }
                }
            }
            #endregion
            return mapping;
        }

        /// <summary>
        /// Reads one text field from its StartIndex, Length and fill settings, plus the same flags
        /// as the other readers. It reads no Path, Attribute or IsGetOutStr.
        /// </summary>
        private static InboundTxtMappingDtoItem GetTxtMappingDtoItem(XmlNode nodeItem)
        {
            InboundTxtMappingDtoItem mappingItem = new InboundTxtMappingDtoItem
            {
                Name = nodeItem.Name,
                DefaultValue = nodeItem.GetChildNodeOrAttrValue("DefaultValue")
            };
            // StartIndex and Length are set only when they parse as integers. Otherwise the item
            // keeps its own initial values.
            if (int.TryParse(nodeItem.GetChildNodeOrAttrValue("StartIndex"), out int startValue))
            {
                // Example: StartIndex="10" with Length="5" sets 10 and 5. StartIndex="ten" fails
                // to parse and leaves the item's initial StartIndex untouched.
                mappingItem.StartIndex = startValue;
            }
            if (int.TryParse(nodeItem.GetChildNodeOrAttrValue("Length"), out int length))
            {
                mappingItem.Length = length;
            }
            
            mappingItem.TimeFormat = nodeItem.GetChildNodeOrAttrValue("TimeFormat");
            mappingItem.IsNotNull = nodeItem.GetChildNodeOrAttrBoolValue("IsNotNull", false);
            mappingItem.IsConvertYN = nodeItem.GetChildNodeOrAttrBoolValue("IsConvertYN", false);
            mappingItem.IsDateNow = nodeItem.GetChildNodeOrAttrBoolValue("IsDateNow", false);
            mappingItem.IsTemp = nodeItem.GetChildNodeOrAttrBoolValue("IsTemp", false);
            string strChar = nodeItem.GetChildNodeOrAttrValue("FillChar");
            // Only the first character of FillChar is used, so "0#" pads with '0'.
            if (strChar.IsNotEmptyTrim())
            {
                mappingItem.FillChar = strChar.First();
            }
            // FillOnAfter defaults to false when absent. It is read even when no FillChar was
            // given.
            mappingItem.FillOnAfter = nodeItem.GetChildNodeOrAttrBoolValue("FillOnAfter", false);
            return mappingItem;
        }

        /// <summary>
        /// 加载Edi类型的映射关系
        /// </summary>
        /// <param name="rootNode"></param>
        /// <returns></returns>
        internal static InboundEdiMapping LoadEdiMapping(this XmlNode rootNode)
        {
            XmlNode node = rootNode.SelectSingleNodeEx("Mapping");
            // A missing or empty Mapping returns null before RowSplitTag is checked, so the
            // exception below fires only for a Mapping that has children.
            if (node == null || !node.HasChildNodes) return null;
            InboundEdiMapping mapping = new InboundEdiMapping
            {
                DicChild = new Dictionary<string, InboundEdiMappingDto>(),
            };
            // RowSplitTag is read from an attribute only, not a child element. Unless it converts
            // to a SegmentEnum value, loading stops with an exception before any node is read.
            SegmentEnum? rowSplitTag = node.GetAttributValue("RowSplitTag").ToEnum<SegmentEnum>();
            if (!rowSplitTag.HasValue)
            {
                throw new Exception("RowSplitTag的值不是合法的EDI节点.");
            }
            mapping.RowSplitTag = rowSplitTag.Value;
            // HeadDetailSplitTag is also read from an attribute only. When it is blank,
            // HeadDetailSplitTag keeps the model's initial value.
            string strHDSplit = node.GetAttributValue("HeadDetailSplitTag");
            // HeadDetailSplitTag is optional, but when it is given it must also be a valid
            // SegmentEnum value.
            if (strHDSplit.IsNotEmptyTrim())
            {
                SegmentEnum? hdSplitTag = strHDSplit.ToEnum<SegmentEnum>();
                if (!hdSplitTag.HasValue)
                {
                    throw new Exception("HeadDetailSplitTag的值不是合法的EDI节点.");
                }
                mapping.HeadDetailSplitTag = hdSplitTag.Value;
            }
            #region 替换节点

            foreach (XmlNode item in node.ChildNodes)
            {
                InboundEdiMappingDto htempNode = new InboundEdiMappingDto
                {
                    Name = item.Name,
                };
                htempNode.DicMappingItems = new Dictionary<string, InboundEdiMappingDtoItem>();
                // RootName is the first child's name, as in the other loaders.
                if (mapping.RootName.IsEmptyTrim())
                {
                    mapping.RootName = htempNode.Name;
                }
                if (!item.HasChildNodes)
                {
                    var itemNode = GetEdiMappingDtoItem(item);
                    htempNode.DicMappingItems.Add(itemNode.Name, itemNode);
                }
                else
                {
                    foreach (XmlNode itemNode in item.ChildNodes)
                    {
                        var itemNodeChild = GetEdiMappingDtoItem(itemNode);
                        if (htempNode.DicMappingItems.ContainsKey(itemNodeChild.Name))
                        {
                            htempNode.DicMappingItems[itemNodeChild.Name] = itemNodeChild;
                        }
                        else
                        {
                            htempNode.DicMappingItems.Add(itemNodeChild.Name, itemNodeChild);
                        }
                    }
                }
                // A repeated node name replaces the earlier node along with all its fields.
                if (mapping.DicChild.ContainsKey(htempNode.Name))
                {
                    mapping.DicChild[htempNode.Name] = htempNode;
                }
                else
                {
                    mapping.DicChild.Add(htempNode.Name, htempNode);
                }
            }
            #endregion
            #region 关联关系
            // A Relationship child naming no mapped node stops loading with an exception. Parent
            // is stored without being checked against DicChild.
            var nodeRelation = rootNode.SelectSingleNodeEx("Relationship");
            if (nodeRelation != null && nodeRelation.HasChildNodes)
            {
                mapping.ListRelationShip = new List<InboundMappingRelation>();
                foreach (XmlNode child in nodeRelation.ChildNodes)
                {
                    InboundMappingRelation mappingRelation = new InboundMappingRelation();
                    string childeName = child.Name;
                    var childkv = mapping.DicChild.Where(kv => kv.Value.Name.CompareEx(childeName))?.FirstOrDefault();
                    if (childkv == null || childkv.Value.Value == null)
                    {
                        throw new Exception($"Relationship中设置的{child.Name}节点错误");
                    }
                    mappingRelation.Child = childeName;
                    mappingRelation.ChildKey = child.GetChildNodeOrAttrValue("Key")?.Split(new char[] { ',', '，' })?.ToList();
                    string parent = child.GetChildNodeOrAttrValue("Parent").Replace("_", string.Empty);
                    mappingRelation.Parent = parent;
                    mappingRelation.ParentKey = child.GetChildNodeOrAttrValue("ParentKey")?.Split(new char[] { ',', '，' })?.ToList();
                    mapping.ListRelationShip.Add(mappingRelation);
                }
            }
            #endregion
            #region 返回值省略
            // The EDI loader reads no BodyRemoveStr and no NameSpaces. Return is collected with
            // the same key rules as the other loaders.
            mapping.DicReturn = new Dictionary<string, string>();
            var nodeReturn = node.SelectSingleNode("Return");
            if (nodeReturn != null && nodeReturn.HasChildNodes)
            {
                foreach (XmlNode child in nodeReturn.ChildNodes)
                {
                    if (child == null || child.Name.IsEmpty())
                    {
                        continue;
                    }
                    if (child.Attributes != null && child.Attributes.Count > 0)
                    {
                        foreach (XmlAttribute item in child.Attributes)
                        {
                            string definValue = child.GetAttributValue(item.Name);
                            if (!definValue.IsEmpty())
                            {
                                string key = StringExtension.FormatStr("{0}_{1}", child.Name, item.Name);
                                if (!mapping.DicReturn.ContainsKey(key))
                                {
                                    mapping.DicReturn.Add(key, definValue);
                                }
                            }
                        }
                    }
                    {
                        // This block runs for every child, so both attribute keys and a text key
                        // can come from one element.
                        string definValue = child.GetNodeValue();
                        if (!definValue.IsEmpty() && !mapping.DicReturn.ContainsKey(child.Name))
                        {
                            mapping.DicReturn.Add(child.Name, definValue);
                        }
                    }
                }
            }
            #endregion
            return mapping;
        }
        /// <summary>
        /// Reads one EDI field: its segment type, its type and value positions, a type filter, and
        /// the same length, padding and flag settings as the text reader, plus IsGetAllRow and
        /// IsGetAllDetail.
        /// </summary>
        private static InboundEdiMappingDtoItem GetEdiMappingDtoItem(XmlNode nodeItem)
        {
            InboundEdiMappingDtoItem mappingItem = new InboundEdiMappingDtoItem
            {
                Name = nodeItem.Name,
                DefaultValue = nodeItem.GetChildNodeOrAttrValue("DefaultValue"),
                Node = nodeItem.GetChildNodeOrAttrValue("Node"),
            };
            // Node is optional. When it is present and not a SegmentEnum value, the load fails
            // with the field name in the message.
            if (mappingItem.Node.IsNotEmptyTrim())
            {
                // The conversion depends only on ToEnum. Any text it cannot map fails here, with
                // both the field name and the Node text in the message.
                SegmentEnum? nodeType = mappingItem.Node.ToEnum<SegmentEnum>();
                if (!nodeType.HasValue)
                {
                    throw new Exception($"{mappingItem.Name}的Node的值{mappingItem.Node}不是合法的EDI节点.");
                }
                mappingItem.SegmentType = nodeType.Value;
            }
            // TypIndex defaults to (1,0) and ValueIndex to (0,0). See GetXY for how the strings
            // are parsed.
            var typeIndexXY = GetXY(nodeItem.GetChildNodeOrAttrValue("TypIndex"), 1);
            mappingItem.TypIndexX = typeIndexXY.X;
            mappingItem.TypIndexY = typeIndexXY.Y;
            // Example: ValueIndex="4" gives X 4 and Y 0. An absent ValueIndex gives X 0 and Y 0.
            var valueIndexXY = GetXY(nodeItem.GetChildNodeOrAttrValue("ValueIndex"), 0);
            mappingItem.ValueIndexX = valueIndexXY.X;
            mappingItem.ValueIndexY = valueIndexXY.Y;
            mappingItem.TypeFilter = nodeItem.GetChildNodeOrAttrValue("TypeFilter");
            // Length is set only when it parses as an integer. Otherwise the item keeps its
            // initial Length.
            if (int.TryParse(nodeItem.GetChildNodeOrAttrValue("Length"), out int length))
            {
                mappingItem.Length = length;
            }
         
            mappingItem.TimeFormat = nodeItem.GetChildNodeOrAttrValue("TimeFormat");
            mappingItem.IsNotNull = nodeItem.GetChildNodeOrAttrBoolValue("IsNotNull", false);
            mappingItem.IsConvertYN = nodeItem.GetChildNodeOrAttrBoolValue("IsConvertYN", false);
            mappingItem.IsDateNow = nodeItem.GetChildNodeOrAttrBoolValue("IsDateNow", false);
            mappingItem.IsTemp = nodeItem.GetChildNodeOrAttrBoolValue("IsTemp", false);
            string strChar = nodeItem.GetChildNodeOrAttrValue("FillChar");
            if (strChar.IsNotEmptyTrim())
            {
                // Only the first character of FillChar is stored.
                mappingItem.FillChar = strChar.First();
            }
            mappingItem.FillOnAfter = nodeItem.GetChildNodeOrAttrBoolValue("FillOnAfter", false);
            // IsGetAllRow and IsGetAllDetail default to false when absent.
            mappingItem.IsGetAllRow = nodeItem.GetChildNodeOrAttrBoolValue("IsGetAllRow", false);
            mappingItem.IsGetAllDetail = nodeItem.GetChildNodeOrAttrBoolValue("IsGetAllDetail", false);
            return mappingItem;
        }


        /// <summary>
        /// 读取x,y样式的参数
        /// </summary>
        /// <param name="strIndex">字符串参数</param>
        /// <param name="defaultX">默认的x</param>
        /// <param name="defaultY">默认的y</param>
        /// <returns></returns>
        private static (int X, int Y) GetXY(string strIndex, int defaultX = 0, int defaultY = 0)
        {
            (int X, int Y) defaultXY = (defaultX, defaultY);
            // A blank string returns both defaults unchanged.
            if (strIndex.IsEmptyTrim())
                return defaultXY;
            if (strIndex.Contains(','))
            {
                // Only text containing a comma is split. For example, "3,2" gives X 3 and Y 2.
                var xyStrArr = strIndex.SplitEx(new char[] { ',' });
                if (xyStrArr.Count < 1)
                {
                    // Reached when SplitEx yields no entries. Both defaults are then kept.
                    return defaultXY;
                }
                if (int.TryParse(xyStrArr[0], out int x))
                {
                    // An unparsable first part keeps defaultX. For example, "x,5" with defaultX 1
                    // gives X 1 and Y 5.
                    defaultXY.X = x;
                }
                if (xyStrArr.Count > 1 && int.TryParse(xyStrArr[1], out int y))
                {
                    // A missing or unparsable second part keeps defaultY. For example, "3," gives
                    // X 3 and Y equal to defaultY.
                    defaultXY.Y = y;
                }
                return defaultXY;
            }
            else if (int.TryParse(strIndex, out int x))
            {
                // A bare number sets X and always returns Y as 0, not defaultY. Both shown callers
                // leave defaultY at 0, so "4" gives X 4 and Y 0 either way.
                return (x, 0);
            }
            // Text with no comma that is not a number, such as "abc", returns both defaults.
            return defaultXY;
        }

        /// <summary>
        /// Builds the web service reply through the result middleware, converts it to the string
        /// form, and logs its XML form at Info level before returning it.
        /// </summary>
        internal static ApiResultDtoStr GetSoapRetrunResult<T>(this IResultMiddleware resultMiddleware, InboundHttpRequest request, InboundHttpConfig config,ApiResultDto<T> openApiResult, List<object> data,LoggerEx logger,string method)
        {
            // The typed result from ToResult is converted to its string form first. The XML
            // written to the log is therefore built from the same object the caller receives.
            var result = resultMiddleware.ToResult(request, data,config,openApiResult,logger,method).ToApiResultDtoStr();
            logger.Info("接口返回值是:" + result.ToXmlStrEx());
            return result;
        }

    }
}
