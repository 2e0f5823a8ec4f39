using SelleDex;
using Xunit;
using HostApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Tests;

public class DarkThemeTests
{
    [Fact]
    public void IsLight_follows_the_hosts_COLORTHEME()
    {
        // Setting the variable loads the stand-in before DarkTheme first searches for a host.
        HostApplication.SetSystemVariable("COLORTHEME", 1);
        Assert.True(DarkTheme.IsLight);

        HostApplication.SetSystemVariable("COLORTHEME", 0);
        Assert.False(DarkTheme.IsLight);
    }
}
