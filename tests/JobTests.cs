/*
 * End-to-end tests that run the driver through EntryPoint against the cloud replacement. Each test
 * either uses the shared connected driver or creates its own, and checks the effect in three
 * places: the cloud's device JSON, the entities' property values, and the log or request queues.
 * Positions taken from those queues before an action limit each count to what that action caused.
 * Tests that change shared cloud state set the devices they depend on first, and undo added
 * devices, trial files and logging options when they finish.
 */
using Xunit;

namespace LevitonDecoraDriver.Tests;

/// <summary>One test a job, through the driver as EntryPoint joins it.</summary>
[Collection("cloud")]
public class JobTests(Cloud cloud)
{
    /// <summary>
    /// Entity ids are "leviton-" followed by the cloud device id, which is what the cloud.Power and
    /// cloud.Device lookups take.
    /// </summary>
    private const string Dimmer = "leviton-7001", Switch = "leviton-7002", Outlet = "leviton-7003",
        Fan = "leviton-7004", Scenes = "leviton-scene-controller";

    [Fact]
    public void Loading_shows_the_configuration_form_starts_the_trial_and_shows_status_and_mac()
    {
        // With no Apply call there are no credentials, so only the configuration form and licence
        // state are checked here.
        using var driver = new Driver();

        Assert.Equal(
            ["CloudAuth/Username", "CloudAuth/Password", "Settings/ResidenceName", "Settings/PollingInterval",
             "Settings/EnableVerboseLogging", "Settings/EnableDebugLog", "License/LicenseStatus", "License/ProcessorMac",
             "License/OfflineKey", "License/CheckLicense"],
            driver.Configuration.Items.Select(i => i.StepId + "/" + i.Id));
        // The status is filled in after loading, so this polls for up to 5 seconds instead of
        // reading it once.
        Wait.Until(() => driver.Setting("LicenseStatus")?.StartsWith("Trial active — 1") == true, 5, "trial status");
        // The MAC must be six lowercase hex pairs joined by colons.
        Assert.Matches("^([0-9a-f]{2}:){5}[0-9a-f]{2}$", driver.Setting("ProcessorMac"));
        Assert.True(File.Exists(Cloud.TrialFile));
    }

    [Fact]
    public void ApplyAll_connects_and_registers_each_device_named_with_its_room_with_initial_state()
    {
        var driver = cloud.Shared;

        var devices = driver.Value("$root", "platform:managedDevices");
        Assert.Contains("leviton-7001: Kitchen Lights (Kitchen) [Light, Leviton DW6HD", devices);
        Assert.Contains("leviton-7003: Lamp Outlet (Living Room) [Outlet", devices);
        Assert.Contains("leviton-7004: Ceiling Fan (Living Room) [Fan", devices);
        Assert.Contains("leviton-scene-controller: Leviton Scenes", devices);
        // 7005 is in the account but must not be registered.
        Assert.DoesNotContain("leviton-7005", devices);
        // The initial state is published when the device is registered, so it appears in Changes
        // without any command being sent.
        Assert.Contains("leviton-7003 light:isOn=true", driver.Changes);
        Assert.Contains("Leviton: Connected — 4 devices, 3 rooms, 2 scenes.", string.Join("\n", driver.Log));
    }

    [Fact]
    public void A_wrong_password_logs_the_error_and_retries_with_a_doubling_backoff()
    {
        using var driver = new Driver();
        driver.Apply(null, ("Username", Cloud.Email), ("Password", "wrong"));

        // The first retry is 30 s after the 401. The second wait allows 40 s because the retry
        // attempt fires 30 s after the first one is scheduled, fails, and then schedules retry #2
        // at double the delay, 60 s.
        driver.WaitForLog("Leviton: Scheduling retry #1 in 30s...");
        Assert.Equal(1, driver.CountLog("INIT_FAILED — Authentication failed: HTTP 401"));
        driver.WaitForLog("Leviton: Scheduling retry #2 in 60s...", seconds: 40);
        Assert.Equal(2, driver.CountLog("INIT_FAILED"));
    }

