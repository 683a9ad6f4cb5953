/*
 * The scheduled exit: the trigger's one firing per armed cycle, the schedule's local time through
 * the store, and closing the target process.
 */
using System.Diagnostics;

namespace GameAuto.Tests;

public sealed class ScheduledExitTests
{
    [Fact]
    public void The_trigger_fires_once_per_armed_cycle_and_again_after_rearming()
    {
        var at = new DateTimeOffset(2031, 7, 15, 21, 30, 0, TimeSpan.FromHours(2));
        var config = new ScheduledExitConfig(true, at, false);
        var trigger = new ScheduledExitTrigger();
        Assert.False(trigger.TryTrigger(config, at.AddSeconds(-1)));
        Assert.False(trigger.TryTrigger(config with { Enabled = false }, at));
        Assert.True(trigger.TryTrigger(config, at));
        Assert.False(trigger.TryTrigger(config, at.AddSeconds(1)));
        trigger.Rearm();
        Assert.True(trigger.TryTrigger(config, at.AddSeconds(2)));
    }

    [Fact]
    public void The_schedule_keeps_its_local_time_through_save_and_load()
    {
        AutomationProfileStore.Initialize();
        // A DateTimePicker's value carries no kind; it is the user's wall-clock time.
        var picked = new DateTime(2031, 7, 15, 21, 30, 0, DateTimeKind.Unspecified);
        var config = new ScheduledExitConfig(true, ScheduledExitConfig.FromLocalDateTime(picked), true);
        config.Save();
        var loaded = ScheduledExitConfig.Load();
        Assert.Equal(config, loaded);
        Assert.Equal((picked, config.ScheduledTime.Offset), (loaded.ScheduledTime.LocalDateTime, loaded.ScheduledTime.Offset));

        var fallback = DateTimeOffset.Now;
        Assert.Equal(fallback, ScheduledExitConfig.ParseScheduledTime("2031-07-15 21:30", fallback));
    }

    [Fact]
    public async Task Closing_kills_a_target_that_ignores_the_close_request_and_reports_a_gone_one()
    {
        // An ignored SIGTERM (Mono's close request) survives exec, so sleep itself ignores it.
        using var child = Process.Start(new ProcessStartInfo("sh", "-c \"trap '' TERM; echo ready; exec sleep 60\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        Assert.Equal("ready", child.StandardOutput.ReadLine());
        var selection = new ProcessSelection(string.Empty, child.Id);

        Assert.True(await ScheduledExitExecutor.CloseTargetAsync(selection));
        Assert.True(child.WaitForExit(1000));
        Assert.False(await ScheduledExitExecutor.CloseTargetAsync(selection));
    }
}
