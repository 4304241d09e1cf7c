/*
 * Represents one recognised /name(arg) call. IsFunc decides which names the parser treats as
 * functions. GetOutPut renders the whole argument first, splits it on every comma and hands the
 * pieces to a Formatter built for the output language. A comma inside a value or a format
 * therefore becomes an extra piece: Upper, Lower, Proper and FormatNumber join pieces back
 * together, while the other methods read fixed positions.
 */
using System;

namespace JalriNia.SubstitutionVar
{
    /// <summary>
    /// Summary description for DRAROVIOFunction.
    /// </summary>
    public class DRAROVIOFunction: JalriNia.SubstitutionVar.IExpression
    {
        /// <summary>
        /// Chooses the arithmetic in Formatter.ManipulateNumbers; Division is sent to a separate
        /// routine that also accepts a fourth piece.
        /// </summary>
        public enum MathOperation
        {
            Division = 1,
            Multiplication = 2,
            Addition = 3,
            Subtraction = 4
        }


        /// <summary>
        /// Case-insensitive membership test that Substitute uses to decide whether a '/' starts a
        /// function or is plain text. Example: "Upper" matches and "upper2" does not. A name added
        /// here also needs a case in GetOutPut, or it falls to the default branch.
        /// </summary>
        public static bool IsFunc(string funcName)
        {
            string[] funcGroup1 = {"upper","lower","proper","adddays","addmonths","addyears","firstdayofmonth","lastdayofmonth", "mid", "if", "formatdate", "formatnumber", "formatstring", "divide", "multiply", "add", "subtract", "isnull"};
            foreach(string str in funcGroup1)
            {
                if(str.Equals(funcName.ToLower()))
                {
                    return true;
                }
            }

            return false;
        }

        public DRAROVIOFunction(string funcName, string arg, string outLang)
        {
            this.functionName = funcName;
            // Parsing the argument here means any nested functions read Substitute's stored
            // language now, not when output is produced.
            this.oArgs = new DRAROVIOFuncArg(arg);
            this.outLanguage = outLang;
        }

        public string GetOutPut()
        {
            string output = null;
            // A fresh Formatter is built on each call; its constructor turns a bare code such as
            // "fr" into "fr-fr".
            Formatter fFormatter = new Formatter(this.outLanguage);

            try
            {

                // Each case renders the argument, splits it on ',' and passes the pieces on.
                // Example: /add(2,3) gives the pieces "2" and "3" and returns "5".
                switch(functionName.ToLower())
                {
                    case "upper":
                        output = fFormatter.Upper(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "lower":
                        output = fFormatter.Lower(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "proper":
                        output = fFormatter.Proper(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "adddays":
                        output = fFormatter.AddDays(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "addmonths":
                        output = fFormatter.AddMonths(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "addyears":
                        output = fFormatter.AddYears(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "firstdayofmonth":
                        output = fFormatter.FirstDayOfMonth(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "lastdayofmonth":
                        output = fFormatter.LastDayOfMonth(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "mid":
                        output = fFormatter.Mid(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "if":
                        // If returns object; the cast holds when it returns one of its string
                        // pieces or null.
                        output = (string)fFormatter.If(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "formatdate":
                        output = fFormatter.FormatDate(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "formatnumber":
                        output = fFormatter.FormatNumber(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "formatstring":
                        output = fFormatter.FormatString(this.oArgs.GetOutPut().Split(','));
                        break;
                    case "divide":
                        output = fFormatter.ManipulateNumbers(MathOperation.Division, this.oArgs.GetOutPut().Split(','));
                        break;
                    case "multiply":
                        output = fFormatter.ManipulateNumbers(MathOperation.Multiplication, this.oArgs.GetOutPut().Split(','));
                        break;            
                    case "add":
                        output = fFormatter.ManipulateNumbers(MathOperation.Addition, this.oArgs.GetOutPut().Split(','));
                        break;
                    case "subtract":
                        output = fFormatter.ManipulateNumbers(MathOperation.Subtraction, this.oArgs.GetOutPut().Split(','));
                        break;                
                    case "isnull":
                        output = fFormatter.IsNull(this.oArgs.GetOutPut().Split(','));
                        break;
                    default:
                        // Reached only for names outside the list above; the rendered argument is
                        // returned as it is.
                        output = this.oArgs.GetOutPut();
                        break;
                }
            }
            finally
            {
                fFormatter = null;
            }
            return output;
        }

        private string functionName = null;
        private DRAROVIOFuncArg oArgs = null;
        private string outLanguage = null;
    }
}
