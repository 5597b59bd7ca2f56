// Stand-in for the identification server's password encoders (the vendor's library is
// not available here): MD5 and SHA-1 give the hex digest of the UTF-8 password, the
// internal encoder the form kept in F_PASSWORD, which is the password itself.
using System.Security.Cryptography;
using System.Text;
using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Encode
{
    public interface IPasswordEncoder
    {
        string EncodePassword(string password, IUserData user, string salt);
    }

    public class InternalEncoder : IPasswordEncoder
    {
        public virtual string EncodePassword(string password, IUserData user, string salt)
        {
            return password;
        }
    }

    public abstract class HashEncoder : IPasswordEncoder
    {
        protected abstract HashAlgorithm CreateAlgorithm();

        public virtual string EncodePassword(string password, IUserData user, string salt)
        {
            using (HashAlgorithm algorithm = CreateAlgorithm())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in algorithm.ComputeHash(Encoding.UTF8.GetBytes(password)))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }

    public class Md5Encoder : HashEncoder
    {
        protected override HashAlgorithm CreateAlgorithm() { return MD5.Create(); }
    }

    public class Sha1Encoder : HashEncoder
    {
        protected override HashAlgorithm CreateAlgorithm() { return SHA1.Create(); }
    }
}
