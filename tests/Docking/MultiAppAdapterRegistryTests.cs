using selvanex.App.Docking;
using selvanex.App.Memos;

namespace selvanex.App.Tests.Docking;

public sealed class MultiAppAdapterRegistryTests
{
    [Fact]
    public void EnabledHostsAreWeChatWeWorkThenListedOptionalThenCustom()
    {
        // Optional ids match regardless of case, and duplicates and unknown ids are dropped.
        // Custom names lose ".exe" and are lower-cased in the id. WeChat and WeWork always come
        // first, even when both lists are null.
        var hosts = MultiAppAdapterRegistry.ResolveEnabledHosts(" QQ;feishu ,unknown;qq", "notepad.exe;Telegram;notepad");

        Assert.Equal(["wechat", "wework", "qq", "feishu", "custom:notepad", "custom:telegram"], hosts.Select(h => h.AppId));
        Assert.Same(AppScope.WeChatDefault, hosts[0].Scope);
        Assert.Same(AppScope.WeWorkDefault, hosts[1].Scope);
        Assert.True(hosts[4].OwnsProcess("NOTEPAD.exe"));
        Assert.Equal(["wechat", "wework"], MultiAppAdapterRegistry.ResolveEnabledHosts(null, null).Select(h => h.AppId));
    }

    [Fact]
    public void CustomHostsWithPathsOrBuiltInNamesAreErrors()
    {
        // A path and built-in process names each add one error. Only "Foo" survives, and it keeps
        // its casing.
        var result = MultiAppAdapterRegistry.ParseCustomHosts(@"C:\Tools\app.exe, WXWork ;weixin.exe;Foo");

        Assert.Equal("Foo", Assert.Single(result.Hosts).DisplayName);
        Assert.Equal(ConversationHostKind.Custom, result.Hosts[0].Kind);
        Assert.Equal(3, result.Errors.Count);
    }
}
