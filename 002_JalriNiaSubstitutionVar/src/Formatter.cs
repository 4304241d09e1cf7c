using System;
using System.Globalization;

namespace JalriNia.SubstitutionVar
{
    /// <summary>
    /// Summary description for Formatter.
    /// </summary>
    public class Formatter
    {
        private string outLanguage = "en-gb";

        public Formatter(String outLang)
        {
            // A bare language code is doubled into a region form: "en" becomes "en-en", while
            // "en-gb" is kept as it is.
            if(outLang.IndexOf("-") == -1)
            {
                outLang = outLang+"-"+outLang;
            }
            outLanguage = outLang;
        }

        /// <summary>
        /// DRAROVIOFunction split the argument on ',', so the pieces are rejoined with commas before
        /// casing. Example: "a,b" returns "A,B" using the output culture's casing rules.
        /// </summary>
        public string Upper(string[] args)
        {
            string data = null;

            foreach(string arg in args)
            {
                if(data != null)
                {
                    data = data+",";
                }
                data = data+arg;
            }

            CultureInfo provider = null;
            TextInfo textInfo = null;

            try
            {
                provider = new CultureInfo(outLanguage);
                textInfo = provider.TextInfo;
                return textInfo.ToUpper(data);
            }
            finally
            {
                provider = null;
                textInfo = null;
                data = null;
            }
        }

        public string Lower(string[] args)
        {
            // Rejoins the pieces with commas as Upper does, then lowercases them with the output
            // culture's casing rules.
            string data = null;
            
            foreach(string arg in args)
            {
                if(data != null)
                {
                    data = data+",";
                }
                data = data+arg;
            }

            CultureInfo provider = null;
            TextInfo textInfo = null;

            try
            {
                
                provider = new CultureInfo(outLanguage);
                textInfo = provider.TextInfo;
                return textInfo.ToLower(data);
            }
            finally
            {
                provider = null;
                textInfo = null;
                data = null;
            }
        }

        public string Proper(string[] args)
        {
            string data = null;

            foreach(string arg in args)
            {
                if(data != null)
                {
                    data = data+",";
                }
                data = data+arg;
            }
            
            CultureInfo provider = null;
            TextInfo textInfo = null;

            try
            {
                
                provider = new CultureInfo(outLanguage);
                textInfo = provider.TextInfo;
                // Lowercasing first matters because ToTitleCase leaves all-uppercase words
                // unchanged; with it, "JOHN SMITH" becomes "John Smith".
                data = textInfo.ToLower(data);
                return textInfo.ToTitleCase(data);
            }
            finally
            {
                provider = null;
                textInfo = null;
                data = null;
            }
        }

        /// <summary>
        /// Takes a string, a 1-based start and an end position, and returns characters start
        /// through end inclusive. Example: "abcdef,2,4" gives start 1 after the shift and end 4, so
        /// Substring(1, 3) returns "bcd".
        /// </summary>
        public string Mid(string[] args)
        {
            string input = args[0];
            // Both positions are parsed before the try, so a non-numeric start or end raises a
            // plain FormatException rather than the wrapped Mid error.
            int start = int.Parse(args[1]);
            int end = int.Parse(args[2]);
            string outStr = null;

            try
            {
                // Substring start parameter starts with 0, WebFocus Funciton Mid
                // starts substring start index parameter with 1
                start--;

                int stringLength = input.Length;

                // A start past the end is pulled back to the length. Example: "abc,10,12" gives
                // start 3 and end 3, so the result is "".
                if(stringLength < start)
                {
                    start = stringLength;
                }

                // If end is lower than start, set end = whole string, no error
                // If end is bigger than string length, set end = string length
                if(end - start < 0)
                {
                    start = 0;
                    end = stringLength;
                }
                else if(stringLength < end)
                {
                    end = stringLength;
                }

                // calculate new sub string to substring
                outStr = input.Substring(start, end-start);
            }
            catch(Exception exp)
            {
                // createException throws, so outStr is returned only when Substring succeeded.
                this.createException(String.Format("Mid function failed for \"{0}\". Error: {1}", input, exp.Message), exp);
            }
            return outStr;
        }

