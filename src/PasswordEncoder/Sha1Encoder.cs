using VALRELIO.Services.Identification.Encode;
using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Server.Provider.PasswordEncoder
{
    /// <summary>
    /// SHA密码编码器
    /// </summary>
    public class Sha1Encoder : VALRELIO.Services.Identification.Encode.Sha1Encoder
    {
    }
}
