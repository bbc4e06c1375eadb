/*
 * Tests for the rules behind the jobs: how the dimmer reads full and near-zero levels, how the API
 * client looks up residences, devices and rooms, where scenes come from, and how far a 401 is
 * retried. Some tests call LevitonApiClient directly through Connect, without a driver. Shared
 * cloud edits are made before use or undone in finally.
 */
using LevitonDecoraDriver.Models;
using Xunit;

namespace LevitonDecoraDriver.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
[Collection("cloud")]
public class RuleTests(Cloud cloud)
{
    private const string Dimmer = "leviton-7001", Switch = "leviton-7002";

    [Fact]
    public void Dimmer_full_level_echoes_recall_the_last_level_and_level_zero_turns_off_keeping_it()
    {
        var driver = cloud.Shared;
        driver.Run(Dimmer, "lightDimmer:setLevel", "0.3");
        // Level 0.3 followed by off is the starting state for both full-level cases below.
        driver.Run(Dimmer, "light:off");

        // A full level while off is a tile toggle: the last level comes back, not 100%.
        driver.Run(Dimmer, "lightDimmer:setLevel", "1.0");
        Assert.Equal(("ON", 30), cloud.Power("7001"));
        Assert.Equal("0.3", driver.Value(Dimmer, "lightDimmer:level"));

        // The full level that follows light:on is an echo and is dropped.
        driver.Run(Dimmer, "light:off");
        driver.Run(Dimmer, "light:on");
        driver.Run(Dimmer, "lightDimmer:setLevel", "1.0");
        Assert.Equal(("ON", 30), cloud.Power("7001"));

        // 0.01 turns the light off and keeps brightness 30, instead of storing a near-zero level.
        driver.Run(Dimmer, "lightDimmer:setLevel", "0.01");
        Assert.Equal(("OFF", 30), cloud.Power("7001"));
        Assert.Equal("false", driver.Value(Dimmer, "light:isOn"));
    }

    [Fact]
    public void Residences_reached_directly_and_through_an_account_are_listed_once()
    {
        var api = Connect();

        // Each residence must appear exactly once, in this order.
        Assert.Equal(["2001 Main House", "2002 Lake Cabin"], api.GetResidences().Select(r => r.Id + " " + r.Name));
    }

    [Fact]
    public void Devices_fall_back_to_the_filter_query_when_the_relation_is_empty_and_rooms_accept_an_empty_list()
    {
        var api = Connect();
        var since = cloud.Requests.Count;

        // 2999 has no devices or rooms. The request log shows the empty relation followed by the
        // filter query for devices, and a single request for rooms.
        Assert.Empty(api.GetDevices("2999"));
        Assert.Empty(api.GetRooms("2999"));
        Assert.Equal(["GET /api/Residences/2999/iotSwitches -> 200", "GET /api/IotSwitches -> 200",
                      "GET /api/Residences/2999/residentialRooms -> 200"], cloud.Requests.Skip(since));
    }

    [Fact]
    public void A_residence_without_activities_uses_its_room_scenes_and_an_unknown_scene_is_only_logged()
    {
        cloud.SetDevice("7101", """{"power":"OFF"}""");
        // The lowercase name still selects "Lake Cabin", so residence names match without regard
        // to case.
        using var driver = new Driver().Connect(("ResidenceName", "lake cabin"));

        Assert.Equal("{5001: Cabin Evening}", driver.Value("leviton-scene-controller", "scenes"));
        // 4001 belongs to another residence, so it is only logged and nothing is sent.
        driver.Run("leviton-scene-controller", "activateScene", "4001");
        Assert.Equal(1, driver.CountLog("Scene '4001' is not a scene of this residence"));
        driver.Run("leviton-scene-controller", "activateScene", "5001");
        Assert.Equal("ON", (string?)cloud.Device("7101")["power"]);
    }

    [Fact]
    public void A_401_whose_new_login_fails_is_not_retried_again()
    {
        var driver = cloud.Shared;
        cloud.SetDevice("7002", """{"power":"OFF"}""");
        // Changing the account password makes the re-login after the 401 fail. The finally block
        // restores it for the other tests.
        cloud.Server.Update(data => data["person"]!["password"] = "changed");
        try
        {
            var (logSince, requestSince) = (driver.Log.Count, cloud.Requests.Count);
            cloud.Server.EndSessions();

            driver.Run(Switch, "light:on");
            Assert.Equal("OFF", (string?)cloud.Device("7002")["power"]);
            Assert.Equal(1, driver.CountLog("Error setting power for 7002: Authentication failed: HTTP 401", logSince));
            // Exactly two requests are made: after the failed login there is no further retry and
            // no second login.
            Assert.Equal(["PUT /api/IotSwitches/7002 -> 401", "POST /api/Person/login -> 401"], cloud.Requests.Skip(requestSince));
        }
        finally
        {
            cloud.Server.Update(data => data["person"]!["password"] = Cloud.Password);
        }
    }

    private static LevitonApiClient Connect()
    {
        // The client is used on its own, without a driver, so residence, device and room lookups
        // can be checked request by request.
        var api = new LevitonApiClient(new LevitonAuthService());
        api.Connect(new DriverConfiguration { Username = Cloud.Email, Password = Cloud.Password });
        return api;
    }
}
