/*
 * Builds the ConfigurationPatch objects that upgrade the service's two XML configuration
 * documents, a Global one and a Local one, during installation. Each factory method returns a new
 * patch carrying its own method name, a description, a Version and a PatchType, plus a delegate
 * that receives a context and the loaded XDocument and edits that document in place. The two
 * pre-processing patches fill in tags an older file may lack under the root. Later patches then
 * add new tags next to anchors those steps supply, such as TemplateFolderPath, IsDebug,
 * OutputRetentionDays, DoNotCompressWordImages, ForceWordClose and JALVORORestartFile. The only
 * state the patches share is the document passed to them and the static logger, so a patch that
 * needs an anchor depends on the patch creating it having already run on the same document.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Xml.XPath;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using JalriNia.Utility;

namespace JalriNia.Settings
{
	/// <summary>
	/// Static factory for configuration patches: each internal method builds a fresh
	/// ConfigurationPatch on every call, so nothing is cached here. PatchType marks each patch as
	/// Global or Local, and a Patch delegate does nothing until it is invoked with a context and a
	/// document.
	/// </summary>
	public static class UpgradePatches
	{
		/// <summary>
		/// GetCurrentMethod runs inside the static initializer here, so DeclaringType resolves to
		/// UpgradePatches and every patch logs under that one logger; the delegates capture this
		/// field and write only when invoked.
		/// </summary>
		private static ILog log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		/// <summary>
		/// Fills in tags missing from an older global document, up to 3.7.9. The delegate walks a
		/// fixed list of tag and default pairs. For each pair, IsNodeMissing receives the document,
		/// a message format and the tag name, and only when it returns true is the default added
		/// under the root. Because every addition sits behind that check, a tag already present
		/// keeps its value, and a repeat run adds nothing the check finds.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_PreProcessing()
		{
			// Name is evaluated by GetCurrentMethod in this method body, not inside the lambda, so
			// it reads PatchGlobalXml_PreProcessing; every factory below names its patch the same
			// way.
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Pre-Processing patch for JALVOROGlobalConfiguration",
				Version = new Version( "3.7.9" /* up to this version */ ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					// Both formats carry a {0} slot for the tag name and are handed to
					// IsNodeMissing; the InQueueName check below receives msgDbg, while every
					// later check in this delegate receives msgInfo.
					string msgInfo = "Service installation: Configuration file pre-processing found missing tag <{0}>."; 
					string msgDbg = "Service installation: Tag <{0}> is missing, attempt to add default value.";
					// _name and _value are reassigned before each check and read by both the check
					// and the creation call, so each pair has to be set together before its if.
					string _name = "";
					string _value = "";
					
					// All defaults are attached directly to the root element rather than to any
					// nested element, which is where the 3.8.0 report-folder patch looks for
					// TemplateFolderPath with Root.GetNode.
					XElement singleNode = xdoc.Root;
					// ChildNodeAddMode.First is passed for every default; if it inserts at the
					// start of the root, each tag added here goes above those added before it, so
					// several missing tags appear in the reverse of this list's order.
					_name = "InQueueName"; _value = "midalininqueue";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgDbg, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															); 
					}
					_name = "ProcessingQueueName"; _value = "midalinprocqueue";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					// ExpireMessageInHour and the numeric defaults that follow are stored as
					// strings; nothing in this delegate parses or range-checks them, so a present
					// but malformed value is left as found.
					_name = "ExpireMessageInHour"; _value = "1.0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "MaxMessageRun"; _value = "2";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "RunAfterInHour"; _value = "0.16";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					 
					// Defaults for the DRAROVIODb group; nothing in this delegate resolves the
					// starred tokens in these values, so the text is written into the file exactly
					// as given.
					_name = "DRAROVIODbType"; _value = "ORACLE";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					} 
					_name = "DRAROVIODbDataSource"; _value = "**_DB_HOST**";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DRAROVIODbUserID"; _value = "**DB_USER**";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DRAROVIODbPassword"; _value = "**DB_PWD**";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DRAROVIODbEncryptedPassword"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DRAROVIODbEncryptionKeyLocation"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DRAROVIODbMinPoolSize"; _value = "2";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DRAROVIODbMaxPoolSize"; _value = "10";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DRAROVIODbConnectionLifetime"; _value = "120";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					 
					// The global document keeps the FTP host, port and SFTP flag, while the FTP
					// user name, passwords, key location and home folder are added by the local
					// pre-processing patch.
					_name = "FtpHostName"; _value = "**FTP_HOST**";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "FtpPortNumber"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					// Switches such as UseSFTP, UseSSO and BypassHTTPProxy default to the string
					// 0, as do most switches below; only UseAltPPTImports, CheckServiceRunning and
					// CreateOutputXMLFiles default to 1.
					_name = "UseSFTP"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "UseSSO"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "BypassHTTPProxy"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}


					// The four folder paths share one http URL pattern; TemplateFolderPath in
					// particular is parsed by the 3.8.0 GeneratedReportFolder patch, which keeps
					// only its host and port.
					_name = "ImageFolderPath"; _value = "http://**DRAROVIO_HOST**:**DRAROVIO_PORT**/MidalinWeb/images/pictures";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "BulletFolderPath"; _value = "http://**DRAROVIO_HOST**:**DRAROVIO_PORT**/MidalinWeb/images/bullets";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "RawDataFolderPath"; _value = "http://**DRAROVIO_HOST**:**DRAROVIO_PORT**/MidalinWeb/images/imports";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "TemplateFolderPath"; _value = "http://**DRAROVIO_HOST**:**DRAROVIO_PORT**/MidalinWeb/images/templates";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}

					_name = "OfficeIdleTimeoutSecs"; _value = "-1";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "OfficeUseCount"; _value = "-1";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "UseAltPPTGrids"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "ConvertExcelNumberFormats"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					// ForceWordClose is the anchor after which the 3.11.0 OfficeCheckResiliency
					// patch inserts its tag.
					_name = "ForceWordClose"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "UseAltPPTImports"; _value = "1";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "UseAltPDFConv"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "ThumbnailGreenScreenRGB"; _value = "A945A9";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}

					_name = "JALVOROTenancies"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
 
					_name = "CheckServiceRunning"; _value = "1";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "UseRestartMonitor"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
																	_name, // NodeName
																	_value, // Value
																	XmlExtension.ChildNodeAddMode.First // Mode
																	);
					}
					_name = "MonitorInactivityTimeoutMins"; _value = "5";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					// JALVORORestartFile is the anchor for JalvoroHookFile, which in turn anchors
					// JalvoroHookFileArgument.
					_name = "JALVORORestartFile"; _value = "RestartJALVORO.bat";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "ValidateOpenXML"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "CreateOutputXMLFiles"; _value = "1";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					// IsDebug is the anchor that the 3.8.0 DebugOptions patch reads with GetNode
					// to place DRAROVIOLocalActive and DRAROVIOLocalPort.
					_name = "IsDebug"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					// OutputRetentionDays is the anchor the 3.9.0 patch uses to place
					// GeneratedReportRetentionDays after it.
					_name = "OutputRetentionDays"; _value = "21";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "UseJALVOROLegacySettings"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "UseWMFForEPSFiles"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "LanguageSettings"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}

					// Logged once the whole list has been walked, whether or not any tag was
					// added; an exception from a helper call ends the delegate before this line.
					log.Info( "Service installation: Pre-Processing completed" );
				}
			};
		}

		#region PatchGlobalXml

		/// <summary>
		/// Local counterpart of the global pre-processing, tagged PatchTypeEnum.Local and also
		/// capped at 3.7.9. It first logs which thread-pool layout the file appears to use, then
		/// adds the FTP credential, folder and rendering tags an older local file may lack, using
		/// the same check-then-create step so present values are kept.
		/// </summary>
		internal static ConfigurationPatch PatchLocalXml_PreProcessing()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Pre-Processing patch for JALVOROLocalConfiguration",
				Version = new Version( "3.7.9" /* up to this version */ ),
				PatchType = PatchTypeEnum.Local,
				Patch = ( context, xdoc ) =>
				{
					// As in the global patch these are {0} formats for the tag name; msgDbg goes
					// to the two thread-pool probes and msgInfo to every default below them.
					string msgInfo = "Service installation: An error occured while pre-processing the configuration file. Tag <{0}> is missing."; 
					string msgDbg = "Service installation: Tag <{0}> is missing, attempt to add default value.";
					string _name = "";
					string _value = "";

					XElement singleNode = xdoc.Root;


				    // This probe only logs. If MaxThreadsTop is present the file counts as the
				    // pre-3.8 layout; if it is absent, ThreadPools is checked as well, and the
				    // warning is written only when both are missing. With MaxThreadsTop absent and
				    // ThreadPools present nothing more is logged, and no branch creates a tag.
				    log.InfoFormat( "Service installation: Checking pre 3.8.x Threadpools settings" );
					_name = "MaxThreadsTop"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgDbg, _name ) )
					{
						log.InfoFormat( "Service installation: Checking for post 3.8.x Threadpools settings" );
						// _name is switched to ThreadPools for the second probe and is reassigned
						// again before the first default below.
						_name = "ThreadPools";
						if ( UpgradeHelper.IsNodeMissing( xdoc, msgDbg, _name ) )
						{
							log.WarnFormat( "Service installation: This file has been manually updated to a post 3.8.x. Some patches will be ignored or may fail." );
						}
					}
                    else
                    {
						log.InfoFormat( "Service installation: This is a pre 3.8.x setting file." );
                    }
					 
					// These FTP account, password and home folder tags complement the FTP host,
					// port and SFTP flag written by the global pre-processing.
					_name = "FtpUserName"; _value = "admin";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "FtpPassword"; _value = "**FTP_PWD**";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "FtpEncryptedPassword"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "FtpPassEncryptionKeyLocation"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "FtpHomeFolder"; _value = "/";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "SFTPIdentityFile"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DirectSavePath"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "DoChartsAsImages"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "UpdateRefsForPDF"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					// DoNotCompressWordImages is the anchor after which the 3.10.1 local patch
					// adds UsePictureResolution.
					_name = "DoNotCompressWordImages"; _value = "0";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					// FontMap and FontTranslation are created with empty values; the 3.10.7 font
					// patch later adds a FontSettings block to ConfigurationSettings, with a
					// comment stating those settings are processed after FontTranslation.
					_name = "FontMap"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}
					_name = "FontTranslation"; _value = "";
					if ( UpgradeHelper.IsNodeMissing( xdoc, msgInfo, _name ) )
					{
						UpgradeHelper.GetOrCreateChildren( singleNode, // Parent
															_name, // NodeName
															_value, // Value
															XmlExtension.ChildNodeAddMode.First // Mode
															);
					}

					// Same completion message as the global patch, so the log line alone does not
					// show which of the two documents finished.
					log.Info( "Service installation: Pre-Processing completed" );
				}
			};
		}

		#endregion

		#region GlobalXml Patches

		/// <summary>
		/// Adds GeneratedReportFolderPath right after TemplateFolderPath in the global document,
		/// building its URL from the host and port of the template folder URL.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_030800_GeneratedReportFolder()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add a node containing a URI to the Generated Report folder",
				Version = new Version( "3.8.0" ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					// GetNode is called on the root and its result is used directly, so
					// TemplateFolderPath has to be present; the global pre-processing supplies it.
					var e = xdoc.Root.GetNode( "TemplateFolderPath", "" );
					// When TemplateFolderPath is not a URI that UriBuilder can parse, such as the
					// default with its host and port placeholders, those placeholders are kept.
					string v;
					try
					{
						var u = new UriBuilder( e.Value.ToString( ) );
						// The format always emits http and the fixed /MidalinWeb/generated_reports
						// path, matching the folder defaults of the pre-processing patch.
						v = string.Format( "http://{0}:{1}/MidalinWeb/generated_reports", u.Host, u.Port );
					}
					catch ( UriFormatException )
					{
						// The fallback follows the same pattern as the four folder defaults in the
						// pre-processing patch, with generated_reports as the last segment.
						v = "http://**DRAROVIO_HOST**:**DRAROVIO_PORT**/MidalinWeb/generated_reports";
					}
					// Unlike the later patches, which pass the document and an anchor name, this
					// call hands GetOrCreateSibling the anchor element itself;
					// SiblingNodeAddMode.After places the new tag after TemplateFolderPath.
					var node = UpgradeHelper.GetOrCreateSibling( e, "GeneratedReportFolderPath", v, XmlExtension.SiblingNodeAddMode.After );
					
				}
			};
		}

		/// <summary>
		/// Adds DRAROVIOLocalActive with 0 and DRAROVIOLocalPort with 8080 as siblings after
		/// IsDebug in the global document.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_030800_DebugOptions()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add a set of nodes containing new debugging option when both DRAROVIO and JALVORO are installed on the same box.",
				Version = new Version( "3.8.0" ), // First version patched.
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					var e = xdoc.Root.GetNode("IsDebug", "");

					// Both calls use IsDebug as the anchor instead of chaining from the first new
					// node, so if After inserts directly behind the anchor, DRAROVIOLocalPort ends
					// up between IsDebug and DRAROVIOLocalActive.
					var v = UpgradeHelper.GetOrCreateSibling( e, "DRAROVIOLocalActive", "0", XmlExtension.SiblingNodeAddMode.After );
					var w = UpgradeHelper.GetOrCreateSibling( e, "DRAROVIOLocalPort", "8080", XmlExtension.SiblingNodeAddMode.After );
				}
			};
		}

		#endregion

		#region Local Configuration Patches

		/// <summary>
		/// Converts the flat MaxThreads and MaxFinalThreads priority tags of the local document
		/// into a ThreadPools tree with Renderer, Finalizer and Converter pools. Each pool holds
		/// ThreadPoolPriority children keyed by id, with a poolsize attribute carrying the old
		/// value. Renderer and Finalizer get Top, High, Medium, Low and Bottom, while Converter
		/// gets only Bottom, sized from the convthread parameter. The whole body is skipped when
		/// ThreadPools already exists under ConfigurationSettings, so a second run does not rebuild
		/// the tree.
		/// </summary>
		internal static ConfigurationPatch PatchLocalXml_030800_ThreadpoolSettings()
		{
			return new ConfigurationPatch
			{ 
				Name = MethodBase.GetCurrentMethod( ).Name, 
				Description = "Replace the old Threadpool settings by a new set of settings allowing dynamic configuration of the number of prioity (1-5)",
				Version = new Version( "3.8.0" ), // First version patched.
				PatchType = PatchTypeEnum.Local,
				Patch = ( context, xdoc ) =>
				{
					// Single throws when there is no ConfigurationSettings element or more than
					// one, so exactly one must exist; the new tree is built under it, while the
					// old tags are read from the root.
					var conf = xdoc.Descendants( "ConfigurationSettings" ).Single( ); // can not be null. This will breaks if someone change ConfigurationSettings

					// only run this if the ThreadPools node is missing
					if ( conf.GetNode( "ThreadPools", "" ) == null )
					{
						// Grab the old Top, High, Standard, Medium, Low settings
						var  tsize = xdoc.Root.GetValueAndDelete( "MaxThreadsTop" );
						// Each GetValueAndDelete call returns an old tag's value and also removes
						// that tag, so these locals hold the only copy left by the time the
						// poolsize attributes are written further down.
						var hsize = xdoc.Root.GetValueAndDelete( "MaxThreadsHigh" );
						var nsize = xdoc.Root.GetValueAndDelete( "MaxThreadsMedium" );
						var lsize = xdoc.Root.GetValueAndDelete( "MaxThreadsLow" );
						var bsize = xdoc.Root.GetValueAndDelete( "MaxThreadsBottom" );
						log.Info("Service installation: Removed old 'MaxThread<Priority>' settings");

						// Since this is a XNode thingie, need to loop through them.
						// Remove all commented out settings
						xdoc.DescendantNodes().OfType<XComment>().Where( xN =>
						{
							// Contains is an ordinal, case-sensitive match, so any comment
							// anywhere in the document whose text includes Thread is removed, not
							// only those near the old tags. The removal runs before the new
							// comments below are added, so those survive this pass.
							return xN.Value.Contains( "Thread" );
						} ).Remove();
						log.Info( "Service installation: Removed old commented out 'MaxThread<Priority>' settings" );
						
						// Each MaxFinalThreads read gets the matching Renderer size as its second
						// argument, pairing Top with tsize, High with hsize and so on; the results
						// become the Finalizer poolsizes.
						var tops = xdoc.Root.GetValueAndDelete( "MaxFinalThreadsTop", tsize );
						var highs = xdoc.Root.GetValueAndDelete( "MaxFinalThreadsHigh", hsize );
						var mediums = xdoc.Root.GetValueAndDelete( "MaxFinalThreadsMedium", nsize );
						var lows = xdoc.Root.GetValueAndDelete( "MaxFinalThreadsLow", lsize );
						var bottoms = xdoc.Root.GetValueAndDelete( "MaxFinalThreadsBottom", bsize );
						log.Info( "Service installation: Removed old 'MaxFinalThread<Priority>' settings" );
						
						
						// Adding a new "ThreadPool's" node
						var oPs = conf.GetOrCreateChild( "ThreadPools", "" );
						log.Info( "Service installation: Adding new ThreadPools node" );

						// For the 'Renderer' family of ThreadPool
						
						// Adds a new node <ThreadPool id="Renderer"> to oPs (ThreadPools node) 
						var renderer = oPs.GetOrCreateChild( "ThreadPool", new Dictionary<string, string> { { "id", "Renderer" } } );
						log.Info( "Service installation: Adding new ThreadPool node for the 'Renderer' family" );

						// Adds and sets a new node <ThreadPoolPriority id="Top" poolsize=x (if attribute is to be deleted)> to renderer (ThreadPool "Renderer") 
						var renderer_top = renderer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "Top" } } );
						// XElement.SetAttributeValue removes the attribute rather than writing it
						// when the value is null, so a priority whose old size came back null ends
						// up with no poolsize; the closing log line asks for those to be checked.
						renderer_top.SetAttributeValue( "poolsize", tsize );
						log.Info( "Service installation: Adding new 'Top' Priority for the 'Renderer' ThreadPool family" );

						// The id dictionary is the only difference between the five
						// ThreadPoolPriority requests, which otherwise share the same element name
						// under the Renderer pool.
						var renderer_high = renderer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "High" } } );
						renderer_high.SetAttributeValue( "poolsize", hsize );
						log.Info( "Service installation: Adding new 'High' Priority for the 'Renderer' ThreadPool family" );

						var renderer_medium = renderer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "Medium" } } );
						renderer_medium.SetAttributeValue( "poolsize", nsize );
						log.Info( "Service installation: Adding new 'Medium' Priority for the 'Renderer' ThreadPool family" );

						var renderer_low = renderer.GetOrCreateChild("ThreadPoolPriority", new Dictionary<string, string> { { "id", "Low" } } );
						renderer_low.SetAttributeValue( "poolsize", lsize );
						log.Info( "Service installation: Adding new 'Low' Priority for the 'Renderer' ThreadPool family" );

						var renderer_bottom = renderer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "Bottom" } } );
						renderer_bottom.SetAttributeValue( "poolsize", bsize );
						log.Info( "Service installation: Adding new 'Bottom' Priority for the 'Renderer' ThreadPool family" );

						log.Info( "Service installation: Added new 'Renderer' Threadpool settings. Make sure the poolsize attribute is properly set." );

						// Root.Add appends this comment as the last node of the root element,
						// apart from the ThreadPools tree, rather than next to the Finalizer pool
						// it describes.
						xdoc.Root.Add( new XComment( "Seperate Thread Pool Settings for Report Saving & Filing. " +
																	 "\nCan be enabled & increased to allow more throughput while not holding up report creation, for example."  ) );

						// For the 'Finalizer' family of ThreadPool
						var finalizer = oPs.GetOrCreateChild( "ThreadPool", new Dictionary<string, string> { { "id", "Finalizer" } } );
						log.Info( "Service installation: Adding new ThreadPool node for the 'Finalizer' family" );

						var finalizer_top = finalizer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "Top" } } );
						// Finalizer poolsizes come from the MaxFinalThreads results, so a priority
						// whose result is null is left without poolsize, as with the Renderer
						// pool.
						finalizer_top.SetAttributeValue( "poolsize", tops );
						log.Info( "Service installation: Adding new 'Top' Priority for the 'Finalizer' family" );

						var finalizer_high = finalizer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "High" } } );
						finalizer_high.SetAttributeValue( "poolsize", highs );
						log.Info( "Service installation: Adding new 'High' Priority for the 'Finalizer' family" );

						var finalizer_medium = finalizer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "Medium" } } );
						finalizer_medium.SetAttributeValue( "poolsize", mediums );
						log.Info( "Service installation: Adding new 'Medium' Priority for the 'Finalizer' family" );

						var finalizer_low = finalizer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "Low" } } );
						finalizer_low.SetAttributeValue( "poolsize", lows );
						log.Info( "Service installation: Adding new 'Low' Priority for the 'Finalizer' family" );

						var finalizer_bottom = finalizer.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "Bottom" } } );
						finalizer_bottom.SetAttributeValue( "poolsize", bottoms );
						log.Info( "Service installation: Adding new 'Bottom' Priority for the 'Finalizer' family" );

						log.Info( "Service installation: Added new 'Finalizer' Threadpool settings. Make sure the poolsize attribute is properly set." );


						// For the 'Converter' family of ThreadPool
						string convsize = context.Parameters["convthread"].Trim();
						// convsize comes from the context's convthread parameter, which must be
						// present for Trim to run; it is the only size used by the Converter pool,
						// which receives only a Bottom priority.
						var converter = oPs.GetOrCreateChild( "ThreadPool", new Dictionary<string, string> { { "id", "Converter" } } );
						log.Info( "Service installation: Adding new ThreadPool node for the 'Converter' family" );

						var converter_bottom = converter.GetOrCreateChild( "ThreadPoolPriority", new Dictionary<string, string> { { "id", "Bottom" } } );
						converter_bottom.SetAttributeValue( "poolsize", convsize );
						log.Info( "Service installation: Adding new 'Bottom' Priority for the 'Converter' family" );

						log.Info( "Service installation: Added new 'Converter' Threadpool settings. Make sure the poolsize attribute is properly set." );

						// AddFirst makes this the first node inside ConfigurationSettings, above
						// every tag already there, rather than placing it directly before the
						// ThreadPools tree it explains.
						conf.AddFirst( new XComment( "Thread Pool Settings for Report Creation, Conversion. " +
													 "\nRenderer, Finalizer and Converter are defined values that muust not be changed " +
													 "\n- Renderer settings are mandatory " +
													 "\n- Finalizer settings are optional: If not defined, Renderer settings will be applied. " +
													 "\n- Converter settings are mandatory. " +
													 "\nThreadPoolPriority: " +
													 "\n- id: this is the name of the Piority pool " +
													 "\n- poolsize: This is the number of thread(s) that will be created in this pool " +
													 "\nAll type (Top, High, Medium, Low) of ThreadPoolPriority are optional but the [Bottom] one. " + "\n") ); 
						
						log.Info( "Service installation: Adding 'ThreadPool's informative comment" );
					}
				}
			};
		}

		/// <summary>
		/// Adds GeneratedReportRetentionDays with 1 after OutputRetentionDays in the global
		/// document, using the overload that takes the document, the anchor name, the new name and
		/// the value.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_030900_GeneratedReportRetentionDays()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add new cleanup retention limit for Generated Report folder.",
				Version = new Version("3.9.0"),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					UpgradeHelper.GetOrCreateSibling( xdoc, "OutputRetentionDays", "GeneratedReportRetentionDays", "1", XmlExtension.SiblingNodeAddMode.After );
				}
			};
		}

		/// <summary>
		/// Deletes ConvertQueueName from the global document; it is not among the tags either
		/// pre-processing patch adds.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_030902_RemoveConvQueue()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Remove obsolete Convertion Queue setting as it was never used.",
				Version = new Version( "3.9.2" ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					UpgradeHelper.DeleteNode( xdoc, "ConvertQueueName" );
				}
			};
		}

		/// <summary>
		/// Renames GeneatedReportRetentionDays to GeneratedReportRetentionDays in the global
		/// document, so a file with that spelling ends up with the name the 3.9.0 patch creates.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_030904_CorrectGeneratedReportRetentionDays()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Fix potential miss-spelling of 'GeneratedReportRetentionDays' from 'GeneatedReportRetentionDays'",
				Version = new Version( "3.9.4" ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					UpgradeHelper.RenameNode( xdoc, "GeneatedReportRetentionDays", "GeneratedReportRetentionDays" );
				}
			};
		}

		#endregion
 
		/// <summary>
		/// Removes UsePictureResolution from the global document; at the same version the local
		/// patch below adds it to the local document after DoNotCompressWordImages, so the setting
		/// moves from one file to the other.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_031000_Remove_UsePictureResolution()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Remove UsePictureResolution from Global configuration.",
				Version = new Version( "3.10.1" ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					UpgradeHelper.DeleteNode( xdoc, "UsePictureResolution" );
				}
			};
		}

		internal static ConfigurationPatch PatchLocalXml_031001_UsePictureResolution()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add the setting to activate or not the bugfix on images' resolution not being taken in account when embedded in Text or Grid component.",
				Version = new Version("3.10.1"),
				PatchType = PatchTypeEnum.Local,
				Patch = ( context, xdoc ) =>
				{
					UpgradeHelper.GetOrCreateSibling( xdoc, "DoNotCompressWordImages", "UsePictureResolution", "0", XmlExtension.SiblingNodeAddMode.After );
				}
			};
		}

		/// <summary>
		/// Adds a FontSettings block under ConfigurationSettings with one FontSetting for Cambria
		/// [Tabular] and four FontOption children: Ligatures set to All, and NumberForms,
		/// NumberSpacing and StylisticSets set to Default. Each explanatory comment goes in with
		/// AddFirst on ConfigurationSettings, so each later one lands above the earlier ones. The
		/// top of that element then reads StylisticSets, NumberSpacing, NumberForms, Ligatures and
		/// the FontSettings comment, all ahead of the elements they describe.
		/// </summary>
		internal static ConfigurationPatch PatchLocalXml_031007_AdvancedFontSettings()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add the Advanced Font Settings related to the OpenType Word 2010 features.",
				Version = new Version("3.10.7"),
				PatchType = PatchTypeEnum.Local,
				Patch = ( context, xdoc ) =>
				{
					// As in the thread-pool patch, exactly one ConfigurationSettings element must
					// exist, or Single throws.
					var conf = xdoc.Descendants( "ConfigurationSettings" ).Single( ); // can not be null. This will breaks if someone change ConfigurationSettings

					conf.AddFirst( new XComment( "FontSettings are processed after the FontTranslation" ) );
					var fcnode = conf.GetOrCreateChild( "FontSettings", "" );
					// FontSetting is requested by its fontName attribute and each FontOption by
					// its settingName and settingOption pair, both passed to GetOrCreateChild as
					// attribute dictionaries.
					var scnode = fcnode.GetOrCreateChild( "FontSetting", new Dictionary<string, string> { { "fontName", "Cambria [Tabular]" } } );

					// Lists the Ligatures values offered in the file; the option written below
					// uses All, the last entry.
					conf.AddFirst( new XComment(
						"Ligatures: None, \n" +
						"Standard, \n" +
						"Contextual, \n" +
						"Historical, \n" + 
						"Discretional, \n" +
						"StandardContextual, \n" +
						"StandardHistorical, \n" +
						"ContextualHistorical, \n" +
						"StandardDiscretional, \n" +
						"ContextualDiscretional, \n" + 
						"HistoricalDiscretional, \n" +
						"StandardContextualHistorical, \n" +
						"StandardContextualDiscretional, \n" +
						"StandardHistoricalDiscretional, \n" +
						"ContextualHistoricalDiscretional, \n" + 
						"All" ) );
					var l = scnode.GetOrCreateChild( "FontOption", new Dictionary<string, string> { { "settingName", "Ligatures" }, { "settingOption", "All" } } );

					conf.AddFirst( new XComment( "NumberForms: Default, Lining, OldStyle" ) );
					var n = scnode.GetOrCreateChild( "FontOption", new Dictionary<string, string> { { "settingName", "NumberForms" }, { "settingOption", "Default" } } );

					conf.AddFirst( new XComment( "NumberSpacing: Default, Proportional, Tabular" ) );
					var s = scnode.GetOrCreateChild( "FontOption", new Dictionary<string, string> { { "settingName", "NumberSpacing" }, { "settingOption", "Default" } } );

					conf.AddFirst( new XComment( "StylisticSets: Default, 1 to 20" ) );
					var o = scnode.GetOrCreateChild( "FontOption", new Dictionary<string, string> { { "settingName", "StylisticSets" }, { "settingOption", "Default" } } );
				}
			};
		}

		/// <summary>
		/// Adds DownloadTimeout with 10000 after GeneratedReportFolderPath, an anchor created only
		/// by the 3.8.0 GeneratedReportFolder patch, so that patch has to have run on the document
		/// first.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_031010_DownloadTimeout()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add new download timeout introduced in 3.10.10.",
				Version = new Version( "3.10.10" ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					UpgradeHelper.GetOrCreateSibling( xdoc, "GeneratedReportFolderPath", "DownloadTimeout", "10000", XmlExtension.SiblingNodeAddMode.After );
				}
			};
		}

		/// <summary>
		/// Adds OfficeCheckResiliency with 0 after ForceWordClose, which the global pre-processing
		/// supplies.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_031100_OfficeCheckResiliency()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add new Check for Office Resiliency introduced in 3.10.12.",
				Version = new Version( "3.11.0" ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					UpgradeHelper.GetOrCreateSibling( xdoc, "ForceWordClose", "OfficeCheckResiliency", "0", XmlExtension.SiblingNodeAddMode.After );
				}
			};
		}

		/// <summary>
		/// Adds JalvoroHookFile with JalvoroCrashRecovery.bat after JALVORORestartFile in the
		/// global document.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_031100_HookFile()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add new Hook batch File introduced in 3.10.12.",
				Version = new Version( "3.10.12" ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					UpgradeHelper.GetOrCreateSibling( xdoc, "JALVORORestartFile", "JalvoroHookFile", "JalvoroCrashRecovery.bat", XmlExtension.SiblingNodeAddMode.After );
				}
			};
		}

		/// <summary>
		/// Adds JalvoroHookFileArgument with /CheckResiliency:0 after JalvoroHookFile in the global
		/// document.
		/// </summary>
		internal static ConfigurationPatch PatchGlobalXml_031012_JalvoroHookFileArgument()
		{
			return new ConfigurationPatch
			{
				Name = MethodBase.GetCurrentMethod().Name,
				Description = "Add new Hook batch File introduced in 3.10.12.",
				Version = new Version( "3.11.0" ),
				PatchType = PatchTypeEnum.Global,
				Patch = ( context, xdoc ) =>
				{
					// The anchor JalvoroHookFile is created by PatchGlobalXml_031100_HookFile, so that
					// patch has to be applied before this one.
					UpgradeHelper.GetOrCreateSibling( xdoc, "JalvoroHookFile", "JalvoroHookFileArgument", "/CheckResiliency:0", XmlExtension.SiblingNodeAddMode.After );
				}
			};
		}

	}
}