    [Fact]
    public void ApplyStep_checks_the_credentials_and_Settings_reconnects_with_a_polling_floor()
    {
        using var driver = new Driver();

        // Errors are keyed by item id. An empty email is reported before the password is checked.
        Assert.Equal("Email address is required", driver.Apply("CloudAuth", ("Username", ""), ("Password", ""))!.Errors["Username"]);
        Assert.Equal("Password is required", driver.Apply("CloudAuth", ("Username", Cloud.Email))!.Errors["Password"]);
        // The Username from the previous step is kept, so giving only the Password here passes
        // validation.
        Assert.Null(driver.Apply("CloudAuth", ("Password", Cloud.Password)));
        // Validating the CloudAuth step alone must not schedule a connection.
        Assert.Equal(0, driver.CountLog("Scheduling cloud connection"));

        // Saving Settings starts the connection. An unknown residence name falls back to the
        // account's first residence.
        Assert.Null(driver.Apply("Settings", ("ResidenceName", "Nowhere"), ("PollingInterval", "2")));
        driver.WaitForLog("Leviton: Connected —");
        Assert.Equal(1, driver.CountLog("Residence 'Nowhere' not found — using first: 'Main House'"));
        var since = driver.Log.Count;
        driver.Apply("CloudAuth");
        // The saved interval of 2 is reported as 15s, the floor, and the line is written during
        // Apply, because the count is taken without waiting.
        Assert.Equal(1, driver.CountLog("polling=15s", since));

        // Settings saved again while the connect waits on the cloud: the old attempt stops, one connects.
        since = driver.Log.Count;
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The callback stays blocked until release is set. The test relies on the driver's cloud
        // requests waiting while it is held, and held.Wait makes sure the block is in place before
        // Settings are saved.
        _ = Task.Run(() => cloud.Server.Update(_ => { held.Set(); release.Wait(); return 0; }));
        held.Wait();
        try
        {
            driver.Apply("Settings", ("PollingInterval", "600"));
            driver.WaitForLog("Leviton: Authenticating...", since);
            // This second save must stop the attempt that is stuck authenticating. The 6-second
            // sleep gives that attempt time to see the shutdown while the server is still held.
            driver.Apply("Settings", ("PollingInterval", "601"));
            Thread.Sleep(6000);
        }
        finally { release.Set(); }
        driver.WaitForLog("Leviton: Connected —", since);
        Thread.Sleep(1000);
        // The one-second pause gives a second, wrongly surviving connect time to log, so the count
        // of exactly 1 proves only one attempt finished.
        Assert.Equal(1, driver.CountLog("Leviton: Connected —", since));
        Assert.Equal(1, driver.CountLog("Leviton: Shutdown requested, aborting init.", since));
    }

    [Fact]
    public void ClearValues_disconnects_and_a_later_ApplyAll_without_credentials_starts_nothing()
    {
        using var driver = new Driver().Connect(("PollingInterval", "1"));
        // Counting starts after the connect, so the wait needs a real poll, not the requests made
        // while connecting.
        var connected = cloud.Requests.Count;
        Wait.Until(() => cloud.CountRequests("/api/Residences/2001/iotSwitches", connected) > 0, 5, "a poll");

        Assert.Null(driver.Configuration.ClearValues(["Username", "Password"]));
        driver.WaitForLog("Leviton: Driver disconnected (non-blocking).");
        // The pause lets any poll already in progress finish before the baseline count is taken.
        Thread.Sleep(1500);
        var polls = cloud.CountRequests("/iotSwitches");
        var since = driver.Log.Count;
        driver.Apply(null);
        Thread.Sleep(2000);
        // With no credentials, ApplyAll must not restart polling; the poll count stays the same
        // over 2 seconds.
        Assert.Equal(polls, cloud.CountRequests("/iotSwitches"));
        Assert.Equal(1, driver.CountLog("credentials missing, skipping initialization", since));
    }

