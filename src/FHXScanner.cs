/*
 * Splits FHX text, read from a file line by line or from one string, into tokens: identifiers,
 * numbers, quoted strings, bracketed index and matrix runs, braces and operators. A 256-entry
 * character class table drives GetToken, which skips whitespace, dispatches on the class of the
 * current character and loops past comments. Every reader shares one lookahead character, ch,
 * which GetChar refills from the current line buffer. File mode feeds a '\n' between lines, and
 * both modes signal end of input with a sentinel character. OpenFile or OpenString must run first
 * so ch holds the first character; callers then read the token through TokenValueString and
 * GetTokenType.
 */
using System;
using System.Text;
using System.IO;

namespace CyneNia.FhxToXml2005
{
    public class FHXScanner
    {
        /// <summary>
        /// Classes looked up per character by CharCode; SPECIAL covers every code not given another
        /// class, and EOF_CODE belongs only to the sentinel character.
        /// </summary>
        public enum CharType { LETTER, DIGIT, SPECIAL, SYMBOL, QUOTE, LEFTBRACE, RIGHTBRACE, 
		                       LEFTSQBRACKET, RIGHTSQBRACKET, LEFTBRACKET, RIGHTBRACKET, WHITESPACE, EQUALS, EOF_CODE};

        /// <summary>
        /// COMMENT is produced internally but never returned by GetToken, which loops past it;
        /// STARTNODE and ENDNODE are the braces that open and close a nested block.
        /// </summary>
        public enum TokenType { EOFILE, IDENTIFIER, NUMBER, OPERATOR, STRING, COMMENT, INDEX, STARTNODE, ENDNODE, MATRIX};

        const int MAXTOKEN = 32000;
        const int MAXLINE = 10000;
        /// <summary>
        /// Sentinel stored in ch when input runs out; charTable maps it to EOF_CODE, and several
        /// loops also test for it directly so unterminated strings, comments and brackets stop
        /// there.
        /// </summary>
        const char EOF_CHAR = (char)127;

        private FHXScanner.TokenType tokenTy;
        /// <summary>
        /// Indexed by character code, so CharCode covers codes 0 to 255.
        /// </summary>
        private CharType[] charTable = new CharType[256];
        /// <summary>
        /// Text of the current token, cleared at the start of each GetToken and read back by
        /// TokenValueString and IsHexByte.
        /// </summary>
        private StringBuilder token = new StringBuilder("");
        private char[] sourceBuffer;
        private int sourceBufferIdx;
        private int sourceBufferIdxLength;
        /// <summary>
        /// One-character lookahead: each reader leaves ch on the first character after its token,
        /// which is where the next GetToken starts.
        /// </summary>
        private char ch;
        private StreamReader sr;

        long ftellLinePos;
        /// <summary>
        /// Physical line number of the line held in sourceBuffer, counting skipped empty lines: for
        /// lines 'a', '', 'b' the reads set it to 1, then to 2 and 3 as the empty line is skipped.
        /// </summary>
        long lineNum;
        /// <summary>
        /// True after OpenString, so reaching the end of the buffer ends input instead of reading
        /// another line.
        /// </summary>
        bool  bStrParse;
 
