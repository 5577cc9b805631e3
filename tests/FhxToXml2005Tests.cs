/*
 * These tests run the FhxToXml2005 converter end to end by calling the assembly's entry point with
 * command-line arguments, and they also drive FHXScanner directly. Run captures what the entry
 * point prints by swapping the console writer. Convert writes FHX text to a temporary file,
 * converts it, and returns the XML. Tokens turns a string into a list of type-and-value pairs. The
 * end-to-end tests need sample.fhx next to the test binaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

// Main keeps its scanner and writer in static fields, and the console is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneNia.FhxToXml2005.Tests
{
    public class FhxToXml2005Tests
    {
        /// <summary>
        /// The path is resolved against AppContext.BaseDirectory, so sample.fhx has to be copied
        /// into the test output folder.
        /// </summary>
        static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.fhx");

        /// <summary>
        /// The argument array is wrapped in an object array because the entry point takes the whole
        /// string array as its one parameter. The method returns everything the program printed.
        /// </summary>
        static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(FHXScanner).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring the writer in finally means a throwing entry point cannot leave later
                // tests writing into this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static string TempPath(string name)
        {
            // Each call creates a new temporary folder but not the file itself, so the input and
            // output in Convert end up in different folders.
            return Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        }

        static string Convert(string fhx, Encoding encoding)
        {
            string input = TempPath("in.fhx");
            string output = TempPath("out.xml");
            File.WriteAllText(input, fhx, encoding);
            // A successful conversion prints nothing, so any console text here fails the test.
            Assert.Equal("", Run(input, output));
            return File.ReadAllText(output);
        }

        static string Convert(string fhx)
        {
            // By default the text is written as UTF-8 without a byte order mark.
            return Convert(fhx, new UTF8Encoding(false));
        }

        static List<string> Tokens(string source)
        {
            FHXScanner scanner = new FHXScanner();
            List<string> tokens = new List<string>();
            scanner.OpenString(source);
            // A do-while loop is used so that the EOFILE token is also recorded. Its value is
            // empty, which gives the entry "EOFILE ".
            do
            {
                scanner.GetToken();
                tokens.Add(scanner.TokenTypeString() + " " + scanner.TokenValueString());
            } while (scanner.GetTokenType() != FHXScanner.TokenType.EOFILE);
            return tokens;
        }

        [Fact]
        public void ConvertsTheExampleToXml()
        {
            string output = TempPath("sample.xml");
            Assert.Equal("", Run(Sample, output));

            // This checks the exact XML declaration and the line break before the root element,
            // which loading the XML would not show.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + "<fhx>",
                              File.ReadAllText(output));
            XElement fhx = XDocument.Load(output).Root;
            Assert.Equal(new[] { "schema", "function_block_definition" }, fhx.Elements().Select(e => e.Name.LocalName));
            XElement block = fhx.Element("function_block_definition");
            Assert.Equal("PID & LAG", (string)block.Attribute("name"));
            Assert.Equal("Proportional, \"integral\" and derivative", (string)block.Element("description"));
            Assert.Equal("1.5E+03", (string)block.Element("attribute").Element("value").Element("cv"));
            Assert.Equal("(0 < GAIN & GAIN < 100)", (string)block.Element("attribute").Attribute("range"));
            Assert.Equal("[0 < 100]", (string)block.Element("attribute").Element("value").Element("limits"));
            // The hex bytes start on a new line inside the element, so the text is trimmed before
            // comparing.
            Assert.StartsWith("00 01 02", ((string)block.Element("data")).Trim());
        }

        [Fact]
        public void DashVPrintsTheVersion()
        {
            Assert.Equal("FhxToXml2005 V" + typeof(FHXScanner).Assembly.GetName().Version + Environment.NewLine,
                         Run("-v"));
        }

        [Fact]
        public void AnyOtherArgumentCountPrintsUsage()
        {
            Assert.Equal("Usage: FhxToXml2005 <fhx_file> <xml_file>" + Environment.NewLine, Run("sample.fhx"));
        }

        [Fact]
        public void MissingInputIsReportedAndNothingIsWritten()
        {
            string output = TempPath("out.xml");
            Assert.Equal("File nosuch.fhx does not exist." + Environment.NewLine, Run("nosuch.fhx", output));
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void FailureWhileConvertingPrintsTheMessage()
        {
            // TempPath creates only the parent folder, so the nosuchfolder folder never exists.
            // Writing fails, and the error message is printed instead of the usage text.
            string output = Path.Combine(TempPath("nosuchfolder"), "out.xml");
            string printed = Run(Sample, output);
            Assert.Contains("nosuchfolder", printed);
            Assert.DoesNotContain("Usage", printed);
        }

        [Fact]
        public void ScannerTokenizesForACaller()
        {
            Assert.Equal(new[] { "IDENTIFIER ARR", "INDEX [2]", "OPERATOR =", "NUMBER -3", "IDENTIFIER M",
                                 "OPERATOR =", "MATRIX (1 2)", "EOFILE " },
                         Tokens("ARR[2] = -3 M=(1 2)"));
            // A doubled quote inside a string becomes &quot;, and a string without a closing quote
            // ends at the end of the input.
            Assert.Equal(new[] { "STRING \"a&quot;b\"", "EOFILE " }, Tokens("\"a\"\"b"));
            Assert.Equal(new[] { "STRING \"a\"", "EOFILE " }, Tokens("\"a"));
            // A comment without an end marker runs to the end of the input, so it produces no
            // tokens. Unclosed indexes and matrices likewise keep only what was read.
            Assert.Equal(new[] { "EOFILE " }, Tokens("/* a"));
            Assert.Equal(new[] { "INDEX [1", "EOFILE " }, Tokens("[1"));
            Assert.Equal(new[] { "MATRIX (2", "EOFILE " }, Tokens("(2"));
        }

        [Fact]
        public void ScannerReadsFilesCountsLinesAndGobblesHexBytes()
        {
            string input = TempPath("in.fhx");
            File.WriteAllText(input, "A { 0A 1B\n\n  2C } B C");
            FHXScanner scanner = new FHXScanner();
            scanner.OpenFile(input);
            // The three calls reach A, the opening brace and 0A. GobbleHexBytes then consumes
            // bytes up to the closing brace, which leaves ENDNODE as the current token.
            scanner.GetToken();
            scanner.GetToken();
            scanner.GetToken();
            Assert.True(scanner.IsHexByte());
            scanner.GobbleHexBytes();
            Assert.Equal(FHXScanner.TokenType.ENDNODE, scanner.GetTokenType());
            Assert.Equal(FHXScanner.TokenType.IDENTIFIER, scanner.GetToken());
            Assert.Equal("B", scanner.TokenValueString());
            Assert.Equal(3, scanner.GetLineNum());
            scanner.CloseFile();

            // A hex byte must be exactly two hex digits.
            Assert.False(FHXScanner.IsHexByte("A"));
            Assert.False(FHXScanner.IsHexByte("0AB"));
            Assert.False(FHXScanner.IsHexByte("0G"));
        }

        [Fact]
        public void StringsAreEscapedAndAdjacentStringsJoined()
        {
            Assert.Equal(new[] { "STRING \"a&amp;b&lt;c&gt;&apos;d&quot;e&quot;f\"", "STRING \"\"", "EOFILE " },
                         Tokens("\"a&b<c>'d\"\"e\"\"f\" \"\""));
            // The line break inside the string is kept. The adjacent strings one\ntwo" and three
            // are joined into one value.
            Assert.Contains("<t>one\ntwo&quot;three</t>", Convert("X { T=\"one\ntwo\"\"\" \"three\" }"));
        }

        [Fact]
        public void CommentsAreDroppedAndASlashAloneIsAnOperator()
        {
            // Text inside a comment, even a spaced "* /" or a quote, is dropped. A slash on its
            // own and the run +* are operator tokens.
            Assert.Equal(new[] { "IDENTIFIER a", "IDENTIFIER b", "OPERATOR /", "IDENTIFIER c", "OPERATOR +*",
                                 "EOFILE " },
                         Tokens("a /* x * / \"y\" */ b / c +*"));
        }

        [Fact]
        public void AMinusStartsANumberAndNumbersAreLoose()
        {
            // A minus sign starts a number and takes the following letters with it. Colons and
            // commas stay inside a number, identifiers may contain underscores, digits and
            // hyphens, and a lone underscore is an operator.
            Assert.Equal(new[] { "NUMBER -abc", "NUMBER 12:30,5", "OPERATOR +", "IDENTIFIER x_1-y", "OPERATOR _",
                                 "EOFILE " },
                         Tokens("-abc 12:30,5 + x_1-y _"));
        }

        [Fact]
        public void HeaderKeysBecomeAttributesAndBlocksNest()
        {
            // Element names come out in lower case, key=value pairs in a header become attributes,
            // and "B= {" nests a child element. The trailing "= Y { }" produces no element, so
            // only a and z appear at the top level.
            XElement fhx = XDocument.Parse(Convert("A K=\"s\" N=5 { B= { C=1 } D X=Y { E=V } } Z { } = Y { }")).Root;
            XElement a = fhx.Element("a");
            Assert.Equal(new[] { "a", "z" }, fhx.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("s", (string)a.Attribute("k"));
            Assert.Equal("5", (string)a.Attribute("n"));
            Assert.Equal("1", (string)a.Element("b").Element("c"));
            Assert.Equal("Y", (string)a.Element("d").Attribute("x"));
            Assert.Equal("V", (string)a.Element("d").Element("e"));
        }

        [Fact]
        public void HexBytesAreWrittenAsTextWithALineBreakAfterEvery21FurtherBytes()
        {
            string Hex(int first, int count) => string.Join(" ", Enumerable.Range(first, count).Select(i => i.ToString("D2")));
            // For 45 bytes, the first line holds 23 bytes, the next holds 21, and the last holds
            // 1, which adds up to 45. Continuation lines are indented by two spaces.
            string expected = Hex(0, 23) + Environment.NewLine + "  " + Hex(23, 21) + Environment.NewLine + "  44";
            Assert.Contains("<data>" + Environment.NewLine + expected + "</data>", Convert("D { DATA {" + Hex(0, 45) + "} }"));
            // Even a single byte is placed on a new line after the opening tag.
            Assert.Contains("<one>" + Environment.NewLine + "07</one>", Convert("D { ONE { 07 } }"));
        }

        [Fact]
        public void Utf16InputWithAByteOrderMarkIsRead()
        {
            // File.WriteAllText with Encoding.Unicode writes a byte order mark, and the non-ASCII
            // letters must survive the conversion.
            Assert.Contains("<n>Größe</n>", Convert("A { N=\"Größe\" }", Encoding.Unicode));
        }
    }
}