    [Fact]
    public void Dimmer_turns_on_and_off_sets_a_level_on_the_5_percent_grid_raises_and_lowers()
    {
        var driver = cloud.Shared;

        // 0.42 snaps to the 5% grid as 0.4, which is brightness 40 in the cloud. Each raise or
        // lower then moves it by 5: 40 to 45, then 45 to 40 to 35.
        driver.Run(Dimmer, "lightDimmer:setLevel", "0.42");
        Assert.Equal("0.4", driver.Value(Dimmer, "lightDimmer:level"));
        Assert.Equal(("ON", 40), cloud.Power("7001"));
        driver.Run(Dimmer, "lightDimmer:raise");
        Assert.Equal(("ON", 45), cloud.Power("7001"));
        driver.Run(Dimmer, "lightDimmer:lower");
        driver.Run(Dimmer, "lightDimmer:lower");
        Assert.Equal(("ON", 35), cloud.Power("7001"));
        driver.Run(Dimmer, "light:off");
        // Turning off changes only power; brightness 35 is kept, so the next light:on brings back
        // level 0.35.
        Assert.Equal(("OFF", 35), cloud.Power("7001"));
        Assert.Equal("false", driver.Value(Dimmer, "light:isOn"));
        driver.Run(Dimmer, "light:on");
        Assert.Equal(("ON", 35), cloud.Power("7001"));
        Assert.Equal("0.35", driver.Value(Dimmer, "lightDimmer:level"));
    }

    [Fact]
    public void Switch_and_outlet_turn_on_and_off()
    {
        var driver = cloud.Shared;

        foreach (var (entity, id) in new[] { (Switch, "7002"), (Outlet, "7003") })
        {
            driver.Run(entity, "light:on");
            Assert.Equal("ON", (string?)cloud.Device(id)["power"]);
            Assert.Equal("true", driver.Value(entity, "light:isOn"));
            driver.Run(entity, "light:off");
            Assert.Equal("OFF", (string?)cloud.Device(id)["power"]);
            Assert.Equal("false", driver.Value(entity, "light:isOn"));
        }
    }

    [Fact]
    public void Fan_commands_set_power_and_speed_and_the_label_and_icon_follow()
    {
        var driver = cloud.Shared;

        // Each named speed has a brightness: LOW 25, MEDIUM 50, HIGH 75, MAX 100.
        foreach (var (command, speed, level) in new[] { ("fanSpeedLow", "LOW", 25), ("fanSpeedMedium", "MEDIUM", 50), ("fanSpeedHigh", "HIGH", 75), ("fanSpeedMax", "MAX", 100) })
        {
            driver.Run(Fan, command);
            Assert.Equal(speed, (string?)cloud.Device("7004")["speed"]);
            Assert.Equal(("ON", level), cloud.Power("7004"));
        }
        driver.Run(Fan, "fanOff");
        // Off sets brightness to 0 as well as power. fanOn then returns to MAX at 100, and the
        // label and icon follow the on/off state.
        Assert.Equal(("OFF", 0), cloud.Power("7004"));
        Assert.Equal(("Off", "icFanOff"), (driver.Value(Fan, "fanSpeedLabel"), driver.Value(Fan, "fanIcon")));
        driver.Run(Fan, "fanOn");
        Assert.Equal(("ON", 100), cloud.Power("7004"));
        Assert.Equal(("Max", "icFanOn"), (driver.Value(Fan, "fanSpeedLabel"), driver.Value(Fan, "fanIcon")));
        // From the on state left by fanOn, the toggle turns the fan off. setFanIsOn "true" then
        // turns it on again at 100.
        driver.Run(Fan, "fanToggle");
        Assert.Equal("false", driver.Value(Fan, "fanIsOn"));
        driver.Run(Fan, "setFanIsOn", "true");
        Assert.Equal(("ON", 100), cloud.Power("7004"));
    }

    [Fact]
    public void Fan_extension_ui_is_published_and_its_commands_run_fan_commands()
    {
        var driver = cloud.Shared;

        Assert.Contains("\"commandId\":\"fanSpeedHigh\"", driver.Value(Fan, "extension:uiDefinition"));
        driver.Run(Fan, "extension:doCommand", "fanSpeedHigh");
        Assert.Equal(("ON", 75), cloud.Power("7004"));
        // Setting fanIsOn to false through the extension behaves like fanOff: power OFF and
        // brightness 0.
        driver.Run(Fan, "extension:setPropertyValue", "fanIsOn", "false");
        Assert.Equal(("OFF", 0), cloud.Power("7004"));
        Assert.Equal("false", driver.Value(Fan, "fanIsOn"));
    }