        public FHXScanner()
        {
            int index;
            char ch;

            // Digits and letters are classified with char methods over codes 0 to 255; the
            // punctuation assignments below then overwrite entries, so they win.
            for (index = 0; index < 256; index++)
            {
                ch = (char)index;
                if (char.IsDigit(ch))
                {
                    charTable[index] = CharType.DIGIT;
                }
                else if (char.IsLetter(ch))
                {
                    charTable[index] = CharType.LETTER;
                }
                else
                {
                    charTable[index] = CharType.SPECIAL;
                }
            }

            charTable[EOF_CHAR] = CharType.EOF_CODE;
            charTable[34]  = CharType.QUOTE;
            charTable[123] = CharType.LEFTBRACE;
            charTable[125] = CharType.RIGHTBRACE;
            charTable[91]  = CharType.LEFTSQBRACKET;
            charTable[93]  = CharType.RIGHTSQBRACKET;
            charTable[40]  = CharType.LEFTBRACKET;
            charTable[41]  = CharType.RIGHTBRACKET;
            // Line feed must be whitespace because GetChar yields it between file lines.
            charTable[32]  = CharType.WHITESPACE;
            charTable[ 9]  = CharType.WHITESPACE;
            charTable[10]  = CharType.WHITESPACE;
            charTable[13]  = CharType.WHITESPACE;
            // '=' gets its own class but GetToken has no case for it, so it falls to GetSpecial
            // and becomes a one-character OPERATOR.
            charTable[61]  = CharType.EQUALS;
            

            // Only these characters form multi-character OPERATOR runs; '-' among them is diverted
            // to GetNumber by GetToken.
            char[] symArray = {'+', '-', '*', '/', '%', '^', '&', '|'};
            for (int i = 0; i < symArray.GetLength(0); i++)
            {
                charTable[symArray[i]] = CharType.SYMBOL;
            }
        }
        public int OpenFile(String fname)
        {
            sr = new StreamReader(fname, Encoding.UTF8);
            // With an empty buffer the priming GetChar must read the first line and yields '\n',
            // which the first GetToken skips as whitespace.
            sourceBufferIdxLength = 0;
            sourceBufferIdx = 0;
            bStrParse = false;
            lineNum = 0;
            // Primes ch so that the first GetToken sees a character.
            GetChar();

            return 1;
        }
        public void CloseFile()
        {
            sr.Close();
        }
        /// <summary>
        /// Scans a single string in place of a file; lineNum keeps whatever value it had.
        /// </summary>
        public int OpenString(String source)
        {
            sourceBufferIdxLength = source.Length;
            sourceBuffer = source.ToCharArray();
            sourceBufferIdx = 0;
            bStrParse = true;
            GetChar();
            return 1;
        }
        /// <summary>
        /// Reads the next non-empty line into sourceBuffer, counting each skipped empty line in
        /// lineNum, and returns false once the reader reports end of stream. The line terminator is
        /// not stored; GetChar supplies '\n' in its place.
        /// </summary>
        private bool GetSourceLine()
        {
            lineNum ++;

            String  aString = sr.ReadLine();

            while (aString != null)
            {
                if (aString.Length == 0)
                {
                    lineNum ++;
                    aString = sr.ReadLine();
                }
                else
                {
                    break;
                }
            }

            if (aString == null)
            {
                return false;
            }
            else
            {
                sourceBufferIdxLength = aString.Length;
                sourceBuffer = aString.ToCharArray();
                sourceBufferIdx = 0;
                return true;
            }
        }
        /// <summary>
        /// Advances ch by one character. At the end of a line in file mode it loads the next line
        /// and returns '\n' first, leaving sourceBufferIdx at 0 so that line's first character
        /// comes next; in string mode, or when no line is left, ch becomes EOF_CHAR and stays so on
        /// further calls.
        /// </summary>
        private void GetChar()
        {
            if (sourceBufferIdx == sourceBufferIdxLength)
            {
                if (bStrParse || !GetSourceLine())
                {
                    ch = EOF_CHAR;
                    return;
                }
                else
                {
                    sourceBufferIdx = 0;
                    ch = '\n';
                }
            }
            else
            {
                ch = sourceBuffer[sourceBufferIdx++];
            }
        }
        private void SkipWhiteSpace()
        {
            while (CharCode(ch) == CharType.WHITESPACE)
            {
                GetChar();
            }
            return;
        }
        public FHXScanner.TokenType GetToken()
        {
        
        //  After processing a potentially comment token, we 
        //  loop back again to ignore the comment.

            do {
                SkipWhiteSpace();

            //  start a new token

                token.Length = 0;
                switch (CharCode(ch))
                {
                    case CharType.LETTER:
                        GetIdentifier();
                        break;
                    case CharType.DIGIT:
                        GetNumber();
                        break;
                    case CharType.SYMBOL:
                        // A leading '-' is read as a number, so '-12' is one NUMBER token; a lone
                        // '-' also becomes a NUMBER whose text is '-'.
                        if (ch == '-')
                            GetNumber();
                        else
                            GetOperator();
                        break;
                    case CharType.QUOTE:
                        GetString();
                        break;
                    case CharType.LEFTSQBRACKET:
                        GetIndex();
                        break;
                    case CharType.LEFTBRACKET:
                        GetMatrix();
                        break;
                    case CharType.EOF_CODE:
                        tokenTy = TokenType.EOFILE;
                        break;
                    default:
                        GetSpecial();
                        break;
                }
            } while (tokenTy == TokenType.COMMENT);
            return tokenTy;
        }
        private CharType CharCode(char ch)
        {
            return charTable[ch];
        }
        /// <summary>
        /// Identifiers may contain letters, digits, '_' and '-', so 'A-B_1' is one token; this is
        /// entered only on a letter.
        /// </summary>
        private void GetIdentifier()
        {
            while (CharCode(ch) == CharType.LETTER || 
                   CharCode(ch) == CharType.DIGIT  || 
                   ch == '_' || ch == '-')
            {
                token.Append (ch);
                GetChar();
            }
            tokenTy = TokenType.IDENTIFIER;
        }
        /// <summary>
        /// Accepts letters and '.', ',', '+', '-', ':', '_' besides digits, so text such as
        /// '1.5e+3' or '10:20' stays one NUMBER token; no numeric value is checked.
        /// </summary>
        private void GetNumber() 
        {
            while (CharCode(ch) == CharType.DIGIT || 
                   CharCode(ch) == CharType.LETTER ||
                   ch == '.' || ch == ',' || ch == '+' || ch == '-' || ch == ':' || 
                   ch == '_')
            {
                token.Append(ch);
                GetChar();
            }
            tokenTy = TokenType.NUMBER;
        }

