/*
 * Issues four-digit captcha codes, checks them and serves them as images. Each code is held in the
 * process-wide MemoryCache under a random index. GenerateAdditionalCode stores the code and can
 * also build a Base64 image. ProcessXmlNodeAndGenerateAdditionalCode copies the index and image
 * into a client XML node. ProcessGetAddCodeImageStream later renders the cached code as a GIF, and
 * ValidateAdditionalCode or DropAdditionalCode ends the entry. The cache is the only state these
 * calls share, and the index returned at generation is the only handle to a code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Xml;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.User;
using VALRELIO.Services.Identification.IO;
using System.Runtime.Caching;

namespace VALRELIO.Services.Identification.Server.Provider.AdditionalCode
{
    /// <summary>
    /// 图片验证码身份识别
    /// </summary>
    public class ImageAddCodeIdentify : IAdditionalCodeProvider
    {
        // ------------------------------------------------------------------------------------
        //
        // IAdditionalCodeProvider Members
        //
        // ------------------------------------------------------------------------------------

        public AddCodeObject GenerateAdditionalCode(IUserData user, string tag)
        {
            AddCodeObject result = new AddCodeObject();

            // A GUID with its hyphens stripped gives a 32-character hex key, so MemoryCache.Add,
            // which does not overwrite an existing key, is not expected to meet a collision.
            result.CodeIndex = Guid.NewGuid().ToString().Replace("-", string.Empty);
            string code = RndNum(4);
            // The image is built only when a tag is supplied. Otherwise ImageBase64 stays unset,
            // and the image can still be fetched through ProcessGetAddCodeImageStream.
            if (!string.IsNullOrEmpty(tag))
            {
                result.ImageBase64 = ImageCreator.CreateAddCodeImageBase64(true, code);
            }
            // 验证码放在缓存里
            CacheItemPolicy policy = new CacheItemPolicy();
            // With a sliding expiration, every cache read of this index, including validation
            // attempts and image fetches, restarts the five-minute window.
            policy.SlidingExpiration = TimeSpan.FromMinutes(5);
            MemoryCache.Default.Add(result.CodeIndex, code, policy);

            return result;
        }

        public bool ValidateAdditionalCode(AddCodeObject addCodeInfo)
        {
            bool result = false;
            if (MemoryCache.Default.Get(addCodeInfo.CodeIndex) != null)
            { 
                string code = MemoryCache.Default.Get(addCodeInfo.CodeIndex).ToString();
                if (code == addCodeInfo.AddCode)
                {
                    result = true;
                    // The entry is removed only on a match, so after a wrong guess the code stays
                    // valid until it expires or is dropped.
                    MemoryCache.Default.Remove(addCodeInfo.CodeIndex);
                }

            }
            return result;
        }
        public void DropAdditionalCode(string codeIndex)
        {
            if (MemoryCache.Default.Get(codeIndex) != null)
            {
                MemoryCache.Default.Remove(codeIndex);
            }
        }


        private string _lastRndNum = string.Empty;

        /// <summary>
        /// Each random byte (0–255) is reduced mod 10 to one digit; for example, bytes 237 and 40
        /// give "70".
        /// </summary>
        public string _rndNum(int numLength)
        {
            byte[] buffer = new byte[numLength];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            string result = string.Empty;
            for (int i = 0; i < buffer.Length; i++)
            {
                result += (buffer[i] % 10).ToString();
            }

            return result;
        }

        public string RndNum(int numLength)
        {
            string result = _rndNum(numLength);
            // Draws again until the result differs from the previous code issued by this instance,
            // so two consecutive calls on one instance never return the same string.
            while (result == _lastRndNum)
            {
                result = _rndNum(numLength);
            }
            _lastRndNum = result;

            return result;
        }

        public void ProcessXmlNodeAndGenerateAdditionalCode(XmlNode tempAddCodeInputNode, IUserData user, string step, string sessionID, int langID, string clientTag)
        {
            AddCodeObject addCode = GenerateAdditionalCode(user, clientTag);
            tempAddCodeInputNode.Attributes["codeIndex"].Value = addCode.CodeIndex;
            tempAddCodeInputNode.Attributes["imageBase64"].Value = addCode.ImageBase64;
        }

        public void ProcessGetAddCodeImageStream(HttpContext context)
        {
            if (!string.IsNullOrEmpty(context.Request["codeIndex"]))
            {
                object obj = MemoryCache.Default.Get(context.Request["codeIndex"]);
                if (obj != null)
                {
                    string code = obj.ToString();
                    // The image is drawn from the cached code on each request, so it can be
                    // fetched repeatedly until the entry is removed or expires. An unknown or
                    // expired index writes nothing to the response.
                    Bitmap image = ImageCreator.CreateAddCodeImage(true, code);
                    MemoryStream ms = new MemoryStream();
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                    //把当前图片对象占用的所有资源释放
                    image.Dispose();
                    context.Response.ClearContent();
                    context.Response.ContentType = "image/gif";
                    context.Response.BinaryWrite(ms.ToArray());
                }
            }
        }
    }
}
