/*
 * Checks that a cabinet session outlives its CabinetApi instance: a new instance loads it from
 * storage, and Logout clears it for both.
 */
using ServiceLib.Services.ZalbeLorCabinet;

namespace ServiceLib.Tests;

public class SessionSmokeTests
{
    [Fact]
    public void NewInstanceLoadsStoredSessionAndLogoutClearsIt()
    {
        TestEnv.SignedIn();
        var again = new CabinetApi();
        Assert.True(again.IsLoggedIn);
        Assert.Equal(CabinetServer.State.DemoEmail, again.Email);
        again.Logout();
        Assert.False(new CabinetApi().IsLoggedIn);
        Assert.False(again.IsLoggedIn);
    }
}