        private void GetOperator()
        {
            char lastChar = ' ';

            while (CharCode(ch) == CharType.SYMBOL)
            {
                token.Append (ch);
                // lastChar starts as a space, so a leading '*' never opens a comment.
                if (ch == '*' && lastChar == '/')
                {
                    GetComment();
                    return;
                }
                else
                {
                    lastChar = ch;
                    GetChar();
                }
            }
            tokenTy = TokenType.OPERATOR;
        }
        private void GetComment()
        {
            char lastChar = ' ';

            GetChar();

            // An unterminated comment ends at the end of input.
            while (!(ch == '/' && lastChar == '*') && ch != EOF_CHAR)
            {
                lastChar = ch;
                token.Append(ch);
                GetChar();
            }
            token.Append(ch);
            GetChar();

            tokenTy = TokenType.COMMENT;
        }
        /// <summary>
        /// Builds the token as quoted text with XML special characters replaced by entity
        /// references, '\r' dropped and other control characters below 32 written as '&amp;#0',
        /// their code and ';'. Two quotes in a row stand for one quote: input "a""b" gives the
        /// token "a&amp;quot;b". The result starts and ends with '"', which the converter strips.
        /// </summary>
        private void GetString()
        {
            Boolean stop = true;
            token.Append(ch);
            GetChar();

            //  process the string
            while (ch != '"' && ch != EOF_CHAR) { 
                stop = true;
                
                if (ch == '&') {
                   token.Append("&amp;");
                }
                else if (ch == '<') {
                      token.Append("&lt;");
                }
                else if (ch == '>') {
                    token.Append("&gt;");
                }
                else if (ch == '\"') {
                    token.Append("&quot;");
                }
                else if (ch == '\'') {
                    token.Append("&apos;");
                }
                else if (ch == '\t' || ch == '\n') {
                    token.Append(ch);
                }
                else if (ch == '\r') {
                    ; // remove eol  
                }
                else if (ch < 32) {
                    token.AppendFormat("&#0{0};", (int)ch);
                }
                else {
                    token.Append(ch);
                }

                GetChar();
            }

            // Steps past the closing quote; if another quote follows at once, the pair was an
            // escaped quote and scanning continues in the loop below.
            GetChar();

            if (ch == '"') {
                token.Append("&quot;");
                GetChar();
                stop = false;
            }

            // Each further segment is escaped the same way and ends at the next quote not directly
            // followed by another.
            while (!stop) {
                while (ch != '"' && ch != EOF_CHAR) { 
                    
                    if (ch == '&') {
                       token.Append("&amp;");
                    }
                    else if (ch == '<') {
                          token.Append("&lt;");
                    }
                    else if (ch == '>') {
                        token.Append("&gt;");
                    }
                    else if (ch == '\"') {
                        token.Append("&quot;");
                    }
                    else if (ch == '\'') {
                        token.Append("&apos;");
                    }
                    else if (ch == '\t' || ch == '\n') {
                        token.Append(ch);
                    }
                    else if (ch == '\r') {
                        ; // remove eol  
                    }
                    else if (ch < 32) {
                        token.AppendFormat("&#0{0};", (int)ch);
                    }
                    else {
                        token.Append(ch);
                    }

                    GetChar();
                }

                GetChar();

                if (ch == '"') {
                    token.Append("&quot;");
                    GetChar();
                } else {
                    stop = true;
                }
            }
            token.Append("\"");

            tokenTy = TokenType.STRING;
        }
        /// <summary>
        /// Copies everything up to ']' verbatim, including whitespace and line feeds. A missing ']'
        /// ends the token at the end of input.
        /// </summary>
        private void GetIndex()
        {
            token.Append (ch);
            GetChar();
            while (CharCode(ch) != CharType.RIGHTSQBRACKET && ch != EOF_CHAR)
            {
                token.Append (ch);
                GetChar();
            }
            if (ch != EOF_CHAR)
                token.Append (ch);
            GetChar();
            tokenTy = TokenType.INDEX;
        }
        
