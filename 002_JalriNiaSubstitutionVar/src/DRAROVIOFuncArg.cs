/*
 * Parses a function's argument text into expressions once, at construction, then renders them in
 * order and joins their outputs. Variables and nested functions inside an argument are therefore
 * already text when the calling function sees it.
 */
using System.Collections;

namespace JalriNia.SubstitutionVar
{
    /// <summary>
    /// Summary description for DRAROVIOFuncArg.
    /// </summary>
    public class DRAROVIOFuncArg: JalriNia.SubstitutionVar.IExpression
    {


        public DRAROVIOFuncArg(string arg)
        {
            this.mArg = arg;
            this.mArgColl = new System.Collections.ArrayList();

            this.mArgColl = JalriNia.SubstitutionVar.Substitute.ReadLine(this.mArg);
        }

        public DRAROVIOFuncArg()
        {
            
        }

        public string GetOutPut()
        {
            // Starts as null, so an argument that parsed to no expressions renders as null rather
            // than "".
            string output = null;
            System.Collections.IEnumerator expressions = this.mArgColl.GetEnumerator();
			
            while(expressions.MoveNext())
            {                
                output += ((JalriNia.SubstitutionVar.IExpression)expressions.Current).GetOutPut();
            }

            return output;
        }

        private System.Collections.ArrayList mArgColl = null;
        private string mArg = null;
    }
}
