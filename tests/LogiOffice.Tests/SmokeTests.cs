using Xunit;
public class SmokeTests
{
    [Fact]
    public void Runs()
    {
        Assert.Equal(16, MelleRen.MyWebSocket.host.Length - 4);
    }
}
