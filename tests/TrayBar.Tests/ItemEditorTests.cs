namespace TrayBar.Tests;

public class ItemEditorTests
{
    private static ItemRowViewModel Edit(SectionItem item)
    {
        var vm = new ItemRowViewModel(item, TestDirs.New()) { IsNew = true };
        vm.BeginEdit();
        return vm;
    }

    [Fact]
    public void A_service_is_validated_then_saved_with_every_field()
    {
        var vm = Edit(new SectionItem { Kind = ItemKind.Service, Name = "New service", Ping = new PingConfig() });
        Assert.Equal(("30", "3"), (vm.EditInterval, vm.EditTimeout));

        Assert.False(vm.Validate());
        Assert.Equal("Host or URL is required.", vm.ErrorText);
        vm.EditHost = "db.local";
        vm.EditMethodIndex = 2;
        vm.EditPort = "70000";
        Assert.False(vm.Validate());
        Assert.Equal("Port must be between 1 and 65535.", vm.ErrorText);
        vm.EditPort = "5432";
        vm.EditInterval = "4";
        Assert.False(vm.Validate());
        Assert.Equal("Interval must be at least 5 seconds.", vm.ErrorText);
        vm.EditInterval = "10";
        vm.EditTimeout = "10";
        Assert.False(vm.Validate());
        Assert.Equal("Timeout must be at least 1 second and less than the interval.", vm.ErrorText);
        vm.EditTimeout = "2";
        Assert.True(vm.Validate());
        Assert.Equal("", vm.ErrorText);

        vm.CommitToModel();
        var ping = vm.Item.Ping!;
        Assert.Equal(("db.local", CheckMethod.TcpPort, 5432, 10, 2), (ping.HostOrUrl, ping.Method, ping.Port, ping.IntervalSeconds, ping.TimeoutSeconds));
    }

    [Fact]
    public void The_first_status_dot_choice_keeps_the_dot_on_the_icon()
    {
        var vm = Edit(new SectionItem { Kind = ItemKind.Service, Name = "web", Ping = new PingConfig { HostOrUrl = "example.org" } });
        vm.EditBadgeIndex = 0;
        vm.CommitToModel();
        Assert.Equal(BadgeDisplay.OnIcon, vm.Item.Ping!.ShowBadge);

        vm.BeginEdit();
        vm.EditBadgeIndex = 1;
        vm.CommitToModel();
        Assert.Equal(BadgeDisplay.InListOnly, vm.Item.Ping.ShowBadge);
    }

    [Fact]
    public void An_http_service_gets_a_scheme_and_keeps_its_auth_options()
    {
        var vm = Edit(new SectionItem { Kind = ItemKind.Service, Name = "web", Ping = new PingConfig() });
        vm.EditHost = "status.example.org";
        vm.EditMethodIndex = 1;
        vm.EditPort = "8080";
        vm.EditAuthHeader = " Basic abc ";
        vm.EditIgnoreCert = true;

        Assert.True(vm.Validate());
        vm.CommitToModel();

        var ping = vm.Item.Ping!;
        Assert.Equal("https://status.example.org", ping.HostOrUrl);
        // The port belongs to TCP checks only.
        Assert.Null(ping.Port);
        Assert.Equal(("Basic abc", true), (ping.AuthHeader, ping.IgnoreCertificateErrors));
    }

    [Fact]
    public void A_flow_is_validated_step_by_step_then_saved_in_order()
    {
        var existing = Path.Combine(TestDirs.New(), "tool.exe");
        File.WriteAllText(existing, "");
        var vm = Edit(new SectionItem { Kind = ItemKind.Flow, Name = "Morning", Steps = { new FlowStep() } });

        Assert.False(vm.Validate());
        Assert.Equal("Step 1: target is required — fill it in or remove the step.", vm.ErrorText);
        vm.EditSteps[0].Target = existing;
        vm.EditSteps.Add(new FlowStepEditViewModel { Target = "https://mail.example.org", Arguments = " ", Delay = "601" });
        Assert.False(vm.Validate());
        Assert.Equal("Step 2: delay must be between 0 and 600 seconds.", vm.ErrorText);
        vm.EditSteps.Add(new FlowStepEditViewModel { Target = Path.Combine(Path.GetDirectoryName(existing)!, "missing.exe") });
        vm.EditSteps[1].Delay = "5";
        Assert.False(vm.Validate());
        Assert.Equal("Step 3: file not found — check the path.", vm.ErrorText);
        vm.EditSteps.RemoveAt(2);
        vm.EditSteps[0].Arguments = " --quiet ";
        Assert.True(vm.Validate());

        vm.CommitToModel();
        Assert.Collection(vm.Item.Steps,
            s => Assert.Equal((existing, "--quiet", 0), (s.Target, s.Arguments, s.DelaySeconds)),
            s => Assert.Equal(("https://mail.example.org", (string?)null, 5), (s.Target, s.Arguments, s.DelaySeconds)));
    }

    [Fact]
    public void A_saved_item_is_dirty_only_when_a_field_differs()
    {
        var item = new SectionItem { Kind = ItemKind.Service, Name = "db", Ping = new PingConfig { HostOrUrl = "db.local", ShowBadge = BadgeDisplay.OnIcon } };
        var vm = new ItemRowViewModel(item, TestDirs.New());
        vm.BeginEdit();
        Assert.False(vm.IsDirty());
        vm.EditHost = " db.local ";
        Assert.False(vm.IsDirty());
        vm.EditTimeout = "4";
        Assert.True(vm.IsDirty());
    }

    [Fact]
    public void Monogram_letter_keeps_an_emoji_whole()
    {
        Assert.Equal("🚀", Monogram.Letter("  🚀 Launch"));
        Assert.Equal("M", Monogram.Letter("mail"));
        Assert.Equal("?", Monogram.Letter("   "));
    }
}
