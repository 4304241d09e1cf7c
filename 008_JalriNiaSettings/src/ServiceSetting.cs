/*
 * Holds a Windows service's name, description, run-as account, permission list, status and
 * installed flag in plain fields, and each setter raises NotifyPropertyChanged only when the value
 * differs.
 */
using JalriNia.Utility.Configuration;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Reflection;

namespace JalriNia.Settings
{
    public class ServiceSetting : AbstractConfigSection
    {
        private string _Name;
        private string _Description;
        private ServiceAccount _Account;
        /// <summary>
        /// The list is handed over as is and is not copied, so callers and this object share it.
        /// </summary>
        private List<ServiceControllerPermissionAccess> _Permissions;
        private ServiceControllerStatus _Status;
        private bool _Installed;

        #region Properties
        /// <summary>
        /// Set the service name to be installed
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set
            {
                // String != compares content, so assigning identical text raises no notification.
                if (value != this._Name)
                {
                    _Name = value;
                    // The name passed is the accessor's, "set_Name", because GetCurrentMethod runs
                    // inside the setter.
                    this.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Service description
        /// </summary>
        public string Description
        {
            get { return _Description; }
            set
            {
                if (value != this._Description)
                {
                    _Description = value;
                    this.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Account the service runs under
        /// </summary>
        public ServiceAccount Account
        {
            get { return _Account; }
            set
            {
                // Enum values compare by number, so only a different account raises a
                // notification.
                if (value != this._Account)
                {
                    _Account = value;
                    this.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        public List<ServiceControllerPermissionAccess> Permissions
        {
            get { return _Permissions; }
            set
            {
                // Lists compare by reference, so adding to the same list raises nothing; assigning
                // a new list does.
                if (value != this._Permissions)
                {
                    _Permissions = value;
                    this.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// The status is only a stored value; nothing here queries the service.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get { return _Status; }
            set
            {
                if (value != this._Status)
                {
                    _Status = value;
                    this.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        public bool IsInstalled
        {
            get { return _Installed; }
            set
            {
                // The flag is set by callers, and nothing here checks whether the service is
                // installed.
                if (value != this._Installed)
                {
                    _Installed = value;
                    this.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }
        #endregion
    }
}
