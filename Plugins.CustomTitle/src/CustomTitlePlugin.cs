/*
 * Moves, deletes or creates custom-title rule files on construction, then keeps the jump-list
 * retriever's enabled flag in step with the app settings. The constructor reconciles a rules file
 * in the data directory with the local rules file, writes the initial rules if no local file
 * exists, and applies the current snapshot. A settings subscription re-applies the same flag on
 * later changes, and Dispose releases that subscription and the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;  

    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    
    private readonly IDisposable _jumpListRetrieverSubscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever, 
        CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        var snapshot = appSettings.GetSnapshot();
        // Later settings changes reach AppSettingsChanged through this subscription; the startup
        // value is applied explicitly at the end of the constructor.
        _jumpListRetrieverSubscription = appSettings.SafeSubscribe(AppSettingsChanged);
        _customTitleRetreiver = customTitleRetreiver;
        // Reconciliation runs before creation, so a customized data-dir file that gets moved
        // already occupies the local path and is not replaced by the initial rules.
        ConfigureCustomTitleFiles(Path.Combine(snapshot.DataDir(), Resource.f33), _customTitleRetreiver.GetLocalRulesFilePath());
        CreateInitialCustomTitleFile(_customTitleRetreiver.GetLocalRulesFilePath());
        AppSettingsChanged(snapshot);
    }

    private void AppSettingsChanged(IGlobalAppSettingsSnapshot appSettings)
    {
        var enabled = appSettings.Get<bool?>(Resource.f34);

        // A missing (null) setting counts as disabled.
        _jumpListRecentFileRetriever.SetIsEnabled(enabled.GetValueOrDefault());
    }
    
    private void ConfigureCustomTitleFiles(string defaultFilePath, string localRuleFilePath)
    {
        try
        {
            if (!File.Exists(defaultFilePath))
            {
                return;
            }

            // When both files hold customized rules, no branch matches and both are left as they
            // are.
            var defaultFileContent = File.ReadAllText(defaultFilePath);
            
            // A file equal to the initial rules carries no customization, so it is removed instead
            // of moved.
            if (defaultFileContent == Resource.InitialRules)
            {
                File.Delete(defaultFilePath);
            }
            else if (!File.Exists(localRuleFilePath))
            {
                EnsureDirectoryExists(localRuleFilePath);
                File.Move(defaultFilePath, localRuleFilePath);
            }
            else if (File.ReadAllText(localRuleFilePath) == Resource.InitialRules)
            {
                //Move default rule file to local file when settings are not custom
                File.Delete(localRuleFilePath);
                File.Move(defaultFilePath, localRuleFilePath);
            }
        }
        catch (Exception e)
        {
            // Any IO failure is logged and swallowed, so plugin construction still completes.
            ApplicationLog.WriteError(e);
        }
    } 
    
    private void CreateInitialCustomTitleFile(string filePath)
    {
        try
        {
            // An existing file is kept whatever its content.
            if (!File.Exists(filePath))
            {
                EnsureDirectoryExists(filePath);
                File.WriteAllText(filePath, Resource.InitialRules);
                ApplicationLog.WriteInfo(Resource.w18, filePath);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }
    
    private static void EnsureDirectoryExists(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // Path.GetDirectoryName returns null for a root path, leaving nothing to create.
        if (dir is null)
            return;
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    
    public void Dispose()
    {
        _jumpListRetrieverSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
