using System;

namespace JalriNia.Dashboard.Ribbon
{
    /// <summary>
    /// An application mode in which the view is listed in the views gallery; a view may carry several.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class OverviewRibbonAppModeAttribute : Attribute, IEnumAttribute<OverviewRibbonAppMode>
    {
        public OverviewRibbonAppModeAttribute(OverviewRibbonAppMode value) { Value = value; }

        public OverviewRibbonAppMode Value { get; }
    }

    /// <summary>
    /// The views gallery category that lists the view.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class OverviewRibbonViewCategoryAttribute : Attribute, IEnumAttribute<OverviewRibbonViewCategory>
    {
        public OverviewRibbonViewCategoryAttribute(OverviewRibbonViewCategory value) { Value = value; }

        public OverviewRibbonViewCategory Value { get; }
    }
}
