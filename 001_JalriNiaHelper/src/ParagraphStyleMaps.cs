using System.Collections.Generic;

/// <summary>
/// None of these static maps has an initializer here, so each stays null until assigned, and a
/// lookup before then throws NullReferenceException. Where a summary lists several style names, one
/// map serves all of them, so editing it changes every listed style. Being static, each map is
/// shared by every conversion in the process, and Dictionary does not support a write running
/// alongside other reads or writes.
/// </summary>
internal class ParagraphStyleMaps
{
    /// <summary>
    /// BulletP3
    /// </summary>
    internal static Dictionary<string, int> BulletP3;

    /// <summary>
    /// BulletP2
    /// </summary>
    internal static Dictionary<string, int> BulletP2;

    /// <summary>
    /// BulletP4
    /// </summary>
    internal static Dictionary<string, int> BulletP4;

    /// <summary>
    /// BulletP5
    /// </summary>
    internal static Dictionary<string, int> BulletP5;

    /// <summary>
    /// BulletP6
    /// </summary>
    internal static Dictionary<string, int> BulletP6;

    /// <summary>
    /// DisplayBigItalicP1
    /// </summary>
    internal static Dictionary<string, int> DisplayBigItalicP1;

    /// <summary>
    /// ImageP1
    /// </summary>
    internal static Dictionary<string, int> ImageP1;

    /// <summary>
    /// MiscP3
    /// </summary>
    internal static Dictionary<string, int> MiscP3;

    /// <summary>
    /// MiscP8
    /// </summary>
    internal static Dictionary<string, int> MiscP8;

    /// <summary>
    /// FormulaP3
    /// </summary>
    internal static Dictionary<string, int> FormulaP3;

    /// <summary>
    /// NumberP5
    /// </summary>
    internal static Dictionary<string, int> NumberP5;

    /// <summary>
    /// Normal20After
    /// </summary>
    internal static Dictionary<string, int> Normal20After;

    /// <summary>
    /// Caption, C-StripCaption, C-StripCredit
    /// </summary>
    internal static Dictionary<string, int> Caption;

    /// <summary>
    /// BHead1
    /// </summary>
    internal static Dictionary<string, int> BHead1;

    /// <summary>
    /// BHead1A, BHead1B, BHead1C, Head1A, Head1B, Head1C
    /// </summary>
    internal static Dictionary<string, int> Head1Variants;

    /// <summary>
    /// BHead2
    /// </summary>
    internal static Dictionary<string, int> BHead2;

    /// <summary>
    /// BHead2A, BHead2B, BHead2C, Head2A, Head2B, Head2C
    /// </summary>
    internal static Dictionary<string, int> Head2Variants;

    /// <summary>
    /// BHead3
    /// </summary>
    internal static Dictionary<string, int> BHead3;

    /// <summary>
    /// BHead3A, BHead3B, BHead3C, Head3A, Head3B, Head3C
    /// </summary>
    internal static Dictionary<string, int> Head3Variants;

    /// <summary>
    /// BHead4
    /// </summary>
    internal static Dictionary<string, int> BHead4;

    /// <summary>
    /// BHead4A, BHead4B, BHead4C, Head4A, Head4B, Head4C
    /// </summary>
    internal static Dictionary<string, int> Head4Variants;

    /// <summary>
    /// Head5
    /// </summary>
    internal static Dictionary<string, int> Head5;

    /// <summary>
    /// Head5A, Head5B, Head5C
    /// </summary>
    internal static Dictionary<string, int> Head5Variants;

    /// <summary>
    /// Head6
    /// </summary>
    internal static Dictionary<string, int> Head6;

    /// <summary>
    /// Head6A
    /// </summary>
    internal static Dictionary<string, int> Head6A;

    /// <summary>
    /// Head7
    /// </summary>
    internal static Dictionary<string, int> Head7;
}
