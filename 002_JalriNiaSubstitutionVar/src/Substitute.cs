/*
 * Turns a template string into output text. getOutput stores the output language in static state,
 * and ReadLine scans the input into text, variable and function expressions whose outputs are
 * concatenated in order. A function's argument is scanned again by ReadLine when DRAROVIOFuncArg
 * is built, so nesting works by recursion through ProcessFunc. The stored language is shared by
 * every caller of the class. The three-argument getOutput turns any failure into a logged error
 * and returns the input unchanged.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using log4net;

namespace JalriNia.SubstitutionVar
{
    /// <summary>
    /// Summary description for Substitute.
    /// </summary>
    public class Substitute
    {
        
        /// <summary>
        /// "log4net" logger
        /// </summary>
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string getOutput(string input, string language)
        {
            // A bare code such as "de" becomes "de-de"; Formatter applies the same rule.
            if (language.IndexOf("-") == -1)
            {
                language = language + "-" + language;
            }
            // This must be set before ReadLine, because ProcessFunc copies outLanguage into every
            // DRAROVIOFunction it builds, including the nested ones that DRAROVIOFuncArg parses.
            outLanguage = language;

            string output = "";
		

            // An empty input yields no expressions, so the result is "" rather than null.
            System.Collections.ArrayList lineExpressions = Substitute.ReadLine(input);
            System.Collections.IEnumerator expressions = lineExpressions.GetEnumerator();
			
            while(expressions.MoveNext())
            {                                				
                // A null expression output adds nothing, because concatenating null leaves the
                // string unchanged.
                output += ((JalriNia.SubstitutionVar.IExpression)expressions.Current).GetOutPut();
            }


            return output;
        }


        /// <summary>
        /// get Output from exported data
        /// </summary>
        /// <param name="input"></param>
        /// <param name="language"></param>
        /// <param name="infoLog"></param>
        /// <returns></returns>
        public static string getOutput(string input, string language, Object infoLog)
        {
            // Any exception from parsing or formatting, including those Formatter raises for bad
            // values, is logged, and the untouched input is returned instead of partial output.
            try
            {
                return getOutput(input, language);
            }
            catch (Exception exp)
            {
                log.Error(exp);
                return input;
            }
        }

        /// <summary>
        /// Splits input into expressions in source order: DRAROVIOVar for $name$, DRAROVIOFunction for
        /// /name(arg) and DRAROVIOText for everything else. Every branch must move loc forward or the
        /// loop never ends.
        /// </summary>
        public static System.Collections.ArrayList ReadLine(string input)
        {

            char[] inputCh = input.ToCharArray();
                
            System.Collections.ArrayList lineExpressions = new System.Collections.ArrayList();
				
            JalriNia.SubstitutionVar.IExpression expression;
            int loc = 0;
            while(loc < inputCh.Length)
            {
                int i = 0;
                switch(inputCh[loc])
                {
                    case VAR_LIMITER:
                        // A '$' starts a variable only when another '$' lies at least two
                        // characters later. Example: "$a$" is a variable, while "$$" and a lone
                        // "$" are text.
                        if(IsVar(inputCh, loc))
                        {
                            expression = ProcessVar(inputCh, loc, out i);
                            lineExpressions.Add(expression);
                            expression = null;
                            loc = i;
                        }
                        else
                        {
                            expression = ProcessText(inputCh, loc, out i);
                            lineExpressions.Add(expression);
                            expression = null;
                            loc = i;
                        }
                        break;
                    case FUNC_START:
                        // A '/' that does not start a known function is emitted as its own text,
                        // and scanning resumes at the next character. Example: "//upper(x)" gives
                        // "/", then an empty text, then "X".
                        if(IsFunc(inputCh, loc))
                        {
                            expression = ProcessFunc(inputCh, loc, out i);
                            lineExpressions.Add(expression);
                            expression = null;
                            loc = i;
                        }
                        else
                        {
                            expression = new JalriNia.SubstitutionVar.DRAROVIOText("/");
                            lineExpressions.Add(expression);
                            loc++;
                            // The bounds check stops a trailing '/' from calling ProcessText at
                            // the end, where it would return null.
                            if(loc < inputCh.Length)
                            {
                                expression = ProcessText(inputCh, loc, out i);
                                lineExpressions.Add(expression);
                                expression = null;
                                loc = i;
                            }
                        }
                        break;
                    default:
                        expression = ProcessText(inputCh, loc, out i);
                        lineExpressions.Add(expression);
                        expression = null;
                        loc = i;
                        break;
                }
            }

            return lineExpressions;
        }

        private static void PrintValues( System.Collections.IEnumerable arrStringLst )
        {
            System.Collections.IEnumerator myEnumerator = arrStringLst.GetEnumerator();
            while ( myEnumerator.MoveNext() )
            {
                string[][] s = ( string[][] ) myEnumerator.Current; 
                System.Console.Write( "\t{0} - {1}", s[0][0],s[0][1] );
            }
            System.Console.WriteLine();
        }

        /// <summary>
        /// The name is everything between this '$' and the next '$' found two or more characters
        /// on, and toIndex points just past the closing sign. Example: "$x$ y" gives name "x" and
        /// toIndex 3. Nothing between the signs is checked, so a name may contain spaces, slashes
        /// or parentheses.
        /// </summary>
        private static JalriNia.SubstitutionVar.IExpression ProcessVar(char[] inputCh, int fromIndex, out int toIndex)
        {
            toIndex = 0;
            JalriNia.SubstitutionVar.IExpression expression = null;
			
            string str = new string(inputCh);
            toIndex = (str.IndexOf(VAR_LIMITER, fromIndex+2)+1);
            str = str.Substring(fromIndex+1, ((str.IndexOf(VAR_LIMITER, fromIndex+2))-(fromIndex+1)));

            expression = new JalriNia.SubstitutionVar.DRAROVIOVar(str);

            return expression;
        }

        /// <summary>
        /// The name runs from after '/' to the first '(', and the argument runs from there to its
        /// balancing ')', so nested parentheses stay inside the argument. Example: "/upper(a(b)c)x"
        /// gives name "upper", argument "a(b)c" and toIndex 13. With no balancing ')', the argument
        /// runs to the end of the input and toIndex lands past it, ending the scan.
        /// </summary>
        private static JalriNia.SubstitutionVar.IExpression ProcessFunc(char[] inputCh, int fromIndex, out int toIndex)
        {

            JalriNia.SubstitutionVar.IExpression expression;
            string funcName = null;
            string funcArg = null;

            string str = new string(inputCh);
            int funcOpenLoc = str.IndexOf(FUNC_OPEN, fromIndex);
            int funcEndLoc = getFunctionEndPosition(inputCh, funcOpenLoc);

            toIndex = funcEndLoc+1;

            funcName = str.Substring(fromIndex+1, funcOpenLoc-(fromIndex+1));
            funcArg = str.Substring(funcOpenLoc+1, funcEndLoc-(funcOpenLoc+1));

            expression = new JalriNia.SubstitutionVar.DRAROVIOFunction(funcName,funcArg,outLanguage);
            
            return expression;
        }

        /// <summary>
        /// Returns the index of the ')' that balances the '(' at fromIndex; depth starts at one for
        /// that '('. Example: in "(a(b)c)" the counts become equal at index 6.
        /// </summary>
        private static int getFunctionEndPosition(char[] inputCh, int fromIndex)
        { 
            // counters for open and close parentheses:
            int openCount = 1;
            int closeCount = 0;

            // possible to remove paranthesis manually
            // typing / funcName ( arg ) / statement, but it is
            // strongly recommended writing ~~ / funcName (arg) / ~~
            // Start searching for closing parenthesis from position directly
            // after opening parenthesis:
            for (int charCount = fromIndex+1; charCount < inputCh.Length; charCount ++)
            {
                // check if it is the open parenthesis:
                // increment counter and go to next character:
                if (inputCh[charCount].Equals(FUNC_OPEN))
                {
                    openCount++;
                }
                // check if it is the close parenthesis:
                // increment counter too:
                else if (inputCh[charCount].Equals(FUNC_CLOSE))
                {
                    closeCount++;
                }
                // check difference between counters:
                // if they are equal - function is finished and we return index:
                if (closeCount - openCount == 0)
                {
                    return charCount;
                }
            }
            // something is wrong - if this return is reached
            return inputCh.Length;
        }

        /// <summary>
        /// Collects plain text from fromIndex and stops before the next function start or, when a
        /// variable can follow, before a '$'; otherwise it runs to the end. toIndex is where
        /// ReadLine resumes. Example: "ab$x$" returns "ab" with toIndex 2.
        /// </summary>
        private static JalriNia.SubstitutionVar.IExpression ProcessText(char[] inputCh, int fromIndex, out int toIndex)
        {
                
            toIndex = 0;
            bool returnFlag = false;
            JalriNia.SubstitutionVar.IExpression textExp = null;

            for(int i = fromIndex; i<inputCh.Length; i++)
            {
                switch(inputCh[i])
                {
                    case VAR_LIMITER:
                        // IsVar is checked from the run's start, not from i, so a run that began
                        // at a '$' rejected by IsVar never splits here.
                        if(IsVar(inputCh, fromIndex))
                        {
                            string tempStr = new string(inputCh);
                            textExp = new JalriNia.SubstitutionVar.DRAROVIOText(tempStr.Substring(fromIndex, i-fromIndex));
                            returnFlag = true;
                            toIndex = i;
                        }
                        break;
                    case FUNC_START:
                        if(IsFunc(inputCh, i))
                        {
                            string tempStr = new string(inputCh);
                            textExp = new JalriNia.SubstitutionVar.DRAROVIOText(tempStr.Substring(fromIndex, i-fromIndex));
                            toIndex = i;
                            returnFlag = true;
                        }
                        else
                        {
                            textExp = new JalriNia.SubstitutionVar.DRAROVIOText("//");
                            toIndex = toIndex+2;
                        }
                        break;
                }
                // At the last character with no split found, the rest of the input becomes one
                // text and toIndex moves past the end.
                if(i == inputCh.Length-1 && !returnFlag)
                {
                    string tempStr = new string(inputCh);
                    textExp = new JalriNia.SubstitutionVar.DRAROVIOText(tempStr.Substring(fromIndex, (i-fromIndex)+1));
                    toIndex = i+1;
                    returnFlag = true;
                }
                if(returnFlag)
                {
                    return textExp;
                }
            }
					
            // Reached only when fromIndex is at or past the end, which ReadLine's loop condition
            // and bounds check prevent.
            return null;
        }

        /// <summary>
        /// True when '/' is followed by a known function name and a '(', with some ')' at least
        /// three places on. A second '/' right after rules it out. The name is taken up to the
        /// first '(' at least two places on, so it is never empty. Example: "/UPPER(x)" matches
        /// case-insensitively, and "/upper x" does not.
        /// </summary>
        private static bool IsFunc(char[] inputCh, int fromIndex)
        {
            string tempStr = new string(inputCh);
                
            if(inputCh.Length > fromIndex+1 && inputCh[fromIndex+1] == FUNC_START)
            {
                return false;
            }
            else
            {
                if(inputCh.Length >= fromIndex+4 && tempStr.IndexOf(FUNC_OPEN, fromIndex+2) != -1 
                    && tempStr.IndexOf(FUNC_CLOSE, fromIndex+3) != -1)
                {
                    int r1 = fromIndex+1;
                    int r2 = tempStr.IndexOf(FUNC_OPEN, fromIndex+2);
                    string strFuncName = tempStr.Substring(r1, r2-r1);
					
                    if(JalriNia.SubstitutionVar.DRAROVIOFunction.IsFunc(strFuncName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Requires at least three characters from fromIndex and a '$' at fromIndex+2 or beyond;
        /// the character at fromIndex itself is not examined.
        /// </summary>
        public static bool IsVar(char[] inputCh, int fromIndex)
        {
            string tempStr = new string(inputCh);

            if(inputCh.Length >= fromIndex+3 && tempStr.IndexOf(VAR_LIMITER, fromIndex+2) != -1)
            {
                return true;
            }
			
            return false;
        }

        private const char FUNC_START = '/';
        private const char FUNC_OPEN = '(';
        private const char FUNC_CLOSE = ')';
        private const char VAR_LIMITER = '$';        
        /// <summary>
        /// Set by getOutput and read by ProcessFunc; it keeps its last value between calls.
        /// </summary>
        private static string outLanguage = null;
        
    }
}
