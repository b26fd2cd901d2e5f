namespace ZALRAZO.Models
{
    /// <summary>
    /// SCM接口返回代码枚举
    /// </summary>
    public enum ApiResultEnumSCM
    {
        /// <summary>
        /// 程序业务异常
        /// </summary>
        ProgramBusinessAbnormal = 5
    }
}