        /// <summary>
        /// Pieces are a date, a month count and an optional output format; the format is used only
        /// when there are exactly three pieces. The date is parsed with the output culture, so day
        /// and month order follows that language.
        /// </summary>
        public string AddMonths(string[] args)
        {
            string output = null;
            string dt = args[0];
            // The count is parsed outside the try, here and in AddYears and AddDays, so a bad
            // count surfaces as a plain FormatException.
            int months = int.Parse(args[1]);

            CultureInfo provider = null;

            DateTime opDt;

            try
            {
                // Passing false ignores any user overrides of the culture's settings on the
                // machine.
                provider = new CultureInfo(outLanguage, false);
                opDt = Convert.ToDateTime(dt, provider);

                // AddMonths clamps to the last valid day, so the 31st plus one month lands on the
                // last day of a shorter following month.
                opDt = opDt.AddMonths(months);

                if(args.Length.Equals(3))
                {
                    string dtFormat = args[2];
                    output = opDt.ToString(StandardizeFormat(dtFormat), provider);
                }
                else
                {
                    // Without a format piece, the date is written in the current thread culture's
                    // default pattern, not the output culture's.
                    output = opDt.ToString();
                }
            }
            catch(Exception exp)
            {
                this.createException(String.Format("AddMonths: Cannot convert \"{0}\" to Date Time. {1}", dt, exp.Message), exp);
            }
            finally
            {
                provider = null;
            }

            return output;
        }

        /// <summary>
        /// Same shape as AddMonths, with a year count; a 29 February source that lands in a
        /// non-leap year becomes the 28th.
        /// </summary>
        public string AddYears(string[] args)
        {
            string output = null;
            string dt = args[0];
            int years = int.Parse(args[1]);

            CultureInfo provider = null;

            DateTime opDt;

            try
            {
                provider = new CultureInfo(outLanguage, false);
                opDt = Convert.ToDateTime(dt, provider);

                opDt = opDt.AddYears(years);

                if(args.Length.Equals(3))
                {
                    string dtFormat = args[2];
                    output = opDt.ToString(StandardizeFormat(dtFormat), provider);
                }
                else
                {
                    output = opDt.ToString();
                }
            }
            catch(Exception exp)
            {
                this.createException(String.Format("AddYears: Cannot convert \"{0}\" to Date Time. {1}", dt, exp.Message), exp);
            }
            finally
            {
                provider = null;
            }

            return output;
        }

        /// <summary>
        /// Same shape as AddMonths, with a day count; a negative count moves backwards, so -1 from
        /// the first of a month gives the previous month's last day.
        /// </summary>
        public string AddDays(string[] args)
        {
            string output = null;
            string dt = args[0];
            int days = int.Parse(args[1]);

            CultureInfo provider = null;

            DateTime opDt;

            try
            {
                provider = new CultureInfo(outLanguage, false);
                opDt = Convert.ToDateTime(dt, provider);

                opDt = opDt.AddDays(days);

                if(args.Length.Equals(3))
                {
                    string dtFormat = args[2];
                    output = opDt.ToString(StandardizeFormat(dtFormat), provider);
                }
                else
                {
                    output = opDt.ToString();
                }
            }
            catch(Exception exp)
            {
                this.createException(String.Format("AddDays: Cannot convert \"{0}\" to Date Time. {1}", dt, exp.Message), exp);
            }
            finally
            {
                provider = null;
            }

            return output;
        }

        /// <summary>
        /// Args are a date and an optional format, which is used only with exactly two args. Year
        /// and month come from the parsed Gregorian date and are used in the Gregorian calendar.
        /// </summary>
        public string FirstDayOfMonth(string[] args)
        {
            string output = null;
            string dt = args[0];
            CultureInfo provider = null;
            DateTime tempDt;
            DateTime opDt;

            try
            {
                provider = new CultureInfo(outLanguage, false);

                Calendar cal = provider.Calendar;

                tempDt = Convert.ToDateTime(dt, provider);
                // Only the year and month are kept, so any time of day in the input is dropped and
                // the result is midnight on day 1.
                opDt = new DateTime(tempDt.Year, tempDt.Month, 1, new GregorianCalendar());

                if(args.Length.Equals(2))
                {
                    string dtFormat = args[1];
                    output = opDt.ToString(StandardizeFormat(dtFormat), provider);
                }
                else
                {
                    output = opDt.ToString();
                }
            }
            catch(Exception exp)
            {
                this.createException(String.Format("FirstDayOfMonth: Cannot convert \"{0}\" to Date Time. {1}", dt, exp.Message), exp);
            }
            finally
            {
                provider = null;
            }

            return output;
        }

