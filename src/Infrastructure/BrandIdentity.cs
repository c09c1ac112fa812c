namespace selvanex.App.Infrastructure;

/// <summary>
/// 品牌标识（正式全称 SideMemo，缩写 SMTD · <c>SM·TD</c>）。
/// </summary>
public static class BrandIdentity
{
    /// <summary>正式英文全称。</summary>
    public const string BrandNameEn = "SideMemo";

    /// <summary>正式缩写（半角形式）。</summary>
    public const string BrandAcronym = "SMTD";

    /// <summary>界面用短标（各界面小标题一律用 <c>SM·TD</c>）。</summary>
    public const string BrandMark = "SM·TD";

    /// <summary>主窗体长标题：SideMemo · 无边记</summary>
    public const string BrandTitle = "SideMemo · 无边记";

    /// <summary>副标语（英文全称与缩写须一致半角）。</summary>
    public const string BrandTagline =
        "SideMemo (SMTD) · 贴边备忘 · 待办转化 · 记录归集";

    /// <summary>下载站点（界面小标题超链接）。</summary>
    public const string DownloadWebsiteUrl = "https://memo-updates.example/";

    /// <summary>下载站点域名（展示用）。</summary>
    public const string DownloadWebsiteHost = "memo-updates.example";

    /// <summary>
    /// 通用页脚署名（务必英文半角括号 <c>()</c>，例：“SideMemo (SMTD) v1.0.42”）。
    /// </summary>
    public static string FooterText(string version) =>
        $"{BrandNameEn} ({BrandAcronym}) v{version}";
}
