using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ZALRAZO.Models
{
    /// <summary>
    /// ds.scm.order.batchAddGwOrder,ds.scm.order.batchAddOrder,ds.scm.order.batchCancelOrder,ds.scm.order.batchCancelGwOrder接口返回结果
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public record ApiSCMOms
    {
        /// <summary>
        /// 请求标识
        /// </summary>
        public string rid { get; set; }
    /// <summary>
    /// 返回码，调用是否成功的判断标准。对应请求头的响应码(00000表示请求响应成功)，示例: 00000。
    /// </summary>
    public int c { get; set; }

    /// <summary>
    /// 返回的信息，如果调用失败则该字段有值。示例: 请求输入数据校验失败。
    /// </summary>
    public string msg { get; set; }

    /// <summary>
    /// 返回的版本数据信息，根据不同的业务返回的数据结构会不同，详单每一个方法信息
    /// </summary>
    public ApiSCMOmsV v { get; set; }

    /// <summary>
    /// This member carries no description; it maps a field of the same name in the response.
    /// </summary>
    public string icp { get; set; }
    }

    /// <summary>
    /// ds.scm.order.batchAddGwOrder,ds.scm.order.batchAddOrder,ds.scm.order.batchCancelOrder,ds.scm.order.batchCancelGwOrder接口返回结果的V对象
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public record ApiSCMOmsV
    {
        /// <summary>
        /// Result
        /// </summary>
        public List<ApiSCMOmsItem> Result { get; set; }
    }

    /// <summary>
    /// ds.scm.order.batchAddGwOrder,ds.scm.order.batchAddOrder,ds.scm.order.batchCancelOrder,ds.scm.order.batchCancelGwOrder接口返回结果的V里面的item对象
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public record ApiSCMOmsItem
    {
        /// <summary>
        /// 客户单号
        /// </summary>
        public string ExtId { get; set; }

        /// <summary>
        /// 托运单号
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 是否成功，True表示成功，False表示失败
        /// </summary>
        public bool Type { get; set; }

        /// <summary>
        /// 提示信息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 返回码
        /// </summary>
        public int Code { get; set; }
    }
}