        /// <summary>
        /// Pieces are a date and an optional format, which is used only with exactly two pieces;
        /// the result is midnight on the month's last day.
        /// </summary>
        public string LastDayOfMonth(string[] args)
        {
            string output = null;
            string dt = args[0];
            CultureInfo provider = null;
            DateTime tempDt;
            DateTime opDt;

            try
            {
                provider = new CultureInfo(outLanguage, false);

                Calendar cal = provider.Calendar;

                tempDt = Convert.ToDateTime(dt, provider);
                int year = tempDt.Year;
                int month = tempDt.Month;
                int day = 1;
                // The last day is the day before the first of the next month, and December needs
                // the year to roll over. Example: February in a leap year gives 1 March minus one
                // day, which is day 29, and December gives 31.
                if(month == 12)
                {
                    day = (new DateTime(year+1, 1, 1)).AddDays(-1).Day;
                }
                else
                {
                    day = (new DateTime(year, month+1, 1)).AddDays(-1).Day;
                }

                opDt = new DateTime(year, month, day, new GregorianCalendar());

                if(args.Length.Equals(2))
                {
                    string dtFormat = args[1];
                    output = opDt.ToString(StandardizeFormat(dtFormat), provider);
                }
                else
                {
                    output = opDt.ToString();
                }
            }
            catch(Exception exp)
            {
                this.createException(String.Format("LastDayOfMonth: Cannot convert \"{0}\" to Date Time. {1}", dt, exp.Message), exp);
            }
            finally
            {
                provider = null;
            }

            return output;
        }        

        /// <summary>
        /// Returns the first piece when float.Parse accepts it under the current culture, and the
        /// second piece otherwise. Any non-numeric first piece, including an empty one, is replaced
        /// by the fallback. Example: "abc,0" gives "0" and "12,0" gives "12".
        /// </summary>
        public string IsNull(string[] args)
        {
            if(args.Length != 2)
            {
                this.createException("IsNull function has failed. Error: incorrect number of arguments"); 
                return String.Empty; // never thrown
            }

            bool isNum = true;

            try
            {
                float.Parse(args[0]);
            }
            catch(FormatException)
            {
                isNum = false;
            }
            
            if(!isNum)
            {
                return args[1];
            }
            
            return args[0];
        }

        /// <summary>
        /// Accepts two or three pieces, and four for Division. The first two are the operands, and
        /// the third is returned when they are not both numbers. Example: "2,3" with Addition
        /// returns "5", "x,3,n/a" returns "n/a", and "x,3" returns an empty string.
        /// </summary>
        public string ManipulateNumbers(DRAROVIOFunction.MathOperation mathOperation, string[] args)
        {
            if(args.Length != 2 && args.Length != 3 && 
                (mathOperation!= DRAROVIOFunction.MathOperation.Division || 
                (mathOperation == DRAROVIOFunction.MathOperation.Division && args.Length !=4)))
            {
                this.createException("Mathematical function has failed. Error: incorrect number of arguments"); 
                return String.Empty; // never thrown
            }

            if(mathOperation == DRAROVIOFunction.MathOperation.Division)
            {
                // Division is handed off before parsing, because it also handles a zero divisor
                // and a fourth fallback piece.
                return this.Divide(args);
            }
			
            float num1 = 0;
            float num2 = 0;
            bool isNum = true;

            try
            {
                // Operands are parsed and results written back under the current culture. Values
                // are held as float, so only about seven significant digits survive.
                num1 = float.Parse(args[0]);
                num2 = float.Parse(args[1]);
            }
            catch(FormatException)
            {
                isNum = false;
            }

            if(isNum)
            {

                switch(mathOperation)
                {
                    case DRAROVIOFunction.MathOperation.Multiplication:
                        return System.Convert.ToString(num1*num2);
                    case DRAROVIOFunction.MathOperation.Addition:
                        return System.Convert.ToString(num1+num2);
                    case DRAROVIOFunction.MathOperation.Subtraction:
                        return System.Convert.ToString(num1-num2);
                    default:
                        return String.Empty;
                }
            }

            if(args.Length == 2)
            {
                return String.Empty;
            }
            else
            {
                return args[2];
            }
            
        }

