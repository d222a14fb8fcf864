using RalmeRex.Core.Security;

namespace RalmeRex.Tests.Core;

public class PolicyTests
{
    [Fact]
    public void StricterOfKeepsStrictFromEitherSide()
    {
        var merged = PolicyFloor.StricterOf(new TrustPolicy { Mode = TrustMode.Strict }, new TrustPolicy { Mode = TrustMode.Prompt });
        Assert.Equal(TrustMode.Strict, merged.Mode);
    }
}
