using System;

namespace ZALRAZO.Models
{
    /// <summary>
    /// TMS调用中间件的配置类
    /// </summary>
    public record MiddlewareBaseDto
    {
        /// <summary>
        /// 中间件类实例
        /// </summary>
        public string Class { get; set; }

        /// <summary>
        /// 是否是 null
        /// </summary>
        public bool IsNull
        {
            get
            {
                // Inside an instance getter this is never null, so the result rests on Class being
                // null or empty.
                return this == null || String.IsNullOrEmpty(this.Class);
            }
        }
    }
}
