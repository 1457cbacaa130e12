using Welnerex.PPTBridge.Input;
using Xunit;

namespace Welnerex.PPTBridge.Tests.Unit;

public class InputTests
{
    private static KeyBinding B(int vk, string action) => new(vk, action);

    [Theory]
    [InlineData("dev_r", 0x22, "next")]
    [InlineData("dev_r", 0x21, null)]
    [InlineData("dev_r", 0x42, null)]
    [InlineData("dev_r", 0x41, null)]
    [InlineData("dev_off", 0x22, null)]
    [InlineData("dev_x", 0x22, null)]
    public void Resolve_gives_first_real_binding_of_enabled_profile(string device, int vk, string? action)
    {
        var p = new InputProfiles();
        p.Set(new DeviceProfile("dev_r", true, [B(0x22, "next"), B(0x22, "prev"), B(0x21, "none"), B(0x42, " ")]));
        p.Set(new DeviceProfile("dev_off", false, [B(0x22, "next")]));
        Assert.Equal(action, p.Resolve(device, vk));
    }

    [Theory]
    [InlineData(0x21, true)]
    [InlineData(0xA2, false)]
    public void ShouldSwallow_never_swallows_bound_modifier(int vk, bool swallow)
    {
        var p = new InputProfiles();
        p.Set(new DeviceProfile("dev_a", true, [B(0x21, "prev"), B(0xA2, "ctrl")]));
        Assert.Equal(swallow, p.ShouldSwallow("dev_a", vk));
    }

    [Fact]
    public void Candidates_follow_every_change_of_enabled_profiles()
    {
        var p = new InputProfiles();
        p.Set(new DeviceProfile("a", true, [B(0x22, "next"), B(0x21, "none"), B(0x42, " "), B(0x10, "x")]));
        p.Set(new DeviceProfile("b", false, [B(0x23, "end")]));
        p.Set(new DeviceProfile(InputProfiles.PseudoDeviceId, true, [B(0x24, "home")]));
        Assert.Equal([0x22, 0x24], p.SwallowCandidates().Order());
        p.Set(new DeviceProfile("b", true, [B(0x23, "end")]));
        p.Remove("a");
        Assert.Equal([0x23, 0x24], p.SwallowCandidates().Order());
        p.Clear();
        Assert.Empty(p.SwallowCandidates());
    }

    private static KeySwallowDecider Decider()
    {
        var p = new InputProfiles();
        p.Set(new DeviceProfile(InputProfiles.PseudoDeviceId, true, [B(0x22, "next"), B(0x10, "blank")]));
        p.Set(new DeviceProfile("dev_a", true, [B(0x21, "prev"), B(0x22, "next")]));
        return new KeySwallowDecider(p);
    }

    [Theory]
    [InlineData(0x22, true, 0, true)]
    [InlineData(0x21, true, 0, false)]
    [InlineData(0x10, true, 0, false)]
    [InlineData(0x21, false, 0, true)]
    [InlineData(0x41, false, 0, false)]
    [InlineData(0x21, false, 17, false)]
    public void MightSwallow_fast_path(int vk, bool injected, int heldVk, bool might)
    {
        NativeKeyState.Override = k => k == heldVk;
        try { Assert.Equal(might, Decider().MightSwallow(vk, injected)); }
        finally { NativeKeyState.Override = null; }
    }

    [Theory]
    [InlineData(0x10, true, null, false, null, null, false, 0)]
    [InlineData(0x22, true, "dev_a", true, "dev_injected", "next", false, 0)]
    [InlineData(0x21, true, null, false, null, null, false, 0)]
    [InlineData(0x21, false, null, false, null, null, true, 1)]
    [InlineData(0x41, false, null, false, null, null, true, 0)]
    [InlineData(0x21, false, "dev_a", true, "dev_a", "prev", false, 0)]
    [InlineData(0x41, false, "dev_a", false, "dev_a", null, false, 0)]
    public void Decide_by_injection_and_correlated_device(int vk, bool injected, string? correlated,
        bool swallow, string? device, string? action, bool failedOpen, long failOpenCount)
    {
        var d = Decider();
        Assert.Equal(new SwallowDecision(swallow, device, action, failedOpen), d.Decide(vk, injected, correlated));
        Assert.Equal(failOpenCount, d.FailOpenCount);
    }

