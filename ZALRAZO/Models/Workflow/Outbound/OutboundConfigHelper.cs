/*
 * Loads outbound interface settings for each tenant from XML files into two shared in-memory
 * caches, one for HTTP entries and one for database entries. LoadConfigAsync walks the tenant
 * folders, finds each tenant's OutboundSetting.xml, and calls the HTTP, file and database loaders
 * in that order. The HTTP and database loaders each read that file, take the children of
 * HttpApiSetting or DbApiSetting, and turn each child into a config object through GetHttpConfig
 * or GetDbConfig. They store each object by CacheId in a dictionary held in
 * MemoryCacheManager.Cacher. Settings missing on an entry fall back to values on its parent
 * section, and a RobotMsg section under the root serves as the default robot setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.MsgRobot;
using ZALRAZO.Models.Outbound.Db;
using ZALRAZO.Models.Outbound.Http;
using ZALRAZO.Workflow.Common;
using ZALRAZO.Workflow.Outbound.Db;
using ZALRAZO.Workflow.Outbound.Http;
using Microsoft.Extensions.Caching.Memory;

namespace ZALRAZO.Models.Workflow.Outbound
{
    /// <summary>
    /// Outbound配置管理辅助类
    /// </summary>
    public class OutboundConfigHelper
    {
        /// <summary>
        /// 重新加载配置
        /// </summary>
        /// <param name="logger"></param>
        public async void LoadConfigAsync(LoggerEx logger)
        {
            // Task.Run moves the whole reload onto a thread-pool thread. Because the method is
            // async void, callers have nothing to await, so the outer try catches and logs every
            // exception inside the lambda and none leaves the method.
            await Task.Run(() =>
            {
                try
                {
                    logger.Info($"检测到配置文件(Outbound)更新,重新加载配置!");
                    // Each entry is a tenant folder path. Its last folder name becomes the tenant
                    // code (ttid) that is set on every config built below.
                    var ttids = Common.FileHelper.GetTTIDCofnig();
                    logger.Info($"加载配置文件(Outbound)开始.");
                    // An empty tenant list throws here and is caught by the outer catch, so the
                    // reload ends with only an error log.
                    if (ttids.IsEmpty())
                    {
                        throw new Exception("请检查配置文件夹不能为空配置!");
                    }

                    foreach (var item in ttids)
                    {
                        var diInfo = new DirectoryInfo(item);
                        // A missing folder, or one without subfolders, is only logged and
                        // processing goes on. A missing setting file further down then skips that
                        // tenant.
                        if (!diInfo.Exists || diInfo.GetDirectories().IsEmpty())
                        {
                            logger.Error($"租户{diInfo.Name}的配置文件夹内不能为空!");
                        }

                        var ttid = diInfo.Name;
                        // The tenant's Outbound folder holds the setting file and also serves as
                        // basePath, against which each entry's MappingXml path is resolved.
                        var basepath = Common.FileHelper.CombineRuntimePath(item, "Outbound");
                        var settingpath =
                            Common.FileHelper.GetFileByEnv(Common.FileHelper.CombineRuntimePath(basepath, "OutboundSetting.xml"));
                        if (!File.Exists(settingpath))
                        {
                            logger.Error($"配置文件{settingpath}不存在,自动下一个!");
                            continue;
                        }

                        // Each loader parses the same setting file again on its own. An exception
                        // thrown by one of them, such as an invalid XML root, skips the remaining
                        // loaders of this tenant only.
                        try
                        {
                            this.LoadHttpConfig(ttid, settingpath, basepath, logger);
                            this.LoadFileConfig(ttid, settingpath, basepath, logger);
                            this.LoadDbConfig(ttid, settingpath, basepath, logger);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, $"加载配置文件{settingpath}失败,自动下一个!");
                        }
                    }

                    logger.Info($"加载配置文件(Outbound)结束.");
                }
                catch (Exception e)
                {
                    logger.Error(e, $"加载配置文件(Outbound)失败.");
                }
            });
        }

        #region Http

        /// <summary>
        /// 加载Http的子配置文件
        /// </summary>
        /// <param name="ttid">租户编码</param>
        /// <param name="settingPath">配置文件路径</param>
        /// <param name="basePath">配置文件基本路径</param>
        /// <param name="logger">日志</param>
        private void LoadHttpConfig(string ttid, string settingPath, string basePath, LoggerEx logger)
        {
            Dictionary<string, OutboundHttpConfigImpl> cacheItem;
            // The dictionary is shared by reference through the memory cache: a fresh one is
            // stored first and then filled, so entries added below reach readers of
            // "Outbound.Http" without a second Set. An existing non-empty dictionary is reused, so
            // a reload only overwrites or adds by CacheId and keeps older entries.
            if (!MemoryCacheManager.Cacher.TryGetValue("Outbound.Http",
                out cacheItem) || cacheItem.IsEmpty())
            {
                cacheItem = new Dictionary<string, OutboundHttpConfigImpl>();
                MemoryCacheManager.Cacher.Set("Outbound.Http", cacheItem);
            }

            if (cacheItem == null)
            {
                cacheItem = new Dictionary<string, OutboundHttpConfigImpl>();
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadFromFile(settingPath);
            if (xmlDoc == null || !xmlDoc.HasChildNodes)
            {
                throw new Exception("配置文件OutboundSetting.xml不是有效的xml文件!");
            }

            // The root must be an OutboundSetting node with at least one child. Otherwise the
            // throw ends this loader, and the caller then skips the tenant's remaining loaders.
            var root = xmlDoc.SelectSingleNodeEx("OutboundSetting");
            if (root == null || !root.HasChildNodes)
            {
                throw new Exception("配置文件OutboundSetting.xml缺少OutboundSetting节点或OutboundSetting节点为空!");
            }

            // A file without HttpApiSetting, or with an empty one, is not an error. The method
            // returns and the Db loader still runs.
            var httpApiSettingNode = root.SelectSingleNodeEx("HttpApiSetting");
            if (httpApiSettingNode == null || !httpApiSettingNode.HasChildNodes)
            {
                logger.Info($"Outbound-Http配置文件{settingPath}中缺少HttpApiSetting节点!,跳过");
                return;
            }

            // The default robot setting is read from the root only when the root has a RobotMsg
            // child. Entries without their own robot setting inherit it below.
            RobotMsgSetting defaultRobot = null;
            if (root.SelectSingleNode("RobotMsg") != null)
            {
                defaultRobot = WorkflowHelper.GetMsgRobotSetting(root);
            }

            foreach (XmlNode item in httpApiSettingNode.ChildNodes)
            {
                // GetHttpConfig logs and returns null for any entry it cannot build, so one bad
                // entry is skipped while its siblings still load.
                var outSetting = this.GetHttpConfig(ttid, item, basePath, logger);
                if (outSetting == null ||
                    outSetting.OutboundHttpConfig == null ||
                    outSetting.OutboundHttpConfig.Key.IsEmptyTrim())
                {
                    continue;
                }

                if (outSetting.OutboundHttpConfig.RobotMsgSetting == null && defaultRobot != null)
                {
                    outSetting.OutboundHttpConfig.RobotMsgSetting = defaultRobot;
                }

                // Entries are keyed by CacheId, so a later entry with the same CacheId, in this
                // file or in a later reload, replaces the earlier one.
                if (cacheItem.ContainsKey(outSetting.OutboundHttpConfig.CacheId))
                {
                    cacheItem[outSetting.OutboundHttpConfig.CacheId] = outSetting;
                }
                else
                {
                    cacheItem.Add(outSetting.OutboundHttpConfig.CacheId, outSetting);
                }
            }
        }

        /// <summary>
        /// 加载Http类型的子配置文件指定的单个配置项
        /// </summary>
        /// <param name="ttid">租户编号</param>
        /// <param name="node">当前配置节点项</param>
        /// <param name="basePath">配置文件基本路径</param>
        /// <param name="logger">Logger</param>
        /// <returns></returns>
        private OutboundHttpConfigImpl GetHttpConfig(string ttid, XmlNode node, string basePath, LoggerEx logger)
        {
            try
            {
                // A null node or a blank tenant code yields null without any log entry.
                if (node == null || ttid.IsEmptyTrim())
                {
                    return null;
                }

                var config = new OutboundHttpConfig();
                config.TTID = ttid;

                // Lookups first try the entry node and then its parent HttpApiSetting node. A
                // value set once on the section therefore applies to every entry that does not set
                // its own.
                config.ApiKey = node.GetChildNodeOrAttrValue("ApiKey");
                if (config.ApiKey.IsEmptyTrim())
                {
                    config.ApiKey = node.ParentNode.GetChildNodeOrAttrValue("ApiKey");
                }

                if (config.ApiKey.IsEmptyTrim())
                {
                    // This throw lands in the method's own catch, which logs it and returns null.
                    throw new Exception($"接口{node.Name}的配置缺少ApiKey设置!");
                }

                var timeOutSecond = node.GetChildNodeOrAttrValue("TimeOutSecond");
                if (timeOutSecond.IsEmptyTrim())
                {
                    timeOutSecond = node.ParentNode.GetChildNodeOrAttrValue("TimeOutSecond");
                }

                // A missing or non-numeric timeout falls back to 1800 seconds (30 minutes). Unlike
                // the Db loader, the HTTP value stays in seconds, so a configured 60 is stored as
                // 60.
                if (!int.TryParse(timeOutSecond, out var tm))
                {
                    config.TimeOutSecond = (int) TimeSpan.FromMinutes(30).TotalSeconds;
                }
                else
                {
                    config.TimeOutSecond = tm;
                }

                // The flag is assigned only when a non-blank value exists on the node, or else on
                // the parent. With neither, the property keeps its default. A node value, even
                // false, wins over the parent.
                if (node.GetChildNodeOrAttrValue("IsNoDataReturnFalse").IsNotEmptyTrim())
                {
                    config.IsNoDataReturnFalse = node.GetChildNodeOrAttrBoolValue("IsNoDataReturnFalse");
                }
                else if (node.ParentNode.GetChildNodeOrAttrValue("IsNoDataReturnFalse").IsNotEmptyTrim())
                {
                    config.IsNoDataReturnFalse = node.ParentNode.GetChildNodeOrAttrBoolValue("IsNoDataReturnFalse");
                }

                // ThreadCount falls back to the parent when the node value is blank or not an
                // integer. For example, "abc" on the node and 4 on the parent gives 4. If neither
                // parses, the default is kept.
                var threadCount = node.GetChildNodeOrAttrValue("ThreadCount");
                if (threadCount.IsNotEmptyTrim() && int.TryParse(threadCount, out var td2))
                {
                    config.ThreadCount = td2;
                }
                else
                {
                    threadCount = node.ParentNode.GetChildNodeOrAttrValue("ThreadCount");
                    if (threadCount.IsNotEmptyTrim() && int.TryParse(threadCount, out var td))
                    {
                        config.ThreadCount = td;
                    }
                }

                // The entry's node name becomes its Key, and the caller drops entries whose Key is
                // blank.
                config.Key = node.Name;
                config.Remark = node.GetChildNodeOrAttrValue("Remark");

                // IsCloseLog is read from the parent section only, so all HTTP entries of one file
                // share it.
                config.IsCloseLog = node.ParentNode.GetChildNodeOrAttrBoolValue("IsCloseLog");

                var mappingXmlPath = node.GetChildNodeOrAttrValue("MappingXml");
                if (mappingXmlPath.IsEmptyTrim())
                {
                    throw new Exception($"接口{config.Key}的配置缺少MappingXml设置!");
                }

                // MappingXml is resolved against the tenant's Outbound folder. The file content is
                // read once here and stored next to its path.
                config.MappingXmlPath =
                    Common.FileHelper.GetFileByEnv(Common.FileHelper.CombineRuntimePath(basePath, mappingXmlPath));
                if (!File.Exists(config.MappingXmlPath))
                {
                    throw new Exception($"接口{config.Key}的配置中MappingXml指向的文件{config.MappingXmlPath}不存在!");
                }

                config.MappingXml = File.ReadAllText(config.MappingXmlPath);

                // The Url node also carries IsPost, ContentType and DataParameterName, which are
                // read below. Without it the entry fails.
                var urlNode =node.SelectSingleNodeEx("Url");
                if (urlNode == null)
                {
                    throw new Exception($"接口{config.Key}的配置中缺少Url设置!");
                }

                config.Url = urlNode.GetNodeValue();
                if (config.Url.IsEmptyTrim())
                {
                    throw new Exception($"接口{config.Key}的配置中Url不能为空!");
                }

                // Placeholders are replaced case-insensitively with configured base URLs. For
                // example, "{tmsurl}/api/order" becomes the TMSUrl value followed by "/api/order".
                // {OMSUrl} and {AMSUrl} both take the AOMSUrl value.
                config.Url = config.Url
                    .Replace("{TMSUrl}", AppSettingUtility.Instance.Urls.TMSUrl,
                        StringComparison.OrdinalIgnoreCase)
                    .Replace("{WMSUrl}", AppSettingUtility.Instance.Urls.WMSUrl,
                        StringComparison.OrdinalIgnoreCase)
                    .Replace("{OMSUrl}", AppSettingUtility.Instance.Urls.AOMSUrl,
                        StringComparison.OrdinalIgnoreCase)
                    .Replace("{AMSUrl}", AppSettingUtility.Instance.Urls.AOMSUrl,
                        StringComparison.OrdinalIgnoreCase);

                config.IsPost = urlNode.GetChildNodeOrAttrBoolValue("IsPost", true, true);

                config.ContentType = urlNode.GetChildNodeOrAttrValue("ContentType").GetContentType();
                config.DataParameterName =
                    urlNode.GetChildNodeOrAttrValue("DataParameterName");

                config.HttpRequestDto = new HttpRequestDto();
                // Each parameter section is optional. A missing section leaves that property null
                // rather than an empty set.
                config.HttpRequestDto.QueryParameter =
                    this.GetOutboundApiParameter(node.SelectSingleNodeEx("QueryParameter"));
                config.HttpRequestDto.HeaderParameter =
                    this.GetOutboundApiParameter(node.SelectSingleNodeEx("HeaderParameter"));
                config.HttpRequestDto.BodyParameter = this.GetOutboundApiParameter(node.SelectSingleNodeEx("BodyParameter"));
                config.HttpRequestDto.TempParameter = this.GetOutboundApiParameter(node.SelectSingleNodeEx("TempParameter"));

                config.HttpMiddlewareDto =
                    OutboundWorkflowHelper.GetOutboundHttpMiddlewareDto(node, null);


                // A robot setting on the entry itself takes precedence. When none is found,
                // LoadHttpConfig applies the root default.
                var msgRobotSetting = WorkflowHelper.GetMsgRobotSetting(node);
                if (msgRobotSetting != null)
                {
                    config.RobotMsgSetting = msgRobotSetting;
                }

                var outSetting = new OutboundHttpConfigImpl {OutboundHttpConfig = config};
                // InitMiddleware runs only after the config, including HttpMiddlewareDto, is fully
                // filled and attached.
                outSetting.InitMiddleware();
                return outSetting;
            }
            catch (Exception e)
            {
                logger.Error(e, $"加载Outbound配置文件(Api方式)中的接口{node.Name},时发生错误!");
                return null;
            }
        }

        /// <summary>
        /// Turns a parameter section into a name/value map. Each child node name is a parameter
        /// name, and its value comes from "Value", or from the lowercase "value" when that is
        /// blank.
        /// </summary>
        private HttpRequestParameterDto GetOutboundApiParameter(XmlNode node)
        {
            if (node == null)
            {
                return null;
            }

            var parameterDto = new HttpRequestParameterDto();
            // The URL-encoding flag is read from the section node itself, not from its parameter
            // children.
            parameterDto.IsUrlEnCode = node.GetChildNodeOrAttrBoolValue("IsUrlEnCode");
            parameterDto.Parameters = new Dictionary<string, string>();
            foreach (XmlNode cNode in node.ChildNodes)
            {
                // The first child of a given name that has a non-blank value wins. Later
                // duplicates are ignored, and children with blank values are left out.
                if (!parameterDto.Parameters.ContainsKey(cNode.Name))
                {
                    var tValue = cNode.GetChildNodeOrAttrValue("Value");
                    if (tValue.IsEmptyTrim())
                    {
                        tValue = cNode.GetChildNodeOrAttrValue("value");
                    }

                    if (!tValue.IsEmptyTrim())
                    {
                        parameterDto.Parameters.Add(cNode.Name, tValue);
                    }
                }
            }

            return parameterDto;
        }

        #endregion

        #region File

        private void LoadFileConfig(string ttid, string settingPath, string basePath, LoggerEx logger)
        {
            
        }

        #endregion

        #region Db

        /// <summary>
        /// 加载Db的子配置文件
        /// </summary>
        /// <param name="ttid">租户编码</param>
        /// <param name="settingPath">配置文件路径</param>
        /// <param name="basePath">配置文件基本路径</param>
        /// <param name="logger">日志</param>
        private void LoadDbConfig(string ttid, string settingPath, string basePath, LoggerEx logger)
        {
            // Uses the same shared-dictionary scheme as the HTTP loader, kept under its own cache
            // key "Outbound.Db".
            Dictionary<string, OutboundDbConfigImpl> cacheItem;
            if (!MemoryCacheManager.Cacher.TryGetValue("Outbound.Db",
                out cacheItem) || cacheItem.IsEmpty())
            {
                cacheItem = new Dictionary<string, OutboundDbConfigImpl>();
                MemoryCacheManager.Cacher.Set("Outbound.Db", cacheItem);
            }

            if (cacheItem == null)
            {
                cacheItem = new Dictionary<string, OutboundDbConfigImpl>();
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadFromFile(settingPath);
            if (xmlDoc == null || !xmlDoc.HasChildNodes)
            {
                throw new Exception("配置文件OutboundSetting.xml不是有效的xml文件!");
            }

            var root = xmlDoc.SelectSingleNodeEx("OutboundSetting");
            if (root == null || !root.HasChildNodes)
            {
                throw new Exception("配置文件OutboundSetting.xml缺少OutboundSetting节点或OutboundSetting节点为空!");
            }

            // A missing or empty DbApiSetting section only logs and returns. Since this loader
            // runs last, nothing else for the tenant is skipped.
            var dbApiSettingNode = root.SelectSingleNodeEx("DbApiSetting");
            if (dbApiSettingNode == null || !dbApiSettingNode.HasChildNodes)
            {
                logger.Info($"Outbound配置文件{settingPath}中缺少DbApiSetting节点!跳过!");
                return;
            }

            RobotMsgSetting defaultRobot = null;
            if (root.SelectSingleNode("RobotMsg") != null)
            {
                defaultRobot = WorkflowHelper.GetMsgRobotSetting(root);
            }

            foreach (XmlNode item in dbApiSettingNode.ChildNodes)
            {
                // The Dbs child holds the databases shared by the section and is not an interface
                // entry. It is skipped here, and GetDbConfig reads it for every entry.
                if (item.Name.CompareEx("Dbs", true))
                {
                    continue;
                }

                // As with HTTP, a failed entry comes back as null and is skipped without stopping
                // the loop.
                var outSetting = this.GetDbConfig(ttid, item, basePath, logger);
                if (outSetting == null ||
                    outSetting.OutboundDbConfig == null ||
                    outSetting.OutboundDbConfig.Key.IsEmptyTrim())
                {
                    continue;
                }

                if (outSetting.OutboundDbConfig.RobotMsgSetting == null && defaultRobot != null)
                {
                    outSetting.OutboundDbConfig.RobotMsgSetting = defaultRobot;
                }

                if (cacheItem.ContainsKey(outSetting.OutboundDbConfig.CacheId))
                {
                    cacheItem[outSetting.OutboundDbConfig.CacheId] = outSetting;
                }
                else
                {
                    cacheItem.Add(outSetting.OutboundDbConfig.CacheId, outSetting);
                }
            }
        }

        /// <summary>
        /// 加载Db类型的子配置文件指定的单个配置项
        /// </summary>
        /// <param name="ttid">租户编号</param>
        /// <param name="node">当前配置节点项</param>
        /// <param name="basePath">配置文件基本路径</param>
        /// <param name="logger">Logger</param>
        /// <returns></returns>
        private OutboundDbConfigImpl GetDbConfig(string ttid, XmlNode node, string basePath, LoggerEx logger)
        {
            try
            {
                if (node == null || ttid.IsEmptyTrim())
                {
                    return null;
                }

                // Each value below is first looked up on the entry node and then on its parent
                // DbApiSetting node, but the merge rules differ per setting.
                var config = new OutboundDbConfig();
                config.TTID = ttid;

                var timeOutSecond = node.GetChildNodeOrAttrValue("TimeOutSecond");
                if (timeOutSecond.IsEmptyTrim())
                {
                    timeOutSecond = node.ParentNode.GetChildNodeOrAttrValue("TimeOutSecond");
                }

                // The fallback of 1800 seconds (30 minutes) is then multiplied by 1000 like any
                // configured value. For example, a configured 30 gives 30000 ms.
                if (!int.TryParse(timeOutSecond, out var tm))
                {
                    tm = (int) TimeSpan.FromMinutes(30).TotalSeconds;
                }

                config.TimeOutSecond = tm * 1000; //为的是保持时间单位是毫秒
                config.Key = node.Name;
                config.Remark = node.GetChildNodeOrAttrValue("Remark");
                // Unlike the HTTP loader, IsCloseLog is read per entry. A false on the node falls
                // back to the parent, so a parent true turns logging off for every entry whatever
                // the node says.
                config.IsCloseLog = node.GetChildNodeOrAttrBoolValue("IsCloseLog");
                if (!config.IsCloseLog)
                {
                    config.IsCloseLog = node.ParentNode.GetChildNodeOrAttrBoolValue("IsCloseLog");
                }

                //是否要将NoData当做False处理
                config.IsNoDataReturnFalse = node.GetChildNodeOrAttrBoolValue("IsNoDataReturnFalse");
                // The same OR rule applies here: node false and parent true gives true. In the
                // HTTP loader, by contrast, a node's explicit false wins.
                if (!config.IsNoDataReturnFalse)
                {
                    config.IsNoDataReturnFalse = node.ParentNode.GetChildNodeOrAttrBoolValue("IsNoDataReturnFalse");
                }

                var mappingXmlPath = node.GetChildNodeOrAttrValue("MappingXml");
                if (mappingXmlPath.IsEmptyTrim())
                {
                    throw new Exception($"接口{config.Key}的配置缺少MappingXml设置!");
                }

                config.MappingXmlPath =
                    Common.FileHelper.GetFileByEnv(Common.FileHelper.CombineRuntimePath(basePath, mappingXmlPath));
                if (!File.Exists(config.MappingXmlPath))
                {
                    throw new Exception($"接口{config.Key}的配置中MappingXml指向的文件{config.MappingXmlPath}不存在!");
                }

                config.MappingXml = File.ReadAllText(config.MappingXmlPath);

                // Source and target databases come from the Dbs sibling of the entry, so every
                // entry of one DbApiSetting section shares them. Without Dbs both stay unset.
                var dbNode = node.ParentNode.SelectSingleNodeEx("Dbs");
                if (dbNode != null)
                {
                    var (source, target) = OutboundWorkflowHelper.GetDbs(dbNode);
                    config.SourceDb = source;
                    config.TargetDb = target;
                }


                // The middleware settings are built from the entry node alone, with null passed as
                // the second argument.
                config.DbMiddlewareDto =
                    OutboundWorkflowHelper.GetOutboundDbMiddlewareDto(node, null);

                var msgRobotSetting = WorkflowHelper.GetMsgRobotSetting(node);
                if (msgRobotSetting != null)
                {
                    config.RobotMsgSetting = msgRobotSetting;
                }

                var outSetting = new OutboundDbConfigImpl {OutboundDbConfig = config};
                // InitMiddleware is called only once the config, including DbMiddlewareDto, is
                // complete and attached.
                outSetting.InitMiddleware();
                return outSetting;
            }
            catch (Exception e)
            {
                // Any failure, including the MappingXml checks above, is logged with the entry
                // name and turned into null, which LoadDbConfig skips.
                logger.Error(e, $"加载Outbound配置文件(Db方式)中的接口{node.Name},时发生错误!");
                return null;
            }
        }

        #endregion
    }
}
