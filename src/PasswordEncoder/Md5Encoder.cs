using VALRELIO.Services.Identification.Encode;
using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Server.Provider.PasswordEncoder
{
    /// <summary>
    /// MD5算法的密码编码器
    /// </summary>
    public class Md5Encoder : VALRELIO.Services.Identification.Encode.Md5Encoder
    {
    }
}