    [Fact]
    public void Scene_controller_lists_the_activities_and_activates_one()
    {
        var driver = cloud.Shared;
        // 7001 is set off at 10 first, so activating the scene visibly sets it to ON at 80 and the
        // fan to MEDIUM.
        cloud.SetDevice("7001", """{"power":"OFF","brightness":10}""");

        // Scenes are listed as "{id: name, ...}" in this order.
        Assert.Equal("{4001: Good Morning, 4002: All Off}", driver.Value(Scenes, "scenes"));
        driver.Run(Scenes, "activateScene", "4001");
        Assert.Equal(("ON", 80), cloud.Power("7001"));
        Assert.Equal("MEDIUM", (string?)cloud.Device("7004")["speed"]);
    }

    [Fact]
    public void A_change_made_outside_the_driver_reaches_the_entities_at_the_next_poll()
    {
        // These states are set before the driver connects, so the later edits are true changes
        // that only a poll can pick up.
        cloud.SetDevice("7001", """{"power":"OFF","brightness":60}""");
        cloud.SetDevice("7004", """{"power":"OFF","brightness":0}""");
        using var driver = new Driver().Connect(("PollingInterval", "1"));

        cloud.SetDevice("7001", """{"power":"ON","brightness":30}""");
        cloud.SetDevice("7004", """{"power":"ON","brightness":26}""");
        // Brightness 30 reads back as level 0.3, and fan brightness 26 is reported as speed
        // MEDIUM.
        Wait.Until(() => driver.Value(Dimmer, "lightDimmer:level") == "0.3" && driver.Value(Fan, "fanSpeed") == "MEDIUM", 5, "poll");
        Assert.Equal("true", driver.Value(Dimmer, "light:isOn"));
        Assert.Equal("true", driver.Value(Fan, "fanIsOn"));
    }

    [Fact]
    public void Refresh_devices_adds_new_devices_drops_removed_ones_and_reports_refreshing()
    {
        var driver = cloud.Shared;
        // The new device goes in room 6001, which the test expects to show as Kitchen. Update
        // needs a return value, so the callback returns 0.
        cloud.Server.Update(data =>
        {
            data["iotSwitches"]!.AsArray().Add(System.Text.Json.Nodes.JsonNode.Parse("""
                {"id":7006,"residenceId":2001,"residentialRoomId":6001,"name":"Desk Plug","model":"DW15S",
                 "customType":"Outlet","canSetLevel":false,"power":"ON","brightness":0,"connected":true}
                """));
            return 0;
        });
        var since = driver.Changes.Count;

        driver.Run("$root", "platform:refreshDevices");
        Assert.Contains("leviton-7006: Desk Plug (Kitchen) [Outlet", driver.Value("$root", "platform:managedDevices"));
        Assert.Equal("true", driver.Value("leviton-7006", "light:isOn"));
        // The refresh must raise isRefreshing exactly once and lower it exactly once, in that
        // order.
        Assert.Equal(["$root platform:isRefreshing=true", "$root platform:isRefreshing=false"],
            driver.Changes.Skip(since).Where(c => c.Contains("isRefreshing")));

        // Removing 7006 returns the shared account to its starting device list for the other
        // tests.
        cloud.Server.Update(data => data["iotSwitches"]!.AsArray().Remove(data["iotSwitches"]!.AsArray().Single(n => (int)n!["id"]! == 7006)));
        driver.Run("$root", "platform:refreshDevices");
        Assert.Null(driver.Controller.FindEntity("leviton-7006"));
        Assert.DoesNotContain("leviton-7006", driver.Value("$root", "platform:managedDevices"));
    }

    [Fact]
    public void After_the_trial_control_is_refused_and_the_device_is_unchanged()
    {
        // The start time is written in round-trip ("o") format. Three hours back is enough for the
        // driver to report the trial as expired.
        File.WriteAllText(Cloud.TrialFile, DateTime.UtcNow.AddHours(-3).ToString("o"));
        try
        {
            cloud.SetDevice("7002", """{"power":"OFF"}""");
            // A new driver is used because the trial file is read when a driver loads; the shared
            // driver has already loaded.
            using var driver = new Driver().Connect();

            driver.Run(Switch, "light:on");
            Assert.Equal("OFF", (string?)cloud.Device("7002")["power"]);
            Assert.Equal(1, driver.CountLog("blocked - driver not licensed. Trial expired"));
            Wait.Until(() => driver.Setting("LicenseStatus")?.StartsWith("Trial expired") == true, 5, "expired status");
        }
        finally
        {
            // Deleting the file lets drivers created later start a fresh trial.
            File.Delete(Cloud.TrialFile);
        }
    }

