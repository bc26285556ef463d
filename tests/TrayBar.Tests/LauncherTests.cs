/*
 * Runs ItemLauncher against real /bin/sh processes and checks, through the files those processes
 * write, three behaviours: a flow runs its steps in order with their delays, an app item starts
 * its executable, and a step that cannot start is logged to traybar.log in the config folder while
 * later steps still run. Each test uses a fresh temp folder from TestDirs. The started processes
 * finish on their own, so results are polled with WaitUntilAsync before they are asserted.
 */
using System.Diagnostics;

namespace TrayBar.Tests;

public class LauncherTests
{
    [Fact]
    public async Task A_flow_starts_its_steps_in_order_after_each_delay()
    {
        var dir = TestDirs.New();
        var output = Path.Combine(dir, "steps.txt");
        var flow = new SectionItem
        {
            Kind = ItemKind.Flow,
            Steps =
            {
                new FlowStep { Target = "/bin/sh", Arguments = $"-c \"echo one >> {output}\"" },
                new FlowStep { Target = "/bin/sh", Arguments = $"-c \"echo two >> {output}\"", DelaySeconds = 1 },
            },
        };
        // Timing starts before the launch so the step delay can be measured.
        var watch = Stopwatch.StartNew();

        await ItemLauncher.LaunchAsync(flow, "");

        // The second step's one-second delay must have passed before LaunchAsync returns; the
        // upper bound of 5 leaves slack for a slow machine.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 5);
        // The shells may not have written yet when LaunchAsync returns, so this polls until both
        // lines are present.
        await TestDirs.WaitUntilAsync(() => File.Exists(output) && File.ReadAllLines(output).Length >= 2);
        // Both steps append with >>, so the line order shows the order the steps ran in.
        Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(output));
    }

    [Fact]
    public async Task An_app_starts_its_path()
    {
        var dir = TestDirs.New();
        var app = Path.Combine(dir, "app.sh");
        File.WriteAllText(app, $"#!/bin/sh\necho started > {Path.Combine(dir, "out.txt")}\n");
        // The script must be executable by its owner or it cannot be started directly.
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await ItemLauncher.LaunchAsync(new SectionItem { Kind = ItemKind.App, ExecutablePath = app }, app);

        await TestDirs.WaitUntilAsync(() => File.Exists(Path.Combine(dir, "out.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "out.txt")));
    }

    [Fact]
    public async Task A_target_that_does_not_start_is_logged_and_the_flow_goes_on()
    {
        var settings = TestDirs.Settings();
        var output = Path.Combine(settings.ConfigDirectory, "after.txt");
        // This path is inside a folder that was just created, so nothing exists there and the
        // first step cannot start.
        var missing = Path.Combine(settings.ConfigDirectory, "no-such-program");
        var flow = new SectionItem
        {
            Kind = ItemKind.Flow,
            Steps = { new FlowStep { Target = missing }, new FlowStep { Target = "/bin/sh", Arguments = $"-c \"echo ok > {output}\"" } },
        };

        await ItemLauncher.LaunchAsync(flow, "");

        // The failure must be written to the log in this settings service's folder.
        Assert.Contains($"Could not start '{missing}'", File.ReadAllText(Path.Combine(settings.ConfigDirectory, "traybar.log")));
        await TestDirs.WaitUntilAsync(() => File.Exists(output));
        Assert.True(File.Exists(output));
    }
}
