/*
 * Checks the library's XSD validation and XSLT rendering with small inline texts. The schema goes
 * to a temp file because ValidateXmlWithSchema takes a path. After the file is deleted, the same
 * path is reused to get the missing-schema error.
 */
using System.IO;
using Xunit;

namespace eDeklaracje.Tests
{
    public class XmlTests
    {
        /// <summary>
        /// Kwota must be a decimal; the optional Waluta, when present, must equal the fixed value,
        /// which holds a non-ASCII letter.
        /// </summary>
        private const string Schema =
            "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">" +
            "<xs:element name=\"Deklaracja\"><xs:complexType><xs:sequence>" +
            "<xs:element name=\"Kwota\" type=\"xs:decimal\"/>" +
            "<xs:element name=\"Waluta\" type=\"xs:string\" fixed=\"zł\" minOccurs=\"0\"/>" +
            "</xs:sequence></xs:complexType></xs:element></xs:schema>";

        private readonly IEDeklaracje _library = new EDeklaracje();

        [Fact]
        public void SchemaValidationPassesOrNamesTheFaults()
        {
            string schemaFile = Path.GetTempFileName();
            File.WriteAllText(schemaFile, Schema);
            try
            {
                Assert.True(_library.ValidateXmlWithSchema(schemaFile, "<Deklaracja><Kwota>12.50</Kwota></Deklaracja>", out int error, out string details), details);
                Assert.Equal(0, error);
                // Passes with an XML declaration and the non-ASCII Waluta value, so both are
                // accepted as valid.
                Assert.True(_library.ValidateXmlWithSchema(schemaFile, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Deklaracja><Kwota>12.50</Kwota><Waluta>zł</Waluta></Deklaracja>", out error, out details), details);

                // A non-decimal Kwota fails with E06, and the element's name appears in details.
                Assert.False(_library.ValidateXmlWithSchema(schemaFile, "<Deklaracja><Kwota>dużo</Kwota></Deklaracja>", out error, out details));
                Assert.Equal((int)ErrorCode.E06DokumentXmlNiePrzeszedlWalidacji, error);
                Assert.Contains("Kwota", details);
            }
            finally
            {
                File.Delete(schemaFile);
            }

            // The file is deleted by now, so the same path reports E08, a schema problem, instead
            // of a validation fault.
            Assert.False(_library.ValidateXmlWithSchema(schemaFile, "<Deklaracja><Kwota>1</Kwota></Deklaracja>", out int missingError, out string missingDetails));
            Assert.Equal((int)ErrorCode.E08ProblemZSchemaXSD, missingError);
            Assert.NotEmpty(missingDetails);
        }

        [Fact]
        public void StylesheetRendersHtml()
        {
            const string xslt =
                "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                "<xsl:output method=\"html\"/>" +
                "<xsl:template match=\"/\"><html><body><p><xsl:value-of select=\"Deklaracja/Kwota\"/></p></body></html></xsl:template>" +
                "</xsl:stylesheet>";

            // The template selects Deklaracja/Kwota from the root, and the html output method puts
            // the p element unescaped into the result.
            Assert.True(_library.GetHTML("<Deklaracja><Kwota>12.50</Kwota></Deklaracja>", xslt, out string html, out string details), details);
            Assert.Contains("<p>12.50</p>", html);

            // A stylesheet holding an unknown xsl element must make GetHTML return false with
            // details set.
            Assert.False(_library.GetHTML("<Deklaracja/>", "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:nonsense/></xsl:stylesheet>", out html, out details));
            Assert.NotEmpty(details);
        }
    }
}
