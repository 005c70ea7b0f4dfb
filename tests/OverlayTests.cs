/*
 * The taskbar strip job: on the stand-in desktop's taskbar, the strip draws the richest layout that
 * fits the room there, less room never gives a wider layout, and a taskbar that turns vertical
 * loses its strip.
 */
using System.Drawing;
using BlueBat.Battery;
using BlueBat.Desktop;
using BlueBat.Overlay;
using Xunit;

namespace BlueBat.Tests;

/// <summary>
/// Shares the serial Environment collection with the other desktop and environment tests.
/// </summary>
[Collection("Environment")]
public class OverlayTests
{
    [Fact]
    public void Strip_steps_down_from_Full_to_Lowest_as_the_taskbar_narrows()
    {
        BtDevice[] devices =
        [
            new("A1B2C3D4E5F6", "MX Keys", 15, true, true, DeviceKind.Keyboard),
            new("C0FFEE123456", "Pulse Band", 64, true, true),
            new("001122AABBCC", "Buds Pro", 85, true, false, DeviceKind.Headset),
        ];
        using var taskbar = new Taskbar(TaskbarLocator.IsWindows11, light: false);
        taskbar.Show();
        WindowCalls.Attach();

        var details = new List<OverlayDetail>();
        TaskbarOverlay? overlay = null;
        // Widths from 1600 down to 300 in steps of 100 give fourteen layouts to record.
        for (int width = 1600; width >= 300; width -= 100)
        {
            taskbar.Width = width;
            // The taskbar is looked up again on each pass so that Update sees its new width, and
            // exactly one must be found.
            var tb = Assert.Single(TaskbarLocator.FindAll());
            // The overlay is built once, from the first taskbar found, and is then updated in
            // place.
            overlay ??= new TaskbarOverlay(tb);
            overlay.Update(tb, null, devices, light: false);
            details.Add(overlay.Detail);
        }
        overlay!.Dispose();

        // Distinct keeps first-seen order, so all three layouts must occur and first appear as
        // Full, then Compact, then Lowest.
        Assert.Equal([OverlayDetail.Full, OverlayDetail.Compact, OverlayDetail.Lowest], details.Distinct());
        // The recorded list must equal its own sorted copy, so once a narrower width steps the
        // layout down, it never steps back up.
        Assert.Equal(details.OrderBy(d => d), details);
    }

    [Fact]
    public void Strip_leaves_a_taskbar_that_turns_vertical()
    {
        using var taskbar = new Taskbar(TaskbarLocator.IsWindows11, light: false);
        taskbar.Show();
        WindowCalls.Attach();
        using var monitor = new DeviceMonitor(TimeSpan.FromMinutes(1));
        using var controller = new OverlayController(monitor);
        Assert.True(controller.IsAttached);

        // A width of 48 and a height of 700 make the taskbar vertical.
        taskbar.Bounds = new Rectangle(0, 0, 48, 700);
        SettingsTests.Pump(TimeSpan.FromSeconds(3), () => !controller.IsAttached);
        Assert.False(controller.IsAttached);
    }
}
