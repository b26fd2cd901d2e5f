using ZALRAZO.Extensions;
using ZALRAZO.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ZALRAZO.Controllers.Filter
{
    /// <summary>
    /// 执行action前的过滤
    /// </summary>
    public class CheckExecutingActionFilter : IActionFilter
    {
        /// <summary>
        /// action执行后（同步）检查
        /// </summary>
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        /// <summary>
        /// action执行前（同步）检查
        /// </summary>
        public void OnActionExecuting(ActionExecutingContext context)
        {

        }
    }
}
