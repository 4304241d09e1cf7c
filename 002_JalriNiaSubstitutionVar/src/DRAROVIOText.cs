/*
 * Holds a literal slice of the input and returns it unchanged, so text between variables and
 * functions passes through as written.
 */
namespace JalriNia.SubstitutionVar
{
    /// <summary>
    /// Summary description for DRAROVIOText.
    /// </summary>
    public class DRAROVIOText: JalriNia.SubstitutionVar.IExpression
    {
        public DRAROVIOText(string text)
        {
            this.textString = text;
        }

        public DRAROVIOText()
        {
            
        }

        public string GetOutPut()
        {
            return this.textString;
        }

        private string textString = null;
    }
}
