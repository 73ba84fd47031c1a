using System;

namespace Ixtelin.Updater
{
	#region UpdaterEnums
	public enum Commands : uint
	{
		//General ActionService Commands
		Undefined     = 0,

		//Updater Commands
		Register,          //Register to the updater. 
		AddModule,         //Add a Module. This one links to Launcher updates. 
		GetUpdates,        //Command the updater to check with the server for new version.
		DownloadUpdate,    //Command the updater to download the updates.
		PauseDownload,     //Command the updater to pause the download.
		ShowUpdates,       //Command the updater to show the UI.
		InstallUpdates,    //Command the updater to install updates.
		CheckForUpdates,   //Command to the updater to check for updates.
		CancelDownload,    //Command to the updater to cancel the download.
		GetAvailableSoftware,//Command to the updater to get available software downloads.
		SetIconPath,         //Set the icon path of the updater.
		DownloadNewSoftware, //Download new software
		InstallNewSoftware,  //Install new software
		PostponeUpdates,     //Postpone Updates Event
		RegisterDevices,     //Register Ixtelin Devices
		UnregisterDevices,   //Unregister Ixtelin Devices
		ClearRegisteredDevices, //Clear Registered Ixtelin Devices
		GetRegisteredDevices,   //Returns a list of registered devices			
		CreateTournamentInstaller, //Create Tournament Installer
		CancelTournamentInstaller, //Cancel Tournament Installer Creation
		GetInstalledSoftware,// Command to the updater get installed software.
		PauseSoftwareDownload,// Command to the updater to pause software downloads.
		CancelSoftwareDownload,// Command to the updater to cancel the download.

		//Optional Modules (Supporting Cloud)
		GetOptionalModules,  // Command to get available optional modules.
		DownloadModule,      // Command to download an optional module.
		InstallModules,      // Command to install an optional module.
		RegisterForUpdates,  // Command to register device and modules for update.
		PauseModuleDownload, // Command to pause optional module download.
		CancelModuleDownload,// Command to cancel optional module download.
		/// <summary>
		/// Keep this member even though it is deprecated; removing it would shift every later
		/// command value.
		/// </summary>
		GetEndpoints_Depricated,   // Command to get a list of endpoints.
		SetEndpoint,               // Command to Set an endpoint
		GetInstalledOptionalModules,// Get Installed Modules (module updates),
		GetAvailableOptionalModules,
		RemoveModule,
		UninstallModules,
		
		//Events
		Event_DownloadProgress = 65536,
		Event_DownloadComplete,
		Event_InstallComplete,
		Event_UpdatesAvailable,
		Event_PrepareForUpdate,
		Event_ModuleInstallStart,
		Event_ModuleInstallComplete,
		Event_TournamentInstallerProgress,
		Event_TournamentInstallerComplete,
		Event_ModuleDownloadProgress,
		Event_ModuleDownloadComplete,
		Event_OptionalModuleInstallStart,
		Event_OptionalModuleInstallComplete,
		Event_InstallStarted,
		Event_CheckingForUpdates,
		Event_OptionalModuleUninstallStart,
		Event_OptionalModuleUninstallComplete,
		//Settings
		Setting_SetDownloadAutomatically = 131072,
		Setting_GetDownloadAutomatically,
		Setting_SetUpdateInterval,
		Setting_GetUpdateInterval,
		Setting_SetCheckAutomatically,
		Setting_GetCheckAutomatically,
		Setting_GetMaxDownloadSpeed,
		Setting_SetMaxDownloadSpeed,

		//General ActionServer commands for service to UI feedback
		Exception = 1073741824,
		/// <summary>
		/// 2147483648 does not fit in int, so the enum must stay uint-based.
		/// </summary>
		Response = 2147483648
	};
	/// <summary>
	/// Values are set explicitly, so reordering members keeps the numbers the same.
	/// </summary>
	public enum ModuleTypes
	{
		Installer = 0,
		Configurator = 1,
		Firmware = 2
	}
	//Current update status state
	public enum UpdateStatus
	{
		NotInstalled,
		Available,
		Downloading,
		Paused,
		Downloaded,
		Installing,
		Installed
	}
	//Download result
	public enum DownloadResult
	{
		Success,
		Failed_NetworkError,
		Failed_CRC,
		Failed_Unknown,
		Canceled,
		Unknown,
		Stopped
	}
	public enum InstallResult
	{
		Unknown,
		NotStarted,
		Started,
		Success,
		Failed,
		UnsupportedOS,
		Pending,
		Canceled
	}


	public enum CompressionTypes { None, Zip, Rar }

	#endregion
}
