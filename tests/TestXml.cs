using System.Xml;

/// <summary>
/// The XML that the server hands to the providers: a config node and a client's inputs.
/// </summary>
static class TestXml
{
    public static XmlNode Node(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc.DocumentElement;
    }

    /// <summary>Client data with one input a pair of id and value.</summary>
    public static XmlNode Inputs(params string[] idValues)
    {
        var doc = new XmlDocument();
        XmlElement inputs = doc.CreateElement("inputs");
        doc.AppendChild(doc.CreateElement("data")).AppendChild(inputs);
        for (int i = 0; i < idValues.Length; i += 2)
        {
            XmlElement input = doc.CreateElement("input");
            input.SetAttribute("id", idValues[i]);
            input.SetAttribute("value", idValues[i + 1]);
            inputs.AppendChild(input);
        }
        return doc.DocumentElement;
    }
}