        /// <summary>
        /// Same as GetIndex for parentheses: everything up to ')' is kept verbatim with no nesting,
        /// so '(1 (2) 3)' ends at the first ')'.
        /// </summary>
        private void GetMatrix()
        {
            token.Append (ch);
            GetChar();
            while (CharCode(ch) != CharType.RIGHTBRACKET && ch != EOF_CHAR)
            {
                token.Append (ch);
                GetChar();
            }
            if (ch != EOF_CHAR)
                token.Append (ch);
            GetChar();
            tokenTy = TokenType.MATRIX;
        }
        
        /// <summary>
        /// Turns one character into a token: braces open and close a node, and any other character,
        /// '=' included, is a one-character OPERATOR.
        /// </summary>
        private void GetSpecial()
        {
            if (CharCode(ch) == CharType.LEFTBRACE)
            {
                tokenTy = TokenType.STARTNODE;
            }
            else if (CharCode(ch) == CharType.RIGHTBRACE)
            {
                tokenTy = TokenType.ENDNODE;
            }
            else
            {
                tokenTy = TokenType.OPERATOR;
            }
            token.Append(ch);
            GetChar();
        }

        public TokenType GetTokenType()
        {
            return tokenTy;
        }

        public String TokenTypeString ()
        {
            switch (tokenTy)
            {
                case TokenType.EOFILE:     return ("EOFILE");
                case TokenType.IDENTIFIER: return ("IDENTIFIER");
                case TokenType.NUMBER:     return ("NUMBER");
                case TokenType.OPERATOR:   return ("OPERATOR");
                case TokenType.STRING:     return ("STRING");
                case TokenType.COMMENT:    return ("COMMENT");
                case TokenType.INDEX:      return ("INDEX");
                case TokenType.STARTNODE:  return ("STARTNODE");
                case TokenType.ENDNODE:    return ("ENDNODE");
                case TokenType.MATRIX:     return ("MATRIX");
                default:                   return ("UNKNOWN"); 
            }
        }
        public String TokenValueString ()
        {
            return token.ToString();
        }
        /// <summary>
        /// True when the current token is exactly two hex digits in either case, such as '0A' or
        /// 'ff'; the converter uses it to spot raw byte data.
        /// </summary>
        public Boolean IsHexByte ()
        {
            return (token.Length == 2 && IsHexChar(token[0]) && IsHexChar(token[1]));
        }
        /// <summary>
        /// Accepts 0-9 and a-f in either case; char.IsDigit also accepts other Unicode decimal
        /// digits.
        /// </summary>
        public static Boolean IsHexChar (char ch)
        {
            if (char.IsDigit(ch))
                return true;
            
            ch = char.ToLower(ch);
            if (ch >= 'a' && ch <= 'f')
                return true;

            return false;
        }
        public static Boolean IsHexByte (String str)
        {
            return (str.Length == 2 && IsHexChar(str[0]) && IsHexChar(str[1]));
        }

        public long GetLinePosition()
            { return ftellLinePos; }

        /// <summary>
        /// The count follows GetChar, so after a token that ends a line it already names the
        /// following line.
        /// </summary>
        public long GetLineNum()
            { return lineNum; }

        /// <summary>
        /// Skips tokens until a closing brace or end of input, leaving that brace as the current
        /// token.
        /// </summary>
        public void GobbleHexBytes()
        {
            do
            {
                GetToken();
            }while(GetTokenType() != TokenType.ENDNODE && GetTokenType() != TokenType.EOFILE);
        }
    }
}
