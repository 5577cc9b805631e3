/*
 * Converts an FHX file named on the command line into an XML file in which each top-level
 * identifier becomes an element under a <fhx> root. One static scanner and one static writer are
 * shared by every method. Main reads top-level items while the current token is an identifier;
 * element takes the item's name and hands off to elementTail. elementTail writes the opening tag
 * with name=value attributes, then recursively walks the brace-enclosed body, turning assignments
 * into child elements and nested blocks into nested elements, until the closing brace.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;

namespace CyneNia.FhxToXml2005
{
    class FhxToXml
    {
        static StreamWriter sw;
        static FHXScanner   scanner = new FHXScanner();
        
        [STAThread]
        static void Main(string[] args)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("FhxToXml2005 V{0}", assembly.GetName().Version.ToString());

            // '-v' alone prints the assembly version and exits.
            if (args.Length == 1 && args[0] == "-v")
            {
                System.Console.WriteLine(sb);
                return;
            }
            if (args.Length == 2)
            {
                try
                {
                    if (System.IO.File.Exists (args[0]))
                    {
                        scanner.OpenFile(args[0]);

                        // Overwrites any existing output file rather than appending.
                        sw = new System.IO.StreamWriter(args[1], false, UTF8Encoding.UTF8);
                        sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                        sw.WriteLine("<fhx>");

                        scanner.GetToken();
                        // Stops at the first top-level token that is not an identifier, end of
                        // input included, and closes the root there.
                        while (scanner.GetTokenType() == FHXScanner.TokenType.IDENTIFIER)
                        {
                            element (scanner, 1);
                            // Steps past the closing brace that elementTail leaves as the current
                            // token.
                            scanner.GetToken();
                        }

                        scanner.CloseFile();

                        sw.WriteLine("</fhx>");
                        sw.Close();
                    }
                    else
                    {
                        System.Console.WriteLine("File " + args[0] + " does not exist.");
                    }
                }
                catch (Exception exp)
                {
                    // Any exception, including one from opening or writing files, is reported by
                    // its message only.
                    System.Console.WriteLine(exp.Message);
                }
            }
            else
            {
                System.Console.WriteLine("Usage: FhxToXml2005 <fhx_file> <xml_file>");
            }
        }

        /// <summary>
        /// Lowercases the item keyword for the tag name, so 'MODULE' becomes &lt;module&gt;.
        /// </summary>
        static void element (FHXScanner scanner, int level)
        {
            String      itemType;
            long        lineNum;
            long        linePos;

            itemType = scanner.TokenValueString().ToLower();
            lineNum = scanner.GetLineNum();
            linePos = scanner.GetLinePosition();
            scanner.GetToken();
            elementTail(scanner,itemType, level, lineNum, linePos);

            return;
        }
        /// <summary>
        /// Expects the sequence name, '=', value. The second GetToken skips the '=' without
        /// checking it. A STRING token already carries its own quotes and escaping; any other value
        /// is escaped and wrapped in quotes.
        /// </summary>
        static String keyAttribute (FHXScanner scanner, int level)
        {
            String   keyName;
            String   attribute = "";

            keyName = scanner.TokenValueString().ToLower();
            scanner.GetToken();
            scanner.GetToken();
            if (scanner.GetTokenType() == FHXScanner.TokenType.STRING)
            {
                attribute = String.Format (" {0}={1}", keyName, scanner.TokenValueString());
            }
            else
            {
                attribute = String.Format (" {0}=\"{1}\"", keyName, System.Security.SecurityElement.Escape(scanner.TokenValueString()));
            }
            // Leaves the scanner on the token after the value, which is the next attribute name or
            // '{'.
            scanner.GetToken();
            return attribute;
        }
        /// <summary>
        /// Entered with the current token just after the element name. Tokens before '{' are read
        /// as name=value attributes; inside the braces each entry starts with a name and is written
        /// by the branches below, until '}', which stays the current token for the caller to step
        /// past.
        /// </summary>
        static void elementTail (
            FHXScanner scanner,
            String     itemType,
            int        level,
            long       lineNum,
            long       linePos)
        {
            Int32 colCount = 1;

            sw.Write("<");
            sw.Write(itemType);
            while (scanner.GetTokenType() != FHXScanner.TokenType.STARTNODE &&
                   scanner.GetTokenType() != FHXScanner.TokenType.EOFILE)
            {
                sw.Write(keyAttribute(scanner, level));
            }
            sw.WriteLine(">");
            scanner.GetToken();
            while (scanner.GetTokenType() != FHXScanner.TokenType.ENDNODE &&
                   scanner.GetTokenType() != FHXScanner.TokenType.EOFILE)
            {
                String keyName;
                String keyValue;

                keyName = scanner.TokenValueString().ToLower();
                lineNum = scanner.GetLineNum();
                linePos = scanner.GetLinePosition();
                scanner.GetToken();
                // A name followed by an operator, normally '=', is an assignment whose value token
                // decides the output.
                if (scanner.GetTokenType() == FHXScanner.TokenType.OPERATOR)
                {
                    lineNum = scanner.GetLineNum();
                    linePos = scanner.GetLinePosition();
                    scanner.GetToken();
                    // 'name={' opens a nested element without attributes, since elementTail's
                    // attribute loop ends at once on the current '{'.
                    if (scanner.GetTokenType() == FHXScanner.TokenType.STARTNODE)
                    {
                        elementTail (scanner, keyName, level-1, lineNum, linePos);
                        scanner.GetToken();
                    }
                    else if (scanner.GetTokenType() == FHXScanner.TokenType.STRING)
                    {
                        sw.Write("<");
                        sw.Write(keyName);
                        sw.Write(">");

                        // Adjacent strings are joined into one text node, each with its outer
                        // quotes removed: "ab" "cd" gives abcd. The text was already escaped by
                        // the scanner.
                        do
                        {
                            keyValue = scanner.TokenValueString();
                            sw.Write (keyValue.Substring(1,keyValue.Length-2));
                            scanner.GetToken();
                        } while (scanner.GetTokenType() == FHXScanner.TokenType.STRING);

                        sw.Write("</");
                        sw.Write(keyName);
                        sw.WriteLine(">");
                    }
                    else
                    {
                        sw.Write("<");
                        sw.Write(keyName);
                        sw.Write(">");

                        // Other values, such as numbers or identifiers, are escaped here because
                        // the scanner leaves them raw.
                        keyValue = scanner.TokenValueString();
                        sw.Write(System.Security.SecurityElement.Escape(keyValue));
                        sw.Write("</");
                        sw.Write(keyName);
                        sw.WriteLine(">");

                        scanner.GetToken();
                    }
                }
                else if (scanner.IsHexByte() && FHXScanner.IsHexByte(keyName))
                {
                    sw.Write (keyName);
                    sw.Write (" ");
                    colCount = 1;
                    sw.Write (scanner.TokenValueString());

                    do
                    {
                        scanner.GetToken();
                        if (scanner.GetTokenType() != FHXScanner.TokenType.ENDNODE)
                        {
                            sw.Write (" ");
                            sw.Write (scanner.TokenValueString());
                            if (colCount > 20) {
                                colCount = 0;
                                sw.WriteLine ();
                                sw.Write (" ");
                            }
                            colCount ++;
                        }
                        // The loop ends with '}' as the current token, so the outer while closes
                        // the element right after byte data.
                        if (scanner.GetTokenType() == FHXScanner.TokenType.ENDNODE)
                        {
                            break;
                        }
                    } while (scanner.GetTokenType() != FHXScanner.TokenType.EOFILE);
                }
                else if (scanner.GetTokenType() == FHXScanner.TokenType.ENDNODE && FHXScanner.IsHexByte(keyName))
                {
                    sw.Write (keyName);
                }
                else
                {
                    // Any other name starts a nested element whose attributes are the tokens up to
                    // its '{'; the GetToken after it steps past the nested '}'.
                    elementTail (scanner, keyName, level-1, lineNum, linePos);
                    scanner.GetToken();
                }
            }
            sw.Write("</");
            sw.Write(itemType);
            sw.WriteLine(">");
        }
    }
}
