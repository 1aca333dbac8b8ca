/*
 * Reads sections of an opened Configuration by taking each section's raw XML, loading it into an
 * XmlDocument and passing the root element to an IConfigurationSectionHandler, so a section is
 * parsed the way a handler would parse it. It also turns a key/value settings collection into
 * plain pairs.
 */
namespace Quadabex.Library;

using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

#nullable enable

public static class ConfigurationExtensions
{
    public static NameValueCollection GetSectionAsNameValueCollection( this Configuration config, string sectionName)
    {
        var sectionXml = config.GetSection(sectionName).SectionInformation.GetRawXml();
        var section = new XmlDocument();
        section.Load( new StringReader( sectionXml));
        // NameValueSectionHandler is used whatever handler the section declares. Parent and
        // context are passed as null, so the result holds only this section's own entries.
        return new NameValueSectionHandler().Create(null, null, section.DocumentElement) as NameValueCollection;
    }

    public static object GetSectionAsSectionHandler( this Configuration config, string sectionName)
    {
        var section = config.GetSection(sectionName);
        var sectionXml = section.SectionInformation.GetRawXml();
        var xmlDocument = new XmlDocument();
        xmlDocument.Load(XmlReader.Create(new StringReader(sectionXml)));
        var sectionTypeName = section.SectionInformation.Type;
        var ifaceAssemblyName = typeof(IConfigurationSectionHandler).Assembly.GetName().FullName;
        // A .NET Framework assembly name such as "System" does not load here; the handler of that
        // name is then taken from the assembly that holds IConfigurationSectionHandler.
        var handlerType = System.Type.GetType(sectionTypeName)
            ?? System.Type.GetType(sectionTypeName.Split(',')[0].Trim() + ", " + ifaceAssemblyName, true)!;
        // CreateInstance needs a public parameterless constructor on the handler type. The second
        // GetType call throws when even the rebuilt name does not resolve.
        var handler = (IConfigurationSectionHandler)System.Activator.CreateInstance(handlerType)!;
        return handler.Create(null, null, xmlDocument.DocumentElement);
    }

    public static IEnumerable<KeyValuePair<string, string>> ToEnumerable( this KeyValueConfigurationCollection config)
    {
        // Enumeration is deferred, so the pairs are built again each time the result is iterated.
        return config.Cast<KeyValueConfigurationElement>().Select(item => new KeyValuePair<string, string>(item.Key, item.Value));
    }
}
