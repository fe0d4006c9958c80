using TheLastPotion.Progress;
using Xunit;

public class SmokeTests : SceneTest
{
    [Fact]
    public void ManagerWakes()
    {
        ProgressManager manager = Add<ProgressManager>("PM", "loadSaveOnAwake", false);
        Frames(2);
        Assert.Same(manager, ProgressManager.Instance);
    }
}
