using ZALRAZO.Models;
using NLog;
using System;
using System.ComponentModel;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// 日志扩展类
    /// </summary>
    public static class LogExtension
    {
        /// <summary>
        /// 获得自定义 LoggerEx
        /// </summary>
        /// <param name="loggerFactory">日志原型工厂</param>
        /// <param name="name"></param>
        /// <param name="transactionId">流水号</param>
        /// <param name="ttid">品牌码</param>
        /// <param name="userId">用户码</param>
        public static LoggerEx GetLoggerEx(this LogFactory loggerFactory, string name,
            string transactionId = "", string ttid = "",string userId = "ZALRAZO")
        {
            // When no transaction id is given, the current tick count is used so that every logger
            // still carries an id.
            if (transactionId.IsEmptyTrim())
            {
                transactionId = DateTime.Now.Ticks.ToString();
            }
            if (name.EndsWith("Controller"))
            {
                // Every occurrence of "Controller" is removed, not only the trailing one.
                name = name.Replace("Controller", string.Empty);
            }
            return new LoggerEx(loggerFactory, loggerFactory.GetLogger("ZALRAZO." + name), transactionId,ttid, userId);
        }
        /// <summary>
        /// 获得出入站 Logger 来自客户 
        /// </summary>
        public static LoggerEx GetInboundHttpLogger(this LogFactory loggerFactory, string ttid, string method)
        {
            // Inbound HTTP loggers start with an empty transaction id, so they get a tick-based
            // id.
            return GetLoggerEx(loggerFactory, ttid + ".Inbound.Http." + method, string.Empty, ttid);
        }
        /// <summary>
        /// 获得出入站 Logger 来自文件 
        /// </summary>
        public static LoggerEx GetInboundFileLogger(this LogFactory loggerFactory, WebWorkRequest apiRequest)
        {
            return GetLoggerEx(loggerFactory, apiRequest.LogKey, apiRequest.TransactionId, apiRequest.TTID, apiRequest.UserID);

        }
        /// <summary>
        /// 获得出入站日志
        /// </summary>
        public static LoggerEx GetOutboundHttpLogger(this LogFactory loggerFactory, WebWorkRequest apiRequest)
        {
            return GetLoggerEx(loggerFactory, apiRequest.LogKey, apiRequest.TransactionId, apiRequest.TTID, apiRequest.UserID);
        }
    }
    /// <summary>
    /// LogExtension.GetLoggerEx 返回该类型
    /// </summary>
    public class LoggerEx : Logger
    {
        /// <summary>
        /// 流水号
        /// </summary>
        public string TransactionId { get; }

        /// <summary>
        /// 用户码
        /// </summary>
        public string UserId { get; }

        /// <summary>
        /// 品牌码
        /// </summary>
        public string TTID { get; }

        /// <summary>
        /// 日志工厂
        /// </summary>
        public LogFactory Factory { get; }

        /// <summary>
        /// 日志记录器
        /// </summary>
        private readonly Logger _logger;

        /// <summary>
        /// 日志记录器名称
        /// </summary>
        public new string Name { get { return _logger.Name; } }

        /// <summary>
        /// 最大日志长度
        /// </summary>
        private int MaxMsgLength = 10000;  

        /// <param name="factory"></param>
        /// <param name="logger"></param>
        /// <param name="transactionId">流水号</param>
        /// <param name="ttid">品牌码</param>
        /// <param name="userId">用户码</param>
        public LoggerEx(LogFactory factory, Logger logger, string transactionId, string ttid, string userId = "ZALRAZO")
        {
            Factory = factory;
            _logger = logger;
            TransactionId = transactionId;
            UserId = userId;
            // An empty or blank ttid falls back to "System", so the TTID field is never blank.
            TTID = "System";
            if (ttid.IsNotEmptyTrim())
            {
                TTID = ttid;
            }
        }
        /// <summary>
        /// 写入其它自定义字段，给nlog.config用
        /// </summary>
        public Logger WithPropertyEx(NLog.Logger logger)
        {
            // These property names must match the ones nlog.config reads.
            return logger.WithProperty("TRANSACTION_ID", this.TransactionId)
                .WithProperty("USER_ID", this.UserId).WithProperty("TTID", this.TTID);
        }
        /// <summary>
        /// 写LOG，用这个 debug info warn err这四个。
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public new void Error(Exception exception, [Localizable(false)] string message,
            params object[] args)
        {
            // Each part is written through a fresh logger tagged with the transaction, user and
            // brand values; the same args are applied to every part.
            SplitLog(message, a => WithPropertyEx(_logger).Error(exception, a, args));
        }
        /// <summary>
        /// 写LOG，用这个 debug info warn err这四个。
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public new void Info(Exception exception, [Localizable(false)] string message,
            params object[] args)
        {
            SplitLog(message, a => WithPropertyEx(_logger).Info(exception, a, args));
        }
        /// <summary>
        /// 写LOG，用这个 debug info warn err这四个。
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public new void Error([Localizable(false)] string message,
            params object[] args)
        {
            SplitLog(message, a => WithPropertyEx(_logger).Error(a, args));
        }
        /// <summary>
        /// 写LOG，用这个 debug info warn err这四个。
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public new void Info([Localizable(false)] string message,
            params object[] args)
        {
            SplitLog(message, a => WithPropertyEx(_logger).Info(a, args));
        }
        /// <summary>
        /// 写LOG，用这个 debug info warn err这四个。
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public new void Debug([Localizable(false)] string message, params object[] args)
        {
            SplitLog(message, a => WithPropertyEx(_logger).Debug(a, args));
        }
        /// <param name="message"></param>
        /// <param name="action"></param>
        private void SplitLog(string message, Action<string> action)
        {
            // Messages shorter than MaxMsgLength are written once, unchanged. A null message would
            // throw here.
            if (message.Length < MaxMsgLength)
            {
                action.Invoke(message);
                return;
            }
            // The part count is rounded up. For example 25000 characters with a limit of 10000
            // gives 3 parts, the last holding 5000 characters.
            int partCount = message.Length / MaxMsgLength;
            if (message.Length % MaxMsgLength > 0)
            {
                partCount++;
            }
            for (int i = 0; i < partCount; i++)
            {
                string temp;
                if (i == partCount - 1)
                {
                    // The last part takes the rest of the message, so it may be shorter than the
                    // limit.
                    temp = message[(i * MaxMsgLength)..];
                }
                else
                {
                    temp = message.Substring(i * MaxMsgLength, MaxMsgLength);
                }
                // Each part is prefixed with the total count and its own index, counting from 1,
                // so the parts can be reassembled in order.
                temp = $"由于日志比内容较多,切分为{partCount}份,当前第{i + 1}份,内容为:{temp}";
                action.Invoke(temp);
            }
        }
    }
}
