using System.Text.Json.Serialization;

namespace ZALRAZO.Models
{
    /// <summary>
    ///  Web作业请求的基类
    /// </summary>
    public abstract record WebWorkRequest
    {
        /// <summary>
        /// 事务ID，只在barTender调用传递
        /// </summary>
        public string TransactionId { get; set; }


        /// <summary>
        /// 系统ID
        /// </summary>
        public string TTID { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// 接口编号:参数由上层系统传入，根据定义匹配自动编号关系表XML数据,接口抬头诸如OUT01,IN01 之类的带前后缀的编号
        /// </summary>
        public string Interface { get; set; }

        /// <summary>
        /// 当前区域
        /// </summary>
        public string Whs { get; set; }

        /// <summary>
        /// 手动执行作业时传入的执行条件.如果传入执行条件，读取配置里的sql where条件失效
        /// </summary>
        public string SqlWhere { get; set; }

        /// <summary>
        /// 作业名称
        /// </summary>
        public string JobName { get; set; }

        /// <summary>
        /// 输出到range,多个range之间用逗号分隔
        /// </summary>
        public string Domains { get; set; }

        /// <summary>
        /// 事件ID,根据事件触发的作业执行传递事件ID用于更新事件状态
        /// </summary>
        [JsonIgnore]
        public string EventId { get; set; }

        /// <summary>
        /// Web作业调用 传入的数据为当前业务数据 Json对象
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// 扩展参数1
        /// </summary>
        public string ExArg1 { get; set; }

        /// <summary>
        /// 扩展参数2
        /// </summary>
        public string ExArg2 { get; set; }

        /// <summary>
        /// 扩展参数3
        /// </summary>
        public string ExArg3 { get; set; }

        /// <summary>
        /// 扩展参数4
        /// </summary>
        public string ExArg4 { get; set; }

        /// <summary>
        /// 扩展参数5
        /// </summary>
        public string ExArg5 { get; set; }

        /// <summary>
        /// 扩展参数6
        /// </summary>
        public string ExArg6 { get; set; }

        /// <summary>
        /// 扩展参数7
        /// </summary>
        public string ExArg7 { get; set; }

        /// <summary>
        /// 扩展参数8
        /// </summary>
        public string ExArg8 { get; set; }

        /// <summary>
        /// 扩展参数9
        /// </summary>
        public string ExArg9 { get; set; }

        /// <summary>
        /// 扩展参数10
        /// </summary>
        public string ExArg10 { get; set; }

        /// <summary>
        /// 操作 add update delete
        /// </summary>
        public string Operation { get; set; }

        /// <summary>
        /// 该请求是WebWork调用 
        /// </summary>
        [JsonIgnore]
        public bool IsWebWork => !string.IsNullOrEmpty(JobName);

        /// <summary>
        /// 配置注册用的唯一标识符
        /// </summary>
        public abstract string InterfaceKey { get; }

        /// <summary>
        /// 日志输出的唯一标识符
        /// </summary>
        public abstract string LogKey { get; }


    }
}
