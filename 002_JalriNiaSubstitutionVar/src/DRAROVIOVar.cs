/*
 * Renders a $name$ variable. The name "today" becomes the current local date and time, and every
 * other name is written back between '$' signs.
 */
using System;

namespace JalriNia.SubstitutionVar
{
    /// <summary>
    /// Summary description for DRAROVIOVar.
    /// </summary>
    public class DRAROVIOVar: IExpression
    {
        public DRAROVIOVar()
        {
        }

        public DRAROVIOVar(string var)
        {
            this.variableText = var;
        }

        public string GetOutPut()
        {
            if (variableText.Equals("today"))
            {
                DateTime objDate = Convert.ToDateTime(DateTime.Now);
                // ToString without a provider uses the current thread culture, so the month name
                // follows that culture rather than the output language.
                variableText = objDate.ToString("dd MMMM yyyy HH:mm:ss");
            }
            else
            {
                variableText = "$" + variableText + "$";
            }
            return variableText;
        }

        private string execute(string var)
        {
            return null;
        }

        private string variableText = null;
    }
}
