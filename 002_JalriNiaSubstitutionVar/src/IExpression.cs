namespace JalriNia.SubstitutionVar
{
    /// <summary>
    /// Summary description for IExpression.
    /// </summary>
    public interface IExpression
    {
        /// <summary>
        /// Returns the text this piece contributes. Pieces are concatenated in parse order.
        /// </summary>
        string GetOutPut();            
    }
}
