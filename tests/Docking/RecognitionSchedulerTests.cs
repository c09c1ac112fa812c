using selvanex.App.Docking;

namespace selvanex.App.Tests.Docking;

public sealed class RecognitionSchedulerTests
{
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void RequestWhilePausedIsDroppedWithTheSkipReason()
    {
        var scheduler = new RecognitionScheduler();
        scheduler.Pause("截图工具在前台");

        // A request made while paused is dropped rather than queued. The skip reason is the pause
        // reason with a prefix, and resume finds nothing to run.
        scheduler.Request("标题变化");
        Assert.Equal("暂停中：截图工具在前台", scheduler.LastSkipReason);

        scheduler.Resume();
        Assert.False(scheduler.TryBegin(T0, out _));
    }

    [Fact]
    public void RequestPendingBeforePauseRunsAfterResume()
    {
        var scheduler = new RecognitionScheduler();
        scheduler.Request("目标窗口激活");
        // A request made before the pause survives it and runs once resumed.
        scheduler.Pause("截图工具在前台");

        Assert.False(scheduler.TryBegin(T0, out _));
        scheduler.Resume();
        Assert.True(scheduler.TryBegin(T0, out var reason));
        Assert.Equal("目标窗口激活", reason);
    }

    [Fact]
    public void TryBeginWaitsMinIntervalFromThePreviousStart()
    {
        var scheduler = new RecognitionScheduler();
        scheduler.Request("启动");
        Assert.True(scheduler.TryBegin(T0, out _));
        scheduler.Complete();

        scheduler.Request("会话列表点击");
        // MinInterval counts from the previous start, not from Complete, so one millisecond early
        // is throttled.
        Assert.False(scheduler.TryBegin(T0 + RecognitionScheduler.MinInterval - TimeSpan.FromMilliseconds(1), out _));
        Assert.Equal("触发过于频繁，已节流", scheduler.LastSkipReason);
        Assert.True(scheduler.TryBegin(T0 + RecognitionScheduler.MinInterval, out var reason));
        Assert.Equal("会话列表点击", reason);
    }

    [Fact]
    public void RequestsDuringARunCoalesceIntoOneRunAfterComplete()
    {
        var scheduler = new RecognitionScheduler();
        var later = T0 + TimeSpan.FromSeconds(1);
        scheduler.Request("启动");
        Assert.True(scheduler.TryBegin(T0, out _));

        // Requests made during a run merge into one pending run that carries the latest reason.
        // After that run completes, nothing is left.
        scheduler.Request("窗口尺寸稳定");
        scheduler.Request("标题变化");
        Assert.False(scheduler.TryBegin(later, out _));
        Assert.Equal("上一次识别仍在进行", scheduler.LastSkipReason);

        scheduler.Complete();
        Assert.True(scheduler.TryBegin(later, out var reason));
        Assert.Equal("标题变化", reason);
        scheduler.Complete();
        Assert.False(scheduler.TryBegin(later + TimeSpan.FromSeconds(1), out _));
    }
}