    [Theory]
    [InlineData(0x22, 100, 130, "b")]
    [InlineData(0x22, 100, 110, "a")]
    [InlineData(0x22, 121, 200, null)]
    [InlineData(0, 0, 0, null)]
    public void Ring_matches_newest_read_in_window(int vk, long od, long @do, string? device)
    {
        var r = new RawInputRing();
        r.Record(new(0x22, "a", 100));
        r.Record(new(0x22, "b", 120));
        r.Record(new(0x21, "c", 125));
        Assert.Equal(device, r.TryMatch(vk, od, @do));
    }

    [Fact]
    public void Ring_keeps_only_last_32_reads()
    {
        var r = new RawInputRing();
        r.Record(new(0x21, "old", 1));
        r.Record(new(0x22, "keep", 2));
        for (var i = 0; i < 31; i++) r.Record(new(0x41, "x", 3));
        Assert.Null(r.TryMatch(0x21, 0, 10));
        Assert.Equal("keep", r.TryMatch(0x22, 0, 10));
    }

    [Fact]
    public async Task Ring_wait_wakes_on_later_read_and_times_out()
    {
        var r = new RawInputRing();
        Assert.Null(r.WaitForMatch(0x22, 1000, 20));
        var t = Task.Run(async () => { await Task.Delay(30); r.Record(new(0x22, "late", 1010)); });
        Assert.Equal("late", r.WaitForMatch(0x22, 1000, 2000));
        await t;
    }

    [Theory]
    [InlineData(@"\\?\hid#vid_045e&pid_0845#7&1b&0&0000", 0x045e, 0x0845)]
    [InlineData(@"\\?\HID#VID_05AC&PID_024F&MI_00#8", 0x05ac, 0x024f)]
    [InlineData(@"\\?\hid#vid_zz5e&pid_08", null, null)]
    [InlineData(@"\\?\ACPI#PNP0303#4&1d", null, null)]
    public void ParseVidPid_reads_four_hex_digits(string path, int? vid, int? pid) =>
        Assert.Equal((vid, pid), DeviceRegistry.ParseVidPid(path));

    [Theory]
    [InlineData(@"\\?\hid#vid_045e&pid_0845#1", "SN1", @"\\?\hid#vid_045e&pid_0845#2", " sn1 ", true, true)]
    [InlineData(@"\\?\hid#vid_045e&pid_0845#1", "SN1", @"\\?\hid#vid_045e&pid_0845#1", "SN2", false, true)]
    [InlineData(@"\\?\hid#vid_045e&pid_0845#1", null, @"\\?\hid#vid_045e&pid_0845#2", null, false, false)]
    [InlineData(@"\\?\HID#VID_045E&PID_0845#1", "  ", @"\\?\hid#vid_045e&pid_0845#1", null, true, false)]
    [InlineData(@"\\?\hid#vid_045e#1", "SN1", @"\\?\hid#vid_045e#2", "SN1", false, false)]
    public void Identify_is_port_independent_only_with_vid_pid_serial(string pathA, string? serialA,
        string pathB, string? serialB, bool sameId, bool portIndependent)
    {
        var a = DeviceRegistry.Identify(pathA, serialA);
        var b = DeviceRegistry.Identify(pathB, serialB);
        Assert.Equal(sameId, a.DeviceId == b.DeviceId);
        Assert.Equal(portIndependent, a.IsPortIndependent);
        Assert.Matches("^dev_[0-9a-f]{16}$", a.DeviceId);
    }
}
