/*
 * Maps message keys to Chinese texts for a nonexistent user name and a wrong password.
 */
using System.Collections.Generic;

namespace VALRELIO.Services.Identification.Server.Provider
{
    /// <summary>
    /// 提供程序的消息字符串
    /// </summary>
    internal static class Res
    {
        public static readonly Dictionary<string, string> Str = new Dictionary<string, string>
        {
            { "res_UidError", "用户名不存在" },
            { "res_PwdError", "密码错误" },
        };
    }
}
