using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Server.Provider.PasswordEncoder
{
    /// <summary>
    /// 内部密码编码器
    /// </summary>
    public class InternalEncoder : VALRELIO.Services.Identification.Encode.InternalEncoder
    {
    }
}
