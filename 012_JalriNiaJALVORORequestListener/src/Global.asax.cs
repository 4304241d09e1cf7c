/*
 * Hosts the listener's web application: this HttpApplication subclass only builds an empty
 * component container when it is constructed and does nothing at application start, so all request
 * work happens in the web service class and its helpers.
 */
namespace JalriNia.JALVORORequestListener
{
    using System;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics.CodeAnalysis;
    using System.Messaging;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.Services;
    using JalriNia.DAO;
    using JalriNia.Domain;
    using JalriNia.Helper;
    using JalriNia.Settings;
    using JalriNia.Utility;

    /// <summary>
    /// Global class that extends HttpApplication
    /// </summary>
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// IContainer
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Initializes a new instance of the Global class.
        /// </summary>
        public Global()
        {
            // Runs for each HttpApplication instance the runtime creates, so every instance gets
            // its own empty container.
            this.InitializeComponent();
        }

        /// <summary>
        /// Called when the Application starts.Not used
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">EventArgs</param>
        protected void Application_Start(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Not used
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