    [Fact]
    public void CheckLicense_and_an_offline_key_are_refused_while_the_trial_keeps_control()
    {
        var driver = cloud.Shared;
        var since = driver.Log.Count;

        driver.Apply("License", ("CheckLicense", "true"));
        driver.WaitForLog("[License] State changed: Trial - The licence server refused the check", since);
        // After the check finishes, the driver resets CheckLicense to false on its own, so this
        // polls.
        Wait.Until(() => driver.Setting("CheckLicense") == "false", 5, "CheckLicense reset");
        driver.Apply("License", ("OfflineKey", "AAAA-BBBB-CCCC"));
        Assert.Equal(1, driver.CountLog("State changed: Trial - Offline key rejected", since));
        // An empty offline key clears the stored key instead of being rejected.
        driver.Apply("License", ("OfflineKey", ""));
        Assert.Equal(1, driver.CountLog("[License] Offline key cleared.", since));

        // A refused check or key leaves the trial in place, so control still works.
        driver.Run(Switch, "light:on");
        Assert.Equal("ON", (string?)cloud.Device("7002")["power"]);
    }

    [Fact]
    public void Verbose_logging_adds_lines_and_the_debug_log_writes_its_file()
    {
        var driver = cloud.Shared;
        var debugLog = Path.Combine(Cloud.StoragePath, "debug.log");
        File.Delete(debugLog);

        // With verbose logging off, the fan command writes no verbose line and no debug file.
        driver.Run(Fan, "fanSpeedLow");
        Assert.Equal(0, driver.CountLog("Fan speed set to LOW"));
        Assert.False(File.Exists(debugLog));
        driver.Apply(null, ("EnableVerboseLogging", "true"), ("EnableDebugLog", "true"));
        try
        {
            driver.Run(Fan, "fanSpeedMedium");
            Assert.Equal(1, driver.CountLog("Fan speed set to MEDIUM"));
            Assert.Contains("[VERBOSE] Leviton: Fan speed set to MEDIUM", File.ReadAllText(debugLog));
        }
        finally
        {
            // Both options are turned off in finally so the shared driver goes back to quiet
            // logging for later tests.
            driver.Apply(null, ("EnableVerboseLogging", "false"), ("EnableDebugLog", "false"));
        }
    }

    [Fact]
    public void A_rejected_session_logs_in_again_and_retries_once()
    {
        var driver = cloud.Shared;
        cloud.SetDevice("7002", """{"power":"OFF"}""");
        var (logSince, requestSince) = (driver.Log.Count, cloud.Requests.Count);

        // Ending the sessions makes the next PUT fail with 401. The request log must then show
        // exactly one login and one repeated PUT.
        cloud.Server.EndSessions();
        driver.Run(Switch, "light:on");

        Assert.Equal("ON", (string?)cloud.Device("7002")["power"]);
        Assert.Equal(1, driver.CountLog("Received 401 — re-authenticating and retrying", logSince));
        Assert.Equal(["PUT /api/IotSwitches/7002 -> 401", "POST /api/Person/login -> 200", "PUT /api/IotSwitches/7002 -> 200"],
            cloud.Requests.Skip(requestSince));
    }

    [Fact]
    public void Disposing_the_controller_stops_polling()
    {
        // No using here, because disposing is the action under test.
        var driver = new Driver().Connect(("PollingInterval", "1"));
        var connected = cloud.Requests.Count;
        Wait.Until(() => cloud.CountRequests("/api/Residences/2001/iotSwitches", connected) > 0, 5, "a poll");

        driver.Dispose();
        var polls = cloud.CountRequests("/iotSwitches");
        Thread.Sleep(2500);
        Assert.Equal(polls, cloud.CountRequests("/iotSwitches"));
        // "Leviton: Driver disconnected." with its full stop does not match the "(non-blocking)"
        // line that ClearValues writes, so this counts only the dispose path.
        Assert.Equal(1, driver.CountLog("Leviton: Driver disconnected."));
    }
}
