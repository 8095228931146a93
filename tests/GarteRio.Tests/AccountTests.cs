using GarteRio.App.Services;
using Xunit;

namespace GarteRio.Tests;

public class AccountTests
{
    [Fact]
    public void DeviceLinkCodeIsNormalizedToLettersAndDigits()
    {
        Assert.Equal("AB12C", LinkCodeNormalizer.Normalize(" ab-12 c "));
        Assert.Equal("", LinkCodeNormalizer.Normalize(null));
    }
}