        /// <summary>
        /// Handles two to four pieces. A zero divisor returns "DivByZero" with two pieces and the
        /// third piece otherwise. Non-numeric operands return an empty string with two or three
        /// pieces, and the fourth piece with four. Example: "10,0,inf" returns "inf", "x,2,inf,bad"
        /// returns "bad", and "10,4" returns "2.5".
        /// </summary>
        private string Divide(string[] args)
        {
            int argCount = args.Length;

            float num1 = 0;
            float num2 = 0;
            bool isNum = true;



            try
            {
                num1 = float.Parse(args[0]);
                num2 = float.Parse(args[1]);
            }
            catch(FormatException)
            {
                isNum = false;
            }

            if(isNum)
            {
                if(num2 == 0)
                {
                    switch(argCount)
                    {
                        case 2:
                            return "DivByZero";
                        case 3:
                        case 4:
                            return args[2];
                        default:
                            return "DivByZero";
                    }
                }

                return System.Convert.ToString(num1/num2);
            }

            switch(argCount)
            {
                case 2:
                case 3:
                    return String.Empty;
                case 4:
                    return args[3];
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Pieces are a value and a format. "general", in any case, returns the value untouched.
        /// Otherwise the value is tried as a number and, if FormatNumber throws, as a date, with
        /// FormatDate adjusting the format letters. If both fail, the wrapped error is thrown.
        /// </summary>
        public string FormatString(string[] args)
        {
            string temp = args[0];
            string format = args[1];
            if(format.ToLower().Equals("general"))
            {
                return temp;
            }

            try
            {
                // An empty value gives an empty result unless the format mentions "n/a", in which
                // case FormatNumber's null handling can return the fourth format section.
                if(temp == "" && format.ToLower().IndexOf("n/a") == -1)
                {
                    return "";
                }
                return this.FormatNumber(args);
            }
            catch
            {
                try
                {
                    // This parse is only a test under the current culture; FormatDate parses again
                    // with the output culture.
                    System.Convert.ToDateTime(temp);
                    return this.FormatDate(args);
                }
                catch(Exception exp)
                {
                    this.createException(String.Format("FormatString: Failed to format string \"{0}\"", temp), exp);
                }
            }
            return temp;
        }

        /// <summary>
        /// Converts the format letters used in pieces to .NET ones: S, F and T are lowered, and M
        /// and m trade places. Example: "dd/mm/yyyy HH:MM" becomes "dd/MM/yyyy HH:mm". Any '|'
        /// already in the format also comes out as 'm'.
        /// </summary>
        public string StandardizeFormat(string dtFormat)
        {
            dtFormat = dtFormat.Replace("S", "s");
            dtFormat = dtFormat.Replace("F", "f");
            dtFormat = dtFormat.Replace("T", "t");
            // The '|' placeholder keeps the swap apart; two direct replacements would turn every M
            // and m into the same letter.
            dtFormat = dtFormat.Replace("M", "|");
            dtFormat = dtFormat.Replace("m", "M");
            dtFormat = dtFormat.Replace("|", "m");
            return dtFormat;
        }

        /// <summary>
        /// Only the first two pieces are read, so a format containing a comma loses everything
        /// after it. Example: with en-gb, "dd mmmm yyyy" becomes "dd MMMM yyyy" and writes the full
        /// month name.
        /// </summary>
        public string FormatDate(string[] args)
        {
            string output = null;
            string dt = args[0];
            string dtFormat = args[1];

            dtFormat = StandardizeFormat(dtFormat);

            CultureInfo provider = null;

            try
            {
                provider = new CultureInfo(outLanguage, false);

                Calendar cal = provider.Calendar;                
                output = Convert.ToDateTime(dt, provider).ToString(dtFormat, provider);
            }
            catch(Exception exp)
            {
                this.createException(String.Format("FormatDate: Cannot convert \"{0}\" to Date Time. {1}", dt, exp.Message), exp);
            }
            finally
            {
                provider = null;
            }
            return output;
        }
        /// <summary>
        /// Pieces are a number and a .NET numeric format. Pieces after the second are rejoined with
        /// commas because the split cut the format apart, and double quotes are removed from each.
        /// Example: "1234.5,#,##0.00" gives format "#,##0.00" and, under an English current culture
        /// with en-gb output, "1,234.50".
        /// </summary>
        public string FormatNumber(string[] args)
        {
            string output = null;
            string temp = args[0];
            string format = args[1].Replace("\"","");

            if(args.Length > 2)
            {
                for(int i = 2; i<args.Length; i++)
                {
                    format = format + "," + args[i].Replace("\"", "");
                }
            }

            string[] formatIn;

            // A value of "<null>", "null" or "" returns the format's fourth ';' section, or ""
            // when there are fewer than four. Example: format "0;-0;zero;n/a" turns "null" into
            // "n/a".
            if(temp.ToLower().Equals("<null>") || temp.ToLower().Equals("null") || temp =="")
            {
                formatIn = format.Split(';');
                if(formatIn.Length > 3)
                {
                    return formatIn[3];
                }
                else
                {
                    return "";
                }
            }

            format = "{0:"+format+"}";

            CultureInfo provider = null;

            double tempDouble;

            try
            {
                provider = new CultureInfo(outLanguage, false);
                // The value is parsed under the current culture and formatted with the output
                // culture, so decimal separators follow different rules when the two differ.
                tempDouble = double.Parse(temp);
                output = String.Format(provider, format, tempDouble);
            }
            catch(Exception exp)
            {
                this.createException(String.Format("FormatNumber: Cannot convert \"{0}\" to Date Time. {1}", temp, exp.Message), exp);
            }
            finally
            {
                provider = null;
            }

            return output;
        }

        /// <summary>
        /// Pieces are a condition, the value when true and the value when false. When both sides
        /// convert to double, they are compared numerically with any of the six operators.
        /// Otherwise they are compared as strings, where only = and != choose a branch. Example:
        /// "3&gt;2,yes,no" returns "yes", and "abc=abd,same,diff" returns "diff".
        /// </summary>
        public object If(string[] args)
        {
            object leftArg = args[0];
            object rightArg = args[2];
            object opResult = args[1];

            string con = leftArg.ToString();

            // If the condition has no usable operator, par is null and the failure ends in the
            // wrapped If exception.
            string[] par = this.GetParameters(con);

            bool stringCond = false;
            double arg1 = 0;
            double arg2 = 0;
            string arg3 = "";
            string arg4 = "";

            try
            {
                try
                {
                    arg1 = System.Convert.ToDouble(par[0]);
                    arg2 = System.Convert.ToDouble(par[2]);
                }
                catch
                {
                    stringCond = true;
                    arg3 = par[0].ToString();
                    arg4 = par[2].ToString();
                }

                if(!stringCond)
                {
                    switch(par[1])
                    {
                        case "=":
                            return ((arg1 == arg2) ? opResult : rightArg);
                        case "!=":
                            return ((arg1 != arg2) ? opResult : rightArg);
                        case ">":
                            return ((arg1 > arg2) ? opResult : rightArg);
                        case "<":
                            return ((arg1 < arg2) ? opResult : rightArg);
                        case ">=":
                            return ((arg1 >= arg2) ? opResult : rightArg);
                        case "<=":
                            return ((arg1 <= arg2) ? opResult : rightArg);
                        default:
                            return null;
                    }
                }
                else
                {
                    switch(par[1])
                    {
                        case "=":
                            return ((arg3 == arg4) ? opResult : rightArg);
                        case "!=":
                            return ((arg3 != arg4) ? opResult : rightArg);
                        default:
                            return true;
                    }
                }
            }
            catch(Exception exp)
            {
                this.createException(String.Format("If: Cannot convert \"{0}\" to Date Time. {1}", con, exp.Message), exp);
            }
            return null;
        }

        /// <summary>
        /// Removes every space, then tries the operators in list order and splits at the first one
        /// found. The two-character forms come first so that they are not cut in half. An operator
        /// whose first occurrence is at position 0 is skipped, and null is returned when none is
        /// found. Example: "a &gt;= 5" becomes "a&gt;=5" and returns "a", "&gt;=", "5".
        /// </summary>
        private string[] GetParameters(string exp)
        {          
            string[] returnStr = null;

            char[] strType1 = {' '};
            string[] splitStr = exp.Split(strType1);
            
            string processStr = String.Empty;

            for(int i = 0; i < splitStr.Length; i++)
            {
                processStr += splitStr[i];
            }

            splitStr = null;
            strType1 = null;

            string[] opType1 = {"<=",">=","!=","<",">","="};

            for(int i = 0; i <opType1.Length; i++)
            {
                int ret = processStr.IndexOf(opType1[i]);

                if(ret != -1 && ret != 0)
                {
                    returnStr = new string[3];
                    returnStr[0] = processStr.Substring(0,ret);
                    returnStr[1] = opType1[i];
                    returnStr[2] = processStr.Substring(ret+opType1[i].Length, processStr.Length-ret-opType1[i].Length);
                    break;
                }

            }

            return returnStr;
        }

        /// <summary>
        /// Always throws with ex as the inner exception, so any statement after a call to it in the
        /// caller never runs.
        /// </summary>
        private void createException(string expMsg, Exception ex)
        {
            throw new Exception(expMsg, ex);
        }

        private void createException(string expMsg)
        {
            throw new Exception(expMsg);
        }
    }
}
