/*
 * Gives the static OfficeHelper class one shared log4net logger, created once when the type is
 * first initialized.
 */
using log4net;
using log4net.Core;
using JalriNia.Settings;
using JalriNia.Domain.Layout;
using JalriNia.Domain;
using JalriNia.Domain.Catalogs;
using JalriNia.Domain.RD;
using JalriNia.DAO;
using JalriNia.Domain.Entity;
using JalriNia.Domain.MasterData;
using JalriNia.Utility;
using System.Reflection;
using JalriNia.Utility.Exceptions;
using System.Web.UI.WebControls;
using JalriNia.Helper.Implementation;
using PressPortal.Helper;
using RDInterface;
using HandlingInstruction.Domain;
using Microsoft.Office.Interop;
using JalriNia.Helper.ExportGroup.InDesignSpeicalPerference;

namespace JalriNia.Helper.OfficeAutomation
{
    /// <summary>
    /// Contains the most often used methods for operations
    /// </summary>
    public static partial class OfficeHelper
    {
        /// <summary>
        /// GetCurrentMethod here returns the type's static initializer, so DeclaringType is
        /// OfficeHelper and log output is tagged with that class's full name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }


}
