/*
 * Tests the image additional-code provider: generating a code into a form's input node, validating
 * and dropping it, and serving its image through an HttpContext. The tests read the code from
 * MemoryCache.Default under the codeIndex that generation writes into the node, so they rely on
 * codes being cached by index there. Generation runs with a null user, step "1", session "s" and
 * language 0; only the client tag varies.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Caching;
using System.Web;
using System.Xml;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Server.Provider.AdditionalCode;
using Xunit;

public class ImageAddCodeTests
{
    readonly ImageAddCodeIdentify _provider = new ImageAddCodeIdentify();

    XmlNode Generate(string clientTag)
    {
        // Both attributes start empty and are expected to be filled by generation.
        XmlNode input = TestXml.Node("<input id='addcode' codeIndex='' imageBase64=''/>");
        _provider.ProcessXmlNodeAndGenerateAdditionalCode(input, null, "1", "s", 0, clientTag);
        return input;
    }

    [Fact]
    public void FormGetsACodeIndexAndTheImageOfItsCode()
    {
        XmlNode input = Generate("web");
        string codeIndex = input.Attributes["codeIndex"].Value;
        // The cached code is expected to be exactly four digits.
        Assert.Matches("^[0-9]{4}$", (string)MemoryCache.Default.Get(codeIndex));
        using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(input.Attributes["imageBase64"].Value))))
        {
            Assert.Equal(ImageFormat.Gif, image.RawFormat);
        }

        // With an empty client tag, an index is still issued but no image is embedded.
        XmlNode withoutTag = Generate("");
        Assert.NotEmpty(withoutTag.Attributes["codeIndex"].Value);
        Assert.Empty(withoutTag.Attributes["imageBase64"].Value);
    }

    [Fact]
    public void CodeIsAcceptedOnceAndDroppedOnRequest()
    {
        string codeIndex = Generate("web").Attributes["codeIndex"].Value;
        string code = (string)MemoryCache.Default.Get(codeIndex);
        // The wrong code always differs from the real one: "1111" if the code is "0000", otherwise
        // "0000".
        string wrong = code == "0000" ? "1111" : "0000";
        // A wrong guess is expected not to consume the code, a correct one is expected to succeed
        // once, and the same correct code is then refused.
        Assert.False(_provider.ValidateAdditionalCode(new AddCodeObject { CodeIndex = codeIndex, AddCode = wrong }));
        Assert.True(_provider.ValidateAdditionalCode(new AddCodeObject { CodeIndex = codeIndex, AddCode = code }));
        Assert.False(_provider.ValidateAdditionalCode(new AddCodeObject { CodeIndex = codeIndex, AddCode = code }));

        string dropped = Generate("web").Attributes["codeIndex"].Value;
        // Dropping is expected to remove the cached code at once.
        _provider.DropAdditionalCode(dropped);
        Assert.Null(MemoryCache.Default.Get(dropped));
    }

    static HttpResponse GetImage(string codeIndex, MemoryStream body)
    {
        // The provider's output reaches body through the Filter when Flush runs.
        var response = new HttpResponse(new StringWriter()) { Filter = body };
        // The index is sent both in the URL and as the query string, which fills
        // Request.QueryString.
        var context = new HttpContext(new HttpRequest("", "http://localhost/addcode?codeIndex=" + codeIndex, "codeIndex=" + codeIndex), response);
        new ImageAddCodeIdentify().ProcessGetAddCodeImageStream(context);
        response.Flush();
        return response;
    }

    [Fact]
    public void ImageStreamAnswersAKnownCodeIndexWithAGif()
    {
        // Generated without a tag, so the form got no image, but the image can still be fetched by
        // index.
        string codeIndex = Generate("").Attributes["codeIndex"].Value;
        var body = new MemoryStream();
        Assert.Equal("image/gif", GetImage(codeIndex, body).ContentType);
        using (var image = Image.FromStream(new MemoryStream(body.ToArray())))
        {
            Assert.Equal(ImageFormat.Gif, image.RawFormat);
        }

        var none = new MemoryStream();
        // An unknown index is expected to write no body at all.
        GetImage("unknown", none);
        Assert.Equal(0, none.Length);
    }
}
