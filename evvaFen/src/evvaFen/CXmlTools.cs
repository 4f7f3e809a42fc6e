using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

namespace evvaFen
{
    /// <summary>
    /// Checks a document against an XSD text. A document whose root the schema does not declare
    /// is invalid too, so a document in the wrong namespace cannot pass unchecked.
    /// </summary>
    internal class CXmlTools
    {
        /// <summary>
        /// Serves the schemas an XSD imports (schemaLocation is a file name) from the library's
        /// embedded files, evvaFen.Properties.&lt;file&gt;.
        /// </summary>
        private class CResourceResolver : XmlUrlResolver
        {
            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                return Assembly.GetExecutingAssembly().GetManifestResourceStream("evvaFen.Properties." + Path.GetFileName(absoluteUri.LocalPath));
            }
        }

        public enReturnCode Validate(string sXml, string sSchema)
        {
            enReturnCode eReturnCode = enReturnCode.e_OK;
            XmlReaderSettings xSettings = new XmlReaderSettings();
            xSettings.Schemas.XmlResolver = new CResourceResolver();
            xSettings.Schemas.Add(null, XmlReader.Create(new StringReader(sSchema)));
            xSettings.ValidationType = ValidationType.Schema;
            // Warnings are failures as well: they report elements no schema declares.
            xSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            xSettings.ValidationEventHandler += delegate(object sender, ValidationEventArgs e) { eReturnCode = enReturnCode.e_INVALID_XML; };
            try
            {
                using (XmlReader xReader = XmlReader.Create(new StringReader(sXml), xSettings))
                {
                    while (xReader.Read())
                    {
                    }
                }
            }
            catch (XmlException)
            {
                eReturnCode = enReturnCode.e_INVALID_XML;
            }
            return eReturnCode;
        }
    }
}
