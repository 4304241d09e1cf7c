namespace JalriNia.Helper
{
    public static partial class PresentationHelper
    {
    }
}
