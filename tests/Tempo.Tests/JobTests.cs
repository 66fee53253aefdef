namespace Tempo.Tests;

public class JobTests
{
    [Fact]
    public void StartShowsTimerPageWithRail()
    {
        var o = HostRun.Run("show");
        foreach (var id in new[] { "Nav_Timer", "Nav_Workouts", "Nav_History", "Nav_Settings", "Nav_Pro", "Tm_StartPause", "Tm_Phase" })
            Assert.Contains(id + " [", o);
        Assert.Equal("Start", HostRun.Value(o, "Tm_StartPause"));
    }
}
