/*
 * Defines app-core options: a storage provider type that defaults to local storage, and an app
 * display name bound from the MkAppOptions:MkAppInfo configuration section.
 */
using Furion.ConfigurableOptions;
using CALNELIA.AppCore.Support.StorageProvider;
using Microsoft.Extensions.Configuration;

namespace CALNELIA.AppCore;

public class MkAppCoreOptions
{
    public Type StorageProvider = typeof(LocalStorageProvider);
}

[OptionsSettings("MkAppOptions:MkAppInfo")]
public class MkAppInfo : IConfigurableOptionsListener<MkAppInfo>
{
	public void OnListener(MkAppInfo options, IConfiguration configuration)
	{
		// Only Name is copied from the incoming options onto this instance.
		this.Name = options.Name;
	}

    public void PostConfigure(MkAppInfo options, IConfiguration configuration)
    {
    }
    public string Name { get; set; } = "系统";
}
