/*
 * Checks that e-mail lists packed into a GWA string and compressed text both read back unchanged,
 * and how the parameter XML generator escapes, wraps and extends its values.
 */
using System.Globalization;
using System.Threading;
using KHelperFunctions;
using Xunit;

namespace BackEnd.Tests
{
    public class HelperFormatTests
    {
        [Fact]
        public void GwaStringIsMadeAndReadBack()
        {
            string strEmails = "alice@example.test;bob@example.test;";
            string strGWA = KZip.fnCreateGWAString(strEmails);
            // The packed form differs from the list itself.
            Assert.NotEqual(strEmails, strGWA);
            Assert.Equal(strEmails, KZip.fnExtractGWAString(strGWA));
            // a '+' turned into a space by a URL is still read
            Assert.Equal(strEmails, KZip.fnExtractGWAString(strGWA.Replace("+", " ")));
            Assert.Equal("hello", KZip.fnDecompressStringDataUTF8(KZip.fnCompressStringData("hello")));
        }

        [Fact]
        public void ParameterXmlIsNormalisedAndGetsALanguage()
        {
            CultureInfo objOld = Thread.CurrentThread.CurrentUICulture;
            // The language element added below comes from this culture, and the finally block puts
            // the old one back.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-GB");
            try
            {
                KParameterXmlGenerator objGen = new KParameterXmlGenerator();
                objGen.fnAddParameter("user", "a<b>&\"c\"");
                objGen.fnAddParameter("raw", "<x/>", false);
                // By default <, >, & and quotes become entities, while false keeps the value raw.
                Assert.Equal("<user>a&lt;b&gt;&amp;&quot;c&quot;</user><raw><x/></raw>", objGen.fnGetXml());
                // With a root name and true, each value goes in CDATA, escaped text stays escaped,
                // and en-GB is appended.
                Assert.Equal("<parameters><user><![CDATA[a&lt;b&gt;&amp;&quot;c&quot;]]></user><raw><![CDATA[<x/>]]></raw><language>en-GB</language></parameters>", objGen.fnGetXml("parameters", true));

                objGen.fnClearParams();
                objGen.fnAddParameter("language", "fr-FR");
                // Here the only language element is the one passed as a parameter.
                Assert.Equal("<p><language>fr-FR</language></p>", objGen.fnGetXml("p"));
                // the same key twice is refused
                Assert.ThrowsAny<System.ArgumentException>(() => objGen.fnAddParameter("language", "de-DE"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = objOld;
            }
        }
    }
}
