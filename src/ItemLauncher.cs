using System.Diagnostics;

namespace TrayBar;

/// <summary>
/// Starts what a flyout item stands for: an app (elevated when RunAsAdministrator), a flow's steps
/// in order, each after its delay, or a service's address. A target that fails to start is logged
/// and the rest goes on.
/// </summary>
public static class ItemLauncher
{
    /// <param name="launchTarget">The flyout's hover hint; for a service, the address it opens.</param>
    public static async Task LaunchAsync(SectionItem item, string launchTarget)
    {
        switch (item.Kind)
        {
            case ItemKind.App:
                Start(item.ExecutablePath ?? "", null, item.RunAsAdministrator);
                break;
            case ItemKind.Flow:
                foreach (var step in item.Steps.ToList())
                {
                    if (step.DelaySeconds > 0) await Task.Delay(TimeSpan.FromSeconds(step.DelaySeconds));
                    Start(step.Target, step.Arguments, false);
                }
                break;
            default:
                if (launchTarget.Length > 0) Start(launchTarget, null, false);
                break;
        }
    }

    private static void Start(string target, string? arguments, bool elevated)
    {
        try
        {
            // The shell opens documents, folders and URLs as well as programs; "runas" asks for
            // elevation.
            using var _ = Process.Start(new ProcessStartInfo(target)
            {
                Arguments = arguments ?? "",
                UseShellExecute = true,
                Verb = elevated ? "runas" : "",
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Could not start '{target}': {ex.Message}");
        }
    }
}
