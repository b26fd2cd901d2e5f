/*
 * Loads the inbound configuration of every tenant into two shared in-memory dictionaries and one
 * Redis entry per tenant. For each tenant directory it first parses Mapping.xml into named lookup
 * tables and writes them to Redis. It then reads InboundSetting.xml twice: once for HTTP API
 * groups and once for file-download API groups. Each Api entry becomes its own config object,
 * cloned from its group's settings, with its mapping XML and DTO JSON text read in, and is stored
 * under its CacheId in the "Inbound.Http" or "Inbound.File" cache dictionary. Errors are logged at
 * tenant, group and file level so that one bad entry does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models.Inbound.File;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Models.MsgRobot;
using ZALRAZO.Workflow.Common;
using ZALRAZO.Workflow.Inbound.File;
using ZALRAZO.Workflow.Inbound.Http;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
namespace ZALRAZO.Workflow.Inbound {

/// <summary>
/// Inbound的相关配置
/// </summary>
public  class InboundConfigHelper
{
    /// <summary>
    /// 异步加载配置
    /// </summary>
    /// <param name="logger"></param>
    public async void LoadConfigAsync(LoggerEx logger)
    {
        // The work runs on the thread pool, and because the method is async void the caller cannot
        // await it or see its exceptions; every failure is caught and logged inside.
        await Task.Run(() =>
        {
            try
            {
                logger.Info("检测到配置文件(Inbound)更新,重新加载配置!");
                // Each entry is a tenant directory path. An empty list throws at once, so the
                // catch below logs it and nothing is loaded.
                List<string> ttidConfigList = FileHelper.GetTTIDCofnig();
                logger.Info("加载配置文件(Inbound)开始.");
                if (ttidConfigList.IsEmpty())
                {
                    throw new Exception("请检查配置文件夹不能为空配置!");
                }
                foreach (var item in ttidConfigList)
                {
                    DirectoryInfo dir = new DirectoryInfo(item);
                    // A missing or empty tenant directory is only logged here; the loop still goes
                    // on to load this tenant.
                    if (!dir.Exists || dir.GetDirectories().IsEmpty())
                    {
                        logger.Error("租户" + dir.Name + "的配置文件夹内不能为空!");
                    }
                    // The directory's own name is the tenant id, so a path ending in "T01" loads
                    // tenant "T01".
                    var ttid = dir.Name;
                    // Mapping.xml is read before InboundSetting.xml is checked, so a tenant with
                    // mapping tables but no inbound settings still gets its tables written to
                    // Redis.
                    string configPath = FileHelper.CombineRuntimePath(item, "Inbound");
                    //加载Mapping映射文件
                    LoadFieldMappingConfig(ttid, configPath, logger);
                    string settingPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(configPath, "InboundSetting.xml"));
                    // A missing settings file skips both the HTTP and the File loading for this
                    // tenant only; the loop moves on to the next tenant.
                    if (!System.IO.File.Exists(settingPath))
                    {
                        logger.Info("配置文件" + settingPath + "不存在,跳过!");
                        continue;//跳过Inbound-Http——outbound-file的配置等等
                    }
                    //加载Http配置
                    LoadHttpConfig(ttid, settingPath, configPath, logger);

                    //加载File配置
                    LoadFileConfig(ttid, settingPath, configPath, logger);
                }
                // The three loaders catch their own errors, so only an exception thrown in this
                // loop itself, such as one from a FileHelper call, stops the remaining tenants.
                logger.Info("加载配置文件(Inbound)结束.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "加载配置文件(Inbound)失败.");
            }
        });
    }





    /// <summary>
    /// Builds one InboundHttpConfigImpl for each Api under each HttpApiGroup in the settings file
    /// and stores it in the shared "Inbound.Http" dictionary. Group-level values such as the api
    /// key, parameter names, log switch and middleware are set once on a template, and each Api
    /// gets its own clone of that template.
    /// </summary>
    private void LoadHttpConfig(string ttid, string settingPath, string basePath, LoggerEx logger)
    {
        try
        {
            Dictionary<string, InboundHttpConfigImpl>? inboundHttpConfigImpls;
            // The dictionary held in the cache is changed in place, so entries added here,
            // including other tenants' entries, can be seen through the cache without another Set.
            // Only a missing or empty dictionary is replaced by a new one.
            if (!MemoryCacheManager.Cacher.TryGetValue("Inbound.Http", out inboundHttpConfigImpls) || inboundHttpConfigImpls.IsEmpty())
            {
                inboundHttpConfigImpls = new Dictionary<string, InboundHttpConfigImpl>();
                MemoryCacheManager.Cacher.Set("Inbound.Http", inboundHttpConfigImpls);
            }
            if(inboundHttpConfigImpls == null)
            {
                inboundHttpConfigImpls =new Dictionary<string, InboundHttpConfigImpl>();
            }

            XmlDocument xml = new XmlDocument();
            xml.LoadFromFile(settingPath);
            // The "//" path finds HttpApiSetting at any depth. If it is missing or has no
            // children, nothing is loaded for HTTP and no error is raised.
            XmlNode httpApiSetting = xml.SelectSingleNodeEx("//HttpApiSetting");
            if (httpApiSetting is null || !httpApiSetting.HasChildNodes)
            {
                logger.Info("Outbound-Http配置文件" + settingPath + "中缺少HttpApiSetting节点,跳过!");
                return;
            }
            // This key is used only by groups that have no ApiKey of their own.
            string defaultApiKey = httpApiSetting.GetChildNodeOrAttrValue("ApiKey");

            var httpApiGroupNodes = httpApiSetting.SelectNodesEx("HttpApiGroup");
            if (httpApiGroupNodes.IsEmpty())
            {
                logger.Info("配置文件" + settingPath + "中缺少HttpApiGroup节点!");
                return;
            }
            // Each group has its own try block, so a bad group is logged and the next group still
            // loads. Any Api of the failing group that was stored before the error stays in the
            // dictionary.
            foreach (var httpApiGroupNode in httpApiGroupNodes)
            {
                try
                {
                    InboundHttpConfig dto = new InboundHttpConfig();
                    dto.TTID = ttid;
                    dto.GroupName = httpApiGroupNode.GetChildNodeOrAttrValue("Name");
                    dto.ApiKey = httpApiGroupNode.GetChildNodeOrAttrValue("ApiKey");
                    // Example: a group with no ApiKey under a setting with ApiKey "abc" gets
                    // "abc"; if both are blank, the group fails.
                    if (dto.ApiKey.IsEmptyTrim())
                    {
                        dto.ApiKey = defaultApiKey;
                    }
                    if (dto.ApiKey.IsEmptyTrim())
                    {
                        throw new Exception("配置文件" + settingPath + "中ApiGroup:" + dto.GroupName + "节点,缺少ApiKey!");
                    }
                    // Blank parameter names fall back to "Method" and "ApiKey".
                    dto.MethodParamName = httpApiGroupNode.GetChildNodeOrAttrValue("MethodParamName");
                    if (dto.MethodParamName.IsEmptyTrim())
                    {
                        dto.MethodParamName = "Method";
                    }
                    dto.ApiKeyParamName = httpApiGroupNode.GetChildNodeOrAttrValue("ApiKeyParamName");
                    if (dto.ApiKeyParamName.IsEmptyTrim())
                    {
                        dto.ApiKeyParamName = "ApiKey";
                    }
                    // Api elements can be wrapped in an Apis element or sit directly under the
                    // group. The direct form is read only when the wrapped form finds none.
                    var apiNodes = httpApiGroupNode.SelectNodesEx("Apis/Api");
                    if (apiNodes.IsEmpty())
                    {
                        apiNodes = httpApiGroupNode.SelectNodesEx("Api");
                    }
                    if (apiNodes.IsEmpty())
                    {
                        throw new Exception("配置文件" + settingPath + "中ApiGroup:" + dto.GroupName + "节点,缺少Apis!");
                    }
                    // If IsCloseLog is not set, it defaults to true.
                    dto.IsCloseLog = httpApiGroupNode.GetChildNodeOrAttrBoolValue("IsCloseLog", true);

                    dto.MiddlewareDto = InboundWorkflowHelper.GetInboundHttpMiddlewareDto(httpApiGroupNode);

                    foreach (var apiNode in apiNodes)
                    {
                        if (apiNode != null)
                        {
                            // Each Api works on its own clone, so setting Method, paths and file
                            // text below does not change the group template that the later Apis
                            // are cloned from.
                            InboundHttpConfig dto1 = dto.Clone();
                            dto1.Method = apiNode.GetChildNodeOrAttrValue("Method");
                            if (dto1.Method.IsEmptyTrim())
                            {
                                throw new Exception("Apis/Api的Method不能为空");
                            }
                            var mappingXmlFileName = apiNode.GetChildNodeOrAttrValue("MappingXml");
                            if (mappingXmlFileName.IsEmptyTrim())
                            {
                                throw new Exception("Apis/Api的MappingXml的值不能为空!");
                            }
                            // The extension is added only when missing: "Order" becomes
                            // "Order.xml", while "Order.XML" stays as it is because the check
                            // ignores case.
                            if (!mappingXmlFileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            {
                                mappingXmlFileName += ".xml";
                            }
                            // The file is searched for in the tenant's Inbound folder first, then
                            // in its Mapping subfolder. It is an error only if neither location
                            // has it.
                            dto1.MppaingXmlPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, mappingXmlFileName));
                            if (!System.IO.File.Exists(dto1.MppaingXmlPath))
                            {
                                dto1.MppaingXmlPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, "Mapping", mappingXmlFileName));
                            }
                            if (!System.IO.File.Exists(dto1.MppaingXmlPath))
                            {
                                throw new Exception("Apis/Api的MappingXml的值" + dto1.MppaingXmlPath + "文件不存在");
                            }
                            dto1.MappingXmlStr = System.IO.File.ReadAllText(dto1.MppaingXmlPath);


                            // For HTTP the DTO template is optional: DtoJson is read first, then
                            // DtoJsonPath. When neither is set, the DTO fields stay as the clone
                            // left them.
                            var dtoJsonFileName = apiNode.GetChildNodeOrAttrValue("DtoJson");
                            if (dtoJsonFileName.IsEmptyTrim())
                            {
                                dtoJsonFileName = apiNode.GetChildNodeOrAttrValue("DtoJsonPath");
                            }
                            if (!dtoJsonFileName.IsEmptyTrim())
                            {
                                if (!dtoJsonFileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                                {
                                    dtoJsonFileName += ".json";
                                }
                                dto1.DtoJsonPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, dtoJsonFileName));
                                if (!System.IO.File.Exists(dto1.DtoJsonPath))
                                {
                                    dto1.DtoJsonPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, "Dto", dtoJsonFileName));
                                }
                                if (System.IO.File.Exists(dto1.DtoJsonPath))
                                {
                                    dto1.DtoJsonStr = System.IO.File.ReadAllText(dto1.DtoJsonPath);
                                    // The file must be valid JSON, or the parse throws and the
                                    // whole group fails. The stored DtoJsonStr is the text after
                                    // ClearChildValue has run, not the raw file text.
                                    var json = JToken.Parse(dto1.DtoJsonStr);
                                    json.ClearChildValue();
                                    dto1.DtoJsonStr = json.ToString();
                                }
                                else
                                {
                                    throw new Exception("Apis/Api的DtoJson的值" + dto1.DtoJsonPath + "文件不存在");
                                }
                            }
                            dto1.Remark = apiNode.GetChildNodeOrAttrValue("Remark");

                            var impl = new InboundHttpConfigImpl();
                            impl.InboundHttpConfig = dto1;
                            impl.InitMiddleware();
                            // Entries are keyed by CacheId, so a later Api with the same CacheId,
                            // whether in this tenant, a later group or a reload, replaces the
                            // earlier one instead of throwing.
                            if (inboundHttpConfigImpls.ContainsKey(impl.InboundHttpConfig.CacheId))
                            {
                                inboundHttpConfigImpls[impl.InboundHttpConfig.CacheId] = impl;
                            }
                            else
                            {
                                inboundHttpConfigImpls.Add(impl.InboundHttpConfig.CacheId, impl);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "加载配置文件(Inbound)的Http的相关配置失败.");
                }
            }
        }
        catch (Exception ex)
        {
            // This outer catch handles failures before the group loop, such as an unreadable
            // settings file. In that case none of this tenant's HTTP groups load.
            logger.Error(ex, "加载配置文件(Inbound)的Http的相关配置失败.");
        }
    }

    /// <summary>
    /// 加载Inbound的文件下载时时接口的处理方式
    /// </summary>
    /// <param name="ttid">租户id</param>
    /// <param name="settingPath">配置文件路径</param>
    /// <param name="basePath">配置文件根目录</param>
    /// <param name="logger"></param>
    private void LoadFileConfig(string ttid, string settingPath, string basePath, LoggerEx logger)
    {
        try
        {
            Dictionary<string, InboundFileConfigImpl>? inboundFileConfigImpls;
            // Same caching scheme as the HTTP loader, but with its own "Inbound.File" dictionary.
            if (!MemoryCacheManager.Cacher.TryGetValue("Inbound.File", out inboundFileConfigImpls) || inboundFileConfigImpls.IsEmpty())
            {
                inboundFileConfigImpls = new Dictionary<string, InboundFileConfigImpl>();
                MemoryCacheManager.Cacher.Set("Inbound.File", inboundFileConfigImpls);
            }
            if (inboundFileConfigImpls == null)
            {
                inboundFileConfigImpls = new Dictionary<string, InboundFileConfigImpl>();
            }

            XmlDocument xml = new XmlDocument();
            xml.LoadFromFile(settingPath);
            // Without a FileApiSetting node holding children, no file APIs are loaded for this
            // tenant, and the HTTP results are not affected.
            XmlNode fileApiSetting = xml.SelectSingleNodeEx("//FileApiSetting");
            if (fileApiSetting is null || !fileApiSetting.HasChildNodes)
            {
                logger.Info("Outbound-File配置文件" + settingPath + "中缺少FileApiSetting节点,跳过!");
                return;
            }
            string defaultApiKey = fileApiSetting.GetChildNodeOrAttrValue("ApiKey");

            var fileApiGroupNodes = fileApiSetting.SelectNodesEx("FileApiGroup");
            if (fileApiGroupNodes.IsEmpty())
            {
                logger.Info("配置文件" + settingPath + "中缺少FileApiGroup节点!");
                return;
            }

            #region 消息机器人的配置
            // RobotMsg is resolved from the outside in: a RobotMsg beside FileApiSetting, then one
            // inside FileApiSetting, which wins if both exist. A group can then override this for
            // itself further down.
            RobotMsgSetting robotMsgSetting = null;
            if (fileApiSetting.ParentNode.SelectSingleNode("RobotMsg") != null)
            {
                robotMsgSetting = WorkflowHelper.GetMsgRobotSetting(fileApiSetting.ParentNode);
            }
            if (fileApiSetting.SelectSingleNode("RobotMsg") != null)
            {
                robotMsgSetting = WorkflowHelper.GetMsgRobotSetting(fileApiSetting);
            }
            #endregion

            

            foreach (var fileApiGroupNode in fileApiGroupNodes)
            {
                try
                {
                    // Group template: tenant, name, api key with the same fallback as HTTP,
                    // middleware and download adapter are set once here and copied to each Api by
                    // Clone.
                    InboundFileConfig dto = new InboundFileConfig();
                    dto.TTID = ttid;
                    dto.GroupName = fileApiGroupNode.GetChildNodeOrAttrValue("Name");
                    dto.ApiKey = fileApiGroupNode.GetChildNodeOrAttrValue("ApiKey");
                    if (dto.ApiKey.IsEmptyTrim())
                    {
                        dto.ApiKey = defaultApiKey;
                    }
                    if (dto.ApiKey.IsEmptyTrim())
                    {
                        throw new Exception("配置文件" + settingPath + "中ApiGroup:" + dto.GroupName + "节点,缺少ApiKey!");
                    }
                    var apiNodes = fileApiGroupNode.SelectNodesEx("Apis/Api");
                    if (apiNodes.IsEmpty())
                    {
                        apiNodes = fileApiGroupNode.SelectNodesEx("Api");
                    }
                    if (apiNodes.IsEmpty())
                    {
                        throw new Exception("配置文件" + settingPath + "中ApiGroup:" + dto.GroupName + "节点,缺少Apis!");
                    }
                    // A group's own RobotMsg applies to that group only.
                    var groupRobotMsgSetting = robotMsgSetting;
                    if (fileApiGroupNode.SelectSingleNode("RobotMsg") != null)
                    {
                        groupRobotMsgSetting = WorkflowHelper.GetMsgRobotSetting(fileApiGroupNode);
                    }


                    //获取Inbound处理文件消息队列
                    //<MiddlewareSetting  IsEnableCustomMiddleware="false">
                    //    <MiddlewareQueue Name="1" TypeAndAssemblyName=""/>
                    //</MiddlewareSetting>
                    dto.MiddlewareDto = InboundWorkflowHelper.GetInboundFileMiddlewareDto(fileApiGroupNode);

                    //获取当前api组的上传下载适配器
                    var ftpConfigNode = fileApiGroupNode.SelectSingleNodeEx("DownloadAdapter");
                    // A group must have a DownloadAdapter element with at least one attribute,
                    // otherwise the group fails. Values can come from child nodes or attributes.
                    if (ftpConfigNode is null||ftpConfigNode.Attributes.Count<1)
                    {
                        throw new Exception("配置文件" + settingPath + "中ApiGroup:" + dto.GroupName + "节点,缺少DownloadAdapter!");
                    }
                    dto.UpDownloadFileAdapterDto = new UpDownloadFileAdapterDto();
                    dto.UpDownloadFileAdapterDto.Server = ftpConfigNode.GetChildNodeOrAttrValue("Server");
                    dto.UpDownloadFileAdapterDto.OssBucket = ftpConfigNode.GetChildNodeOrAttrValue("OssBucket");
                    // A missing or non-numeric Port falls back to 22 for SFTP and to 21 for every
                    // other adapter type.
                    if (int.TryParse(ftpConfigNode.GetChildNodeOrAttrValue("Port"), out int port))
                    {
                        dto.UpDownloadFileAdapterDto.Port = port;
                    }
                    else
                    {
                        // Example: Type="sftp" with no Port gives 22; Type="ftp" with Port="2121"
                        // gives 2121; a Port of "x" on an adapter with no Type gives 21.
                        dto.UpDownloadFileAdapterDto.Port = ftpConfigNode.GetAttributValue("Type").CompareEx("sftp", true) ? 22 : 21;
                    }
                    dto.UpDownloadFileAdapterDto.User = ftpConfigNode.GetChildNodeOrAttrValue("User");
                    dto.UpDownloadFileAdapterDto.Pwd = ftpConfigNode.GetChildNodeOrAttrValue("Pwd");
                    dto.UpDownloadFileAdapterDto.SecretKeyFilePath = ftpConfigNode.GetChildNodeOrAttrValue("SecretKeyFilePath");
                    // Only the AliyunOss and sftp types are recognised; any other value, or a
                    // missing Type, is treated as FTP.
                    var typeStr = ftpConfigNode.GetAttributValue("Type");
                    if (typeStr.CompareEx("AliyunOss", true) || typeStr.CompareEx("AliyunOss", true))
                    {
                        dto.UpDownloadFileAdapterDto.Type = UpDownloadFileAdapterTypeEnum.AliyunOss;
                    }
                    else if (typeStr.CompareEx("sftp", true))
                    {
                        dto.UpDownloadFileAdapterDto.Type = UpDownloadFileAdapterTypeEnum.SFTP;
                    }
                    else
                    {
                        dto.UpDownloadFileAdapterDto.Type = UpDownloadFileAdapterTypeEnum.FTP;
                    }

                    foreach (var apiNode in apiNodes)
                    {
                        if (apiNode != null)
                        {
                            // As in the HTTP loader, each Api gets its own clone, so only the
                            // group-level fields are shared.
                            InboundFileConfig dto1 = dto.Clone();
                            dto1.Method = apiNode.GetChildNodeOrAttrValue("Method");
                            if (dto1.Method.IsEmptyTrim())
                            {
                                throw new Exception("Apis/Api的Method不能为空");
                            }
                            var mappingXmlFileName = apiNode.GetChildNodeOrAttrValue("MappingXml");
                            if (mappingXmlFileName.IsEmptyTrim())
                            {
                                throw new Exception("Apis/Api的MappingXml的值不能为空!");
                            }
                            if (!mappingXmlFileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            {
                                mappingXmlFileName += ".xml";
                            }
                            dto1.MppaingXmlPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, mappingXmlFileName));
                            if (!System.IO.File.Exists(dto1.MppaingXmlPath))
                            {
                                dto1.MppaingXmlPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, "Mapping", mappingXmlFileName));
                            }
                            if (!System.IO.File.Exists(dto1.MppaingXmlPath))
                            {
                                throw new Exception("Apis/Api的MappingXml的值" + dto1.MppaingXmlPath + "文件不存在");
                            }
                            dto1.MappingXmlStr = System.IO.File.ReadAllText(dto1.MppaingXmlPath);


                            var dtoJsonFileName = apiNode.GetChildNodeOrAttrValue("DtoJson");
                            if (dtoJsonFileName.IsEmptyTrim())
                            {
                                dtoJsonFileName = apiNode.GetChildNodeOrAttrValue("DtoJsonPath");
                            }
                            // Unlike HTTP, the DTO JSON is required for file APIs: a blank name or
                            // a missing file fails the group.
                            if (dtoJsonFileName.IsEmptyTrim())
                            {
                                throw new Exception("Apis/Api的DtoJson的值不能为空!");
                            }
                            if (!dtoJsonFileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                            {
                                dtoJsonFileName += ".json";
                            }
                            dto1.DtoJsonPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, dtoJsonFileName));
                            if (!System.IO.File.Exists(dto1.DtoJsonPath))
                            {
                                dto1.DtoJsonPath = FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, "Dto", dtoJsonFileName));
                            }
                            if (!System.IO.File.Exists(dto1.DtoJsonPath))
                            {
                                throw new Exception("Apis/Api的DtoJson的值" + dto1.DtoJsonPath + "文件不存在");
                            }
                            dto1.DtoJsonStr = System.IO.File.ReadAllText(dto1.DtoJsonPath);
                            // Invalid JSON throws here, and the group-level catch logs it.
                            var json = JToken.Parse(dto1.DtoJsonStr);
                            json.ClearChildValue();
                            dto1.DtoJsonStr = json.ToString();
                            dto1.Remark = apiNode.GetChildNodeOrAttrValue("Remark");

                            // ThreadCount is read from the Api first, then from the Api's parent
                            // node. The parent is the Apis element in the wrapped form, or the
                            // group in the direct form. Example: Api ThreadCount="abc" with Apis
                            // ThreadCount="4" gives 4; if neither parses, the cloned value is
                            // kept.
                            var threadCountStr = apiNode.GetChildNodeOrAttrValue("ThreadCount");
                            if (threadCountStr.IsNotEmptyTrim() && int.TryParse(threadCountStr, out int count))
                            {
                                dto1.ThreadCount = count;
                            }
                            else
                            {
                                threadCountStr = apiNode.ParentNode.GetChildNodeOrAttrValue("ThreadCount");
                                if (threadCountStr.IsNotEmptyTrim() && int.TryParse(threadCountStr, out int count1))
                                {
                                    dto1.ThreadCount = count1;
                                }
                            }

                            var impl = new InboundFileConfigImpl();
                            impl.FileConfig = dto1;
                            impl.InitMiddleware();
                            // The resolved robot setting is applied after InitMiddleware and only
                            // fills an empty slot, so a RobotMsgSetting already on the config is
                            // kept.
                            if (impl.FileConfig.RobotMsgSetting is null && groupRobotMsgSetting is not null)
                            {
                                impl.FileConfig.RobotMsgSetting = groupRobotMsgSetting;
                            }

                            // Last writer wins per CacheId, as in the HTTP dictionary.
                            if (inboundFileConfigImpls.ContainsKey(impl.FileConfig.CacheId))
                            {
                                inboundFileConfigImpls[impl.FileConfig.CacheId] = impl;
                            }
                            else
                            {
                                inboundFileConfigImpls.Add(impl.FileConfig.CacheId, impl);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "加载配置文件(Inbound)的File的相关配置失败.");
                }
            }
        }
        catch (Exception ex)
        {
            // Reached when the settings file or its top-level nodes cannot be read; every file
            // group of this tenant is then skipped.
            logger.Error(ex, "加载配置文件(Inbound)的File的相关配置失败(跳过).");
        }
    }



    /// <summary>
    /// 转换配置
    /// </summary>
    private void LoadFieldMappingConfig(string ttid, string basePath, LoggerEx logger)
    {
        try
        {
            // Mapping.xml sits directly in the tenant's Inbound folder. Each child of its Mapping
            // node becomes one table of key/value pairs, and all tables are written to Redis as
            // one object.
            var mappingXmlPath =FileHelper.GetFileByEnv(FileHelper.CombineRuntimePath(basePath, "Mapping.xml"));
            if (System.IO.File.Exists(mappingXmlPath))
            {
                var dics = new Dictionary<string, Dictionary<string, string>>();
                XmlDocument xml = new XmlDocument();
                xml.Load(mappingXmlPath);
                if (xml is null || !xml.HasChildNodes)
                {
                    throw new Exception("映射文件" + mappingXmlPath + "没有节点或者不是合法的xml文件");
                }
                // The Mapping node is looked up from the document. If it is missing or has no
                // children, an exception is thrown, logged below, and nothing is written to Redis.
                XmlNode nodes = xml.SelectSingleNodeEx("Mapping");
                if (nodes is null)
                {
                    throw new Exception("映射文件" + mappingXmlPath + "没有找到Mapping节点");
                }
                if (!nodes.HasChildNodes)
                {
                    throw new Exception("映射文件" + mappingXmlPath + "中,Mapping节点没有子节点");
                }
                foreach (XmlNode node in nodes.ChildNodes)
                {
                    // Children with no child nodes, such as comments, text or empty elements, are
                    // skipped. A table name repeated later in the file replaces the earlier table
                    // completely.
                    if (!node.Name.IsEmptyTrim() && node.HasChildNodes)
                    {
                        var key = node.Name.Trim();
                        var dic = new Dictionary<string, string>();
                        foreach (XmlNode node1 in node.ChildNodes)
                        {
                            var value = node1.GetNodeValue();
                            // Entries with blank values are dropped, so <Code></Code> adds nothing
                            // to its table.
                            if (!value.IsEmptyTrim())
                            {
                                var key1 = node1.Name.Trim();
                                if (key1.StartsWith("temp_", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Replace removes every "temp_" in the name, ignoring case,
                                    // not only the prefix. Example: "TEMP_Order_temp_1" becomes
                                    // "Order_1". So <temp_Code> and <Code> in one table share the
                                    // key "Code", and whichever comes later wins.
                                    key1 = key1.Replace("temp_", string.Empty, StringComparison.OrdinalIgnoreCase);
                                }
                                if (dic.ContainsKey(key1))
                                {
                                    dic[key1] = value;
                                }
                                else
                                {
                                    dic.Add(key1, value);
                                }
                            }
                        }
                        if (dics.ContainsKey(key))
                        {
                            dics[key] = dic;
                        }
                        else
                        {
                            dics.Add(key, dic);
                        }
                    }
                }
                // All tables for this tenant are written under the tenant's own key, and -1 is
                // passed as the expiry argument.
                RedisCacheHelper.Set("ZALRAZO:Inbound:Mapping:" + ttid, dics, -1);
            }
            else
            {
                // Without Mapping.xml, nothing is written to Redis for this tenant, and the HTTP
                // and File loading still goes ahead.
                logger.Info("未找到映射文件:{0}".FormatStr(mappingXmlPath)+",跳过");
                return;
            }
        }
        catch (Exception ex)
        {
            // Malformed XML, a missing Mapping node and Redis errors all end here; they are logged
            // and do not stop the caller's tenant loop.
            logger.Error(ex, "加载Mapping.xml配置时发生错误");
        }
    }
}
}
