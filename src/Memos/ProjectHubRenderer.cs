/*
 * Builds the text of the project archive exports as strings and leaves writing them to disk to the
 * caller: a Markdown and an HTML page per project, a CSV, Markdown and HTML seven-dimension matrix
 * across all records, and an HTML hub index. Every field passes through Single,
 * MemoExportRenderer's single-line conversion, before it is placed. Empty values show as an em
 * dash. The matrix column order from MatrixHeaders and MatrixCells is shared by every matrix
 * output, by FilterGroups' column indexes and by the row data attributes. In the matrix HTML page,
 * the chip values written into buttons must match those attributes for the embedded filter script
 * to work. The HTML pages all start with AppendHtmlHead, and each caller closes the body and html
 * tags itself.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace selvanex.App.Memos;

/// <summary>项目图文档案的输出层：文案与数据生成在此完成，不负责落盘。</summary>
internal static class ProjectHubRenderer
{
    /// <summary>
    /// Twelve column labels. Index 2 is the project column, which MatrixMarkdown and MatrixHtml
    /// turn into a link. FilterGroups refers to columns by these positions, so reordering the
    /// labels means reordering MatrixCells and FilterGroups as well.
    /// </summary>
    internal static readonly IReadOnlyList<string> MatrixHeaders =
    [
        "问题/任务", "执行人/相关人", "项目", "芯片", "方案", "产品形态",
        "方案/ODM/代理/客户", "来源会话", "发送人", "消息日期", "图片数", "更新时间",
    ];

    /// <summary>七维矩阵派生列（与 <see cref="MatrixHeaders"/> 同序）。</summary>
    internal static string[] MatrixCells(ProjectStructuredRecord r) => new[]
    {
        Single(r.IssueOrTask),
        Single(r.OwnerOrStakeholders),
        Single(r.ProjectName),
        Single(r.ChipModel),
        Single(r.SolutionScheme),
        Single(r.ProductForm),
        Single(r.PartnerOrCustomer),
        Single(r.SourceSessionName),
        Single(r.Sender),
        Single(r.MessageDate),
        r.Attachments.Count.ToString(CultureInfo.InvariantCulture),
        r.UpdatedAtUtc.ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// All field text goes through this one conversion before it is written. Callers then test the
    /// result's Length to decide between the value and an em dash or placeholder.
    /// </summary>
    private static string Single(string text) => MemoExportRenderer.SingleLine(text);

    /// <summary>
    /// Full timestamps in the local time zone of the machine running the export, to the second,
    /// formatted with the invariant culture so the digits do not depend on locale.
    /// </summary>
    private static string Stamp(DateTimeOffset value)
        => value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Minute precision, used only for the matrix's last column. Headers and cards use the
    /// second-precision Stamp.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm";
    /// <summary>
    /// Anchored at the start, so it accepts any value that begins with four digits, dash, two
    /// digits, dash, two digits, and ignores whatever follows.
    /// </summary>
    private static readonly Regex LeadingDate = new(@"^\d{4}-\d{2}-\d{2}", RegexOptions.Compiled);

    /// <summary>记录的展示/分类用日期：优先取消息日期的 yyyy-MM-dd 前缀，缺失时退回入库日期。
    /// 让矩阵行带 data-date，矩阵报告页的日期筛选能直接生效。</summary>
    internal static string RecordDate(ProjectStructuredRecord record)
    {
        // A null MessageDate becomes empty here, so Match never sees null. The empty string fails
        // the match and takes the fallback.
        var value = record.MessageDate ?? string.Empty;
        // A message date followed by a time keeps only its ten-character date prefix. A free-text
        // value fails the match and yields the local date of UpdatedAtUtc instead. Either way the
        // result has the yyyy-MM-dd shape that the filter script's date checks and the ordinal
        // sorting in AppendDateChips rely on.
        var match = LeadingDate.Match(value);
        return match.Success
            ? match.Value
            : record.UpdatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>值按全角顿号“、”切分，忽略大小写去重。</summary>
    internal static List<string> DistinctValues(IEnumerable<string> fields)
        => fields.SelectMany(f => (f ?? string.Empty).Split(ProjectStructuredExtractor.ListSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Distinct keeps the first occurrence, so the summary shows each value once, in first-seen
    /// order and with its first-seen casing. For example, fields "A、B" and "b、C" join to "A、B、C".
    /// </summary>
    private static string JoinValues(IEnumerable<string> fields) => string.Join(ProjectStructuredExtractor.ListSeparator, DistinctValues(fields));

    /// <summary>生成项目档案 Markdown；<paramref name="resolve"/> 返回图片路径（不存在时为 null），
    /// 图片引用写为相对 <paramref name="outputDirectory"/> 的路径。</summary>
    public static string ProjectMarkdown(
        string projectName,
        IReadOnlyList<ProjectStructuredRecord> records,
        DateTimeOffset exportedAt,
        string? htmlFileName,
        Func<MemoAttachment, string?> resolve,
        string outputDirectory)
    {
        var sb = new StringBuilder();
        // Counts every attachment, including those whose file no longer resolves and which are
        // later listed as missing.
        var imageCount = records.Sum(r => r.Attachments.Count);

        sb.Append("# 项目：").AppendLine(Single(projectName));
        sb.AppendLine();
        sb.Append("> 共 ").Append(records.Count).Append(" 条记录 · 图片 ").Append(imageCount)
            .Append(" 张 · 更新于 ").Append(Stamp(exportedAt));
        // Without an HTML file name, the header line ends after the timestamp with no archive
        // link.
        if (htmlFileName is not null)
        {
            // The link text is the raw file name. Only the target goes through EscapeRelativeUrl,
            // so names with spaces or brackets still produce a usable link.
            sb.Append(" · 图文档案：[").Append(htmlFileName).Append("](")
                .Append(MemoExportRenderer.EscapeRelativeUrl(htmlFileName)).Append(')');
        }
        sb.AppendLine();
        sb.AppendLine();

        // 汇总维度（按出现顺序去重）。
        sb.AppendLine("## 七维属性汇总");
        sb.AppendLine();
        sb.AppendLine("| 维度 | 取值 |");
        sb.AppendLine("| --- | --- |");
        // Five of the seven dimensions are summarised here. The project name is the page title,
        // and task text is per record.
        AppendAttributeRow(sb, "执行人/相关人", records.Select(r => r.OwnerOrStakeholders));
        AppendAttributeRow(sb, "芯片", records.Select(r => r.ChipModel));
        AppendAttributeRow(sb, "方案", records.Select(r => r.SolutionScheme));
        AppendAttributeRow(sb, "产品形态", records.Select(r => r.ProductForm));
        AppendAttributeRow(sb, "方案/ODM/代理/客户", records.Select(r => r.PartnerOrCustomer));
        sb.AppendLine();

        sb.AppendLine("## 详细记录");
        sb.AppendLine();
        // One-based numbering, so the first record's heading reads "1.".
        var index = 0;
        foreach (var record in records)
        {
            index++;
            AppendMarkdownRecord(sb, index, record, resolve, outputDirectory);
        }

        return sb.ToString();
    }

    /// <summary>
    /// A dimension where no record has a non-blank value still gets a row, showing an em dash.
    /// Otherwise the joined value is passed through EscapeCell so that pipes or line breaks cannot
    /// split the table cell.
    /// </summary>
    private static void AppendAttributeRow(StringBuilder sb, string label, IEnumerable<string> fields)
    {
        var value = JoinValues(fields);
        sb.Append("| ").Append(label).Append(" | ")
            .Append(value.Length == 0 ? "—" : EscapeCell(value)).AppendLine(" |");
    }

    private static void AppendMarkdownRecord(
        StringBuilder sb, int index, ProjectStructuredRecord r,
        Func<MemoAttachment, string?> resolve, string outputDirectory)
    {
        // A blank task still gets a numbered heading, using the placeholder text, so record
        // numbering stays continuous.
        var title = Single(r.IssueOrTask);
        sb.Append("### ").Append(index).Append(". ")
            .AppendLine(title.Length == 0 ? "（未填写问题/任务）" : title);
        sb.AppendLine();

        // All ten text fields are listed in a fixed order, even when blank. Unlike table cells,
        // these list items are not passed through EscapeCell.
        AppendMarkdownField(sb, "问题/任务", r.IssueOrTask);
        AppendMarkdownField(sb, "执行人/相关人", r.OwnerOrStakeholders);
        AppendMarkdownField(sb, "项目", r.ProjectName);
        AppendMarkdownField(sb, "芯片", r.ChipModel);
        AppendMarkdownField(sb, "方案", r.SolutionScheme);
        AppendMarkdownField(sb, "产品形态", r.ProductForm);
        AppendMarkdownField(sb, "方案/ODM/代理/客户", r.PartnerOrCustomer);
        AppendMarkdownField(sb, "来源会话", r.SourceSessionName);
        AppendMarkdownField(sb, "发送人", r.Sender);
        AppendMarkdownField(sb, "消息日期", r.MessageDate);
        sb.AppendLine();

        // Each note line is prefixed so the whole note renders as one blockquote. Blank notes give
        // no lines and no quote at all. Blank lines inside a note become bare "> " lines, which
        // keep the quote continuous.
        foreach (var line in SplitLines(r.RawOrEditedNotes))
        {
            sb.Append("> ").AppendLine(line);
        }

        var imageIndex = 0;
        foreach (var attachment in r.Attachments)
        {
            imageIndex++;
            // The null returned by resolve for a missing file is turned into a bullet that names
            // the file, keeping that image's number in sequence.
            var source = resolve(attachment);
            if (source is null)
            {
                sb.Append("- （图片 ").Append(imageIndex).Append(" 已不存在：")
                    .Append(Single(attachment.FileName)).AppendLine("）");
                continue;
            }

            // Image paths are made relative to the output directory, so the Markdown still finds
            // the images when the folder is moved as a whole. For example, the output directory
            // "out" and the source "out/img/a.png" give "img/a.png".
            var relative = Path.GetRelativePath(outputDirectory, source);
            sb.Append("![图片").Append(imageIndex).Append("](")
                .Append(MemoExportRenderer.EscapeRelativeUrl(relative)).AppendLine(")");
        }

        // Raw inline HTML, which Markdown renderers that allow HTML show as small text under the
        // record.
        sb.Append("<sub>更新于 ").Append(Stamp(r.UpdatedAtUtc)).AppendLine("</sub>");
        sb.AppendLine();
    }

    /// <summary>
    /// Values are flattened to one line by Single, and an empty result is replaced by an em dash so
    /// every label keeps a visible value.
    /// </summary>
    private static void AppendMarkdownField(StringBuilder sb, string label, string? value)
    {
        var text = Single(value);
        sb.Append("- **").Append(label).Append("**：")
            .AppendLine(text.Length == 0 ? "—" : text);
    }

    // ------------------------------------------------------------------ HTML 档案
    public static string ProjectHtml(
        string projectName,
        IReadOnlyList<ProjectStructuredRecord> records,
        DateTimeOffset exportedAt,
        Func<MemoAttachment, string?> resolve)
    {
        var sb = new StringBuilder();
        // The page title combines the project name with a suffix. AppendHtmlHead escapes it.
        AppendHtmlHead(sb, projectName + " · 项目档案");

        var imageCount = records.Sum(r => r.Attachments.Count);
        sb.Append("<header><h1>").Append(Html(projectName)).AppendLine("</h1>");
        sb.Append("<p class=\"meta\">共 ").Append(records.Count).Append(" 条记录 · 图片 ").Append(imageCount)
            .Append(" 张 · 更新于 ").Append(Stamp(exportedAt)).AppendLine("</p>");
        // The summary chips are written inside the header so they appear above the record cards.
        AppendSummaryChips(sb, records);
        sb.AppendLine("</header>");

        var index = 0;
        foreach (var record in records)
        {
            index++;
            AppendHtmlRecord(sb, index, record, resolve);
        }

        // One hidden lightbox is shared by the whole page. It is written after all cards, and the
        // inline script runs as it is parsed, so at that moment every img.zoom already exists.
        // Clicking an image copies its data URI into the overlay and shows it. Clicking the
        // overlay or pressing Escape hides it again.
        sb.AppendLine("<div id=\"lb\" class=\"lb\" hidden><img alt=\"预览\"></div>");
        sb.AppendLine(
            "<script>(function(){var lb=document.getElementById('lb');var big=lb.querySelector('img');");
        sb.AppendLine(
            "document.querySelectorAll('img.zoom').forEach(function(i){i.addEventListener('click',function(){big.src=i.src;lb.hidden=false})});");
        sb.AppendLine("lb.addEventListener('click',function(){lb.hidden=true});");
        sb.AppendLine("document.addEventListener('keydown',function(e){if(e.key==='Escape')lb.hidden=true})})();</script>");
        sb.AppendLine("</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Used both for a single project's page and, with that project's subset of records, for each
    /// card on the hub index. A dimension with no values is left out entirely. Unlike the Markdown
    /// table, no em-dash row is written for it.
    /// </summary>
    private static void AppendSummaryChips(StringBuilder sb, IReadOnlyList<ProjectStructuredRecord> records)
    {
        (string Label, IEnumerable<string> Fields)[] dimensions =
        [
            ("芯片", records.Select(r => r.ChipModel)),
            ("方案", records.Select(r => r.SolutionScheme)),
            ("产品形态", records.Select(r => r.ProductForm)),
            ("方案/ODM/代理/客户", records.Select(r => r.PartnerOrCustomer)),
            ("执行人/相关人", records.Select(r => r.OwnerOrStakeholders)),
        ];
        // The order of the dimensions array sets the display order. Here owners come last, whereas
        // the Markdown summary lists them first.
        foreach (var (label, fields) in dimensions)
        {
            var values = DistinctValues(fields);
            if (values.Count == 0)
            {
                continue;
            }

            sb.Append("<p class=\"tags\"><b>").Append(Html(label)).Append("</b>");
            foreach (var value in values)
            {
                sb.Append("<span>").Append(Html(value)).Append("</span>");
            }
            sb.AppendLine("</p>");
        }
    }

    /// <summary>
    /// Builds one card per record. Images are inlined as data URIs, so the page needs no image
    /// files beside it.
    /// </summary>
    private static void AppendHtmlRecord(
        StringBuilder sb, int index, ProjectStructuredRecord r, Func<MemoAttachment, string?> resolve)
    {
        sb.AppendLine("<article class=\"card\">");
        var title = Single(r.IssueOrTask);
        // The title is HTML-escaped, while the placeholder is fixed markup and is appended as is.
        sb.Append("<h2><span class=\"no\">").Append(index).Append("</span> ")
            .Append(title.Length == 0 ? "<em>（未填写问题/任务）</em>" : Html(title))
            .AppendLine("</h2>");

        // The task text is the card heading, so it is not repeated in this definition list. The
        // Markdown version does list it as a field.
        sb.AppendLine("<dl class=\"dims\">");
        AppendDim(sb, "执行人/相关人", r.OwnerOrStakeholders);
        AppendDim(sb, "项目", r.ProjectName);
        AppendDim(sb, "芯片", r.ChipModel);
        AppendDim(sb, "方案", r.SolutionScheme);
        AppendDim(sb, "产品形态", r.ProductForm);
        AppendDim(sb, "方案/ODM/代理/客户", r.PartnerOrCustomer);
        AppendDim(sb, "来源会话", r.SourceSessionName);
        AppendDim(sb, "发送人", r.Sender);
        AppendDim(sb, "消息日期", r.MessageDate);
        sb.AppendLine("</dl>");

        // Notes go through MemoExportRenderer.HtmlBody rather than Html. Whitespace-only notes
        // produce no notes block.
        if (!string.IsNullOrWhiteSpace(r.RawOrEditedNotes))
        {
            sb.Append("<div class=\"notes\">").Append(MemoExportRenderer.HtmlBody(r.RawOrEditedNotes))
                .AppendLine("</div>");
        }

        var imageIndex = 0;
        foreach (var attachment in r.Attachments)
        {
            imageIndex++;
            var source = resolve(attachment);
            // The image is read into a data URI at render time. Any null result from ToDataUri
            // leads to the "not available" line with the escaped file name, and the image's number
            // is kept.
            var dataUri = MemoExportRenderer.ToDataUri(source);
            if (dataUri is null)
            {
                sb.Append("<p class=\"missing\">（图片 ").Append(imageIndex).Append(" 不可用：")
                    .Append(Html(attachment.FileName)).AppendLine("）</p>");
                continue;
            }

            sb.Append("<img class=\"zoom\" src=\"").Append(dataUri).Append("\" alt=\"图片")
                .Append(imageIndex).AppendLine("\" title=\"点击放大\">");
        }

        sb.Append("<div class=\"time\">更新于 ").Append(Stamp(r.UpdatedAtUtc)).AppendLine("</div>");
        sb.AppendLine("</article>");
    }

    /// <summary>
    /// Same rule as the Markdown field: flatten to one line, use an em dash when empty, and escape
    /// both the label and the value.
    /// </summary>
    private static void AppendDim(StringBuilder sb, string label, string? value)
    {
        var text = Single(value);
        sb.Append("<dt>").Append(Html(label)).Append("</dt><dd>")
            .Append(text.Length == 0 ? "—" : Html(text)).AppendLine("</dd>");
    }

    // ------------------------------------------------------------------ 七维矩阵
    public static string MatrixCsv(IReadOnlyList<ProjectStructuredRecord> records)
    {
        // The header row comes first, then one row per record. Rows end with CRLF, and each cell
        // goes through CsvCell. An empty record list yields only the header line.
        var sb = new StringBuilder();
        sb.Append(string.Join(',', MatrixHeaders.Select(CsvCell))).Append("\r\n");
        foreach (var record in records)
        {
            sb.Append(string.Join(',', MatrixCells(record).Select(CsvCell))).Append("\r\n");
        }

        return sb.ToString();
    }

    internal static string CsvCell(string? value)
    {
        // 公式注入防护：以  = + - @  开头的单元格在 Excel 里会被当作公式求值，
        // 前缀一个单引号即可阻止，不影响数据展示。
        var text = value ?? string.Empty;
        // With "-5" the cell becomes "'-5". The prefix is added before the quoting check, so it
        // ends up inside the quotes when the cell also needs them.
        if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@')
        {
            text = "'" + text;
        }

        // Quoting happens only when a comma, quote or line break is present. For example, a,b"c
        // becomes "a,b""c", with inner quotes doubled.
        if (text.IndexOfAny([',', '"', '\r', '\n']) < 0)
        {
            return text;
        }

        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// projectLink maps a project name to the relative path of its page. The same mapping is used
    /// for each row's link.
    /// </summary>
    public static string MatrixMarkdown(
        IReadOnlyList<ProjectStructuredRecord> records, DateTimeOffset exportedAt, Func<string, string> projectLink)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# 项目七维信息汇总矩阵");
        sb.AppendLine();
        // Projects are counted case-insensitively, so "Alpha" and "alpha" count as one project.
        sb.Append("> 共 ").Append(records.Select(r => r.ProjectName)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count()).Append(" 个项目 · ")
            .Append(records.Count).Append(" 条记录 · 更新于 ").AppendLine(Stamp(exportedAt));
        sb.AppendLine();

        sb.Append("| ").Append(string.Join(" | ", MatrixHeaders)).AppendLine(" |");
        // The separator row is generated from the same header list, so its column count always
        // matches.
        sb.Append("| ").Append(string.Join(" | ", MatrixHeaders.Select(_ => "---"))).AppendLine(" |");

        foreach (var record in records)
        {
            var cells = MatrixCells(record);
            var link = projectLink(record.ProjectName);
            // Pipes and line breaks are escaped first, then square brackets, so a project name
            // cannot end the link text early. Unlike other cells, an empty name is not replaced by
            // a dash and becomes a link with empty text.
            var projectCell = EscapeCell(cells[2]).Replace("[", "\\[").Replace("]", "\\]");
            cells[2] = $"[{projectCell}]({MemoExportRenderer.EscapeRelativeUrl(link)})";

            // The project column is skipped because it already holds finished link markup that
            // must not be escaped again.
            for (var i = 0; i < cells.Length; i++)
            {
                if (i == 2)
                {
                    continue;
                }

                cells[i] = cells[i].Length == 0 ? "—" : EscapeCell(cells[i]);
            }

            sb.Append("| ").Append(string.Join(" | ", cells)).AppendLine(" |");
        }

        // The table header is still written when there are no records, followed by a note that no
        // records exist.
        if (records.Count == 0)
        {
            sb.AppendLine();
            sb.AppendLine("_（暂无项目记录）_");
        }

        return sb.ToString();
    }

    // 矩阵筛选分组：列序号与显示标签。
    private static readonly (int Index, string Label)[] FilterGroups =
    [
        (2, "📁 按项目"),
        (3, "🔲 按芯片"),
        (4, "🧩 按方案"),
        (5, "📦 按产品形态"),
        (6, "🤝 按客户/伙伴"),
        (1, "👤 按责任人"),
        (8, "🗣 按发送人"),
        (7, "💬 按会话"),
    ];

    /// <summary>
    /// Writes, in order, the header, the filter section, the table and the script. The script runs
    /// last and looks up the rows, chips, search box, counters and the reset button, so it must
    /// stay after them. The count in the element with id cnt starts at the total and is rewritten
    /// by the script.
    /// </summary>
    public static string MatrixHtml(
        IReadOnlyList<ProjectStructuredRecord> records, DateTimeOffset exportedAt, Func<string, string> projectLink)
    {
        var sb = new StringBuilder();
        AppendHtmlHead(sb, "项目七维信息汇总矩阵");

        sb.AppendLine("<header class=\"wide\"><h1>项目七维信息汇总矩阵</h1>");
        sb.Append("<p class=\"meta\">共 ").Append(records.Select(r => r.ProjectName)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count()).Append(" 个项目 · ")
            .Append(records.Count).Append(" 条记录 · 更新于 ").Append(Stamp(exportedAt))
            .Append(" · 当前显示 <b id=\"cnt\">").Append(records.Count).AppendLine("</b> 条</p></header>");

        sb.AppendLine("<section class=\"filters wide\" id=\"filters\">");
        sb.AppendLine("<input id=\"q\" type=\"search\" placeholder=\"搜索问题、人员、芯片、方案、客户……\" aria-label=\"搜索关键字\">");
        // The script also uses inputs with ids date-from and date-to and chips carrying
        // data-period. None of these are written in this file, and the period group is the only
        // other markup placed in this section.
        MemoExportRenderer.AppendDatePeriodGroup(sb);
        AppendDateChips(sb, records);
        foreach (var (dimension, label) in FilterGroups)
        {
            // The chip kind "d" plus the column index must match the row attribute of the same
            // name written by AppendMatrixRow. For example, kind d3 filters on data-d3, the chip
            // column. MatrixCells is rebuilt for each record in each group.
            AppendFilterChips(sb, "d" + dimension, label, records.Select(r => MatrixCells(r)[dimension]));
        }
        // The reset button clears the keyword and every selected chip, then selects the "all"
        // period. The shown span receives the "显示 n / total" text.
        sb.AppendLine("<div class=\"grp\"><button type=\"button\" class=\"chip\" id=\"reset\">清除筛选</button><span id=\"shown\"></span></div></section>");

        sb.AppendLine("<div class=\"scroll wide\"><table><thead><tr>");
        foreach (var header in MatrixHeaders)
        {
            sb.Append("<th>").Append(Html(header)).Append("</th>");
        }
        sb.AppendLine("</tr></thead><tbody>");

        foreach (var record in records)
        {
            AppendMatrixRow(sb, record, projectLink(record.ProjectName));
        }

        sb.AppendLine("</tbody></table></div>");
        // A row stays visible only if all of these hold. Its data-date falls inside the from/to
        // range. It matches one of the selected date chips, if any are selected. For every other
        // kind with a selected chip, one of its separator-split values equals a selected value.
        // Its text contains the keyword. Values within a kind are combined with OR, and kinds with
        // AND.
        sb.AppendLine(MatrixFilterScript);
        sb.AppendLine("</body></html>");

        return sb.ToString();
    }

    // 矩阵报告的筛选脚本：纯静态 DOM。
    internal const string MatrixFilterScript = "<script>(function(){" +
        "var from=document.getElementById('date-from'),to=document.getElementById('date-to');\n" +
        "function pad(n){return n<10?'0'+n:''+n}\n" +
        "function fmt(d){return d.getFullYear()+'-'+pad(d.getMonth()+1)+'-'+pad(d.getDate())}\n" +
        "function addDays(d,n){return new Date(d.getFullYear(),d.getMonth(),d.getDate()+n)}\n" +
        "function range(p){var t=new Date(),d=new Date(t.getFullYear(),t.getMonth(),t.getDate());\n" +
        "switch(p){case 'today':return[d,d];case 'yesterday':return[addDays(d,-1),addDays(d,-1)];\n" +
        "case 'last3':return[addDays(d,-2),d];case 'last7':return[addDays(d,-6),d];\n" +
        "case 'thisweek':return[addDays(d,-((d.getDay()+6)%7)),d];case 'last30':return[addDays(d,-29),d];\n" +
        "case 'thismonth':return[new Date(d.getFullYear(),d.getMonth(),1),d]}return null}\n" +
        "function setPeriod(p){[].forEach.call(document.querySelectorAll('.chip[data-period]'),function(x){x.classList.toggle('on',x.getAttribute('data-period')===p)});\n" +
        "var r=range(p);from.value=r?fmt(r[0]):'';to.value=r?fmt(r[1]):''}\n" +
        "function inRange(dates,fb){var f=from.value,t=to.value;if(!f&&!t)return true;\n" +
        "var valid=dates.filter(function(d){return /^\\d{4}-\\d{2}-\\d{2}$/.test(d)});\n" +
        "if(!valid.length&&fb&&/^\\d{4}-\\d{2}-\\d{2}$/.test(fb))valid=[fb];\n" +
        "return valid.some(function(d){return(!f||d>=f)&&(!t||d<=t)})}\n" +
        "function bindPeriod(apply){[].forEach.call(document.querySelectorAll('.chip[data-period]'),function(b){b.addEventListener('click',function(){setPeriod(b.getAttribute('data-period'));apply()})});\n" +
        "[from,to].forEach(function(i){['input','change'].forEach(function(e){i.addEventListener(e,function(){[].forEach.call(document.querySelectorAll('.chip[data-period]'),function(x){x.classList.remove('on')});apply()})})})}\n" +
        "function selected(k){return[].map.call(document.querySelectorAll('.chip[data-kind=\"'+k+'\"].on'),function(x){return x.getAttribute('data-value').toLowerCase()})}\n" +
        "function anyIn(values,chosen){return!chosen.length||values.some(function(v){return chosen.indexOf(v)>=0})}" +
        "var rows=[].slice.call(document.querySelectorAll('tbody tr'));var q=document.getElementById('q');\n" +
        "function vals(r,a){return(r.getAttribute(a)||'').split('、').map(function(v){return v.trim().toLowerCase()})}\n" +
        "function ok(r,kw){" +
        "if(!inRange([r.getAttribute('data-date')||''])||!anyIn([r.getAttribute('data-date')||''],selected('date')))return false;\n" +
        "var kinds={};[].forEach.call(document.querySelectorAll('.chip[data-kind].on'),function(x){kinds[x.getAttribute('data-kind')]=1});\n" +
        "for(var k in kinds){if(k!=='date'&&!anyIn(vals(r,'data-'+k),selected(k)))return false}\n" +
        "return !kw||r.textContent.toLowerCase().indexOf(kw)>=0}\n" +
        "function apply(){var kw=q.value.trim().toLowerCase(),n=0;rows.forEach(function(r){var v=ok(r,kw);r.style.display=v?'':'none';if(v)n++});\n" +
        "document.getElementById('cnt').textContent=n;var t=document.getElementById('shown');if(t)t.textContent='显示 '+n+' / '+rows.length+' 条'}\n" +
        "[].forEach.call(document.querySelectorAll('.chip[data-kind]'),function(b){b.addEventListener('click',function(){b.classList.toggle('on');apply()})});\n" +
        "bindPeriod(apply);q.addEventListener('input',apply);\n" +
        "document.getElementById('reset').addEventListener('click',function(){q.value='';\n" +
        "[].forEach.call(document.querySelectorAll('.chip[data-kind].on'),function(x){x.classList.remove('on')});setPeriod('all');apply()});\n" +
        "apply()})();</script>";

    /// <summary>日期维度：逐日按钮，日期之间 OR、与其它类别维度 AND。</summary>
    private static void AppendDateChips(StringBuilder sb, IReadOnlyList<ProjectStructuredRecord> records)
    {
        // Dates all have the yyyy-MM-dd shape, so descending ordinal order puts the newest day
        // first. Each chip counts the records that fall on that day.
        var dates = records.GroupBy(RecordDate, StringComparer.Ordinal)
            .OrderByDescending(g => g.Key, StringComparer.Ordinal)
            .Select(g => (Value: g.Key, Count: g.Count())).ToList();
        AppendChipGroup(sb, "date", "📅 按日期", dates);
    }

    private static void AppendFilterChips(StringBuilder sb, string kind, string label, IEnumerable<string> fields)
    {
        // The sequence is materialised once because it is enumerated again for every distinct
        // value when counting.
        var fieldList = fields.ToList();
        // Values are sorted by the current culture. Each count is the number of records whose
        // field, once split and deduplicated, contains the value ignoring case. For fields "A、B",
        // "b" and "C", B gets 2 and A and C get 1 each. A record holding "A、a" counts once.
        var values = DistinctValues(fieldList).OrderBy(v => v, StringComparer.CurrentCulture)
            .Select(v => (Value: v, Count: fieldList.Count(f => DistinctValues(new[] { f }).Contains(v, StringComparer.OrdinalIgnoreCase))))
            .ToList();
        AppendChipGroup(sb, kind, label, values);
    }

    /// <summary>筛选分类按钮组，值经 HTML 转义。</summary>
    internal static void AppendChipGroup(StringBuilder sb, string kind, string label,
        IReadOnlyList<(string Value, int Count)> values)
    {
        // With no values, the group is left out entirely, including its label.
        if (values.Count == 0)
        {
            return;
        }

        sb.Append("<div class=\"grp\"><span class=\"lbl\">").Append(Html(label)).Append("</span>");
        foreach (var (value, count) in values)
        {
            // data-value is HTML-escaped. The script reads it back through getAttribute, which
            // gives the unescaped text, and lowercases it to compare with row values. The kind is
            // written unescaped.
            sb.Append("<button type=\"button\" class=\"chip\" data-kind=\"").Append(kind)
                .Append("\" data-value=\"").Append(Html(value)).Append("\">")
                .Append(Html(value)).Append("<small>").Append(count).AppendLine("</small></button>");
        }
        sb.AppendLine("</div>");
    }

    private static void AppendMatrixRow(StringBuilder sb, ProjectStructuredRecord record, string link)
    {
        var cells = MatrixCells(record);
        sb.Append("<tr");
        foreach (var (dimension, _) in FilterGroups)
        {
            // The raw cell text goes into data-d attributes. The script splits it on "、" and
            // matches each trimmed part, ignoring case, against chip values built by DistinctValues
            // with the same separator, so both sides must keep that separator.
            sb.Append(" data-d").Append(dimension).Append("=\"").Append(Html(cells[dimension])).Append('"');
        }

        // The raw cell text in the dimension attributes and this normalised date are what the
        // script filters on. Because the date always has the yyyy-MM-dd shape, string comparison
        // with the range inputs orders dates correctly.
        sb.Append(" data-date=\"").Append(Html(RecordDate(record))).Append('"');
        sb.Append('>');
        for (var i = 0; i < cells.Length; i++)
        {
            sb.Append("<td>");
            // The project cell is always a link, even when the name is empty. The URL is first
            // escaped by EscapeRelativeUrl and then HTML-escaped for the attribute.
            if (i == 2)
            {
                sb.Append("<a href=\"").Append(Html(MemoExportRenderer.EscapeRelativeUrl(link)))
                    .Append("\">").Append(Html(cells[i])).Append("</a>");
            }
            else
            {
                // Other cells show an em dash when empty and the escaped text otherwise.
                sb.Append(cells[i].Length == 0 ? "—" : Html(cells[i]));
            }
            sb.Append("</td>");
        }

        sb.AppendLine("</tr>");
    }

    /// <summary>
    /// Writes the hub page: a header with totals and a link to the matrix page, then one card per
    /// project. It embeds no script. The counts shown on each card come from the ProjectSummary
    /// values, while the chips come from that project's matching records.
    /// </summary>
    public static string HubIndexHtml(
        IReadOnlyList<ProjectSummary> projects,
        IReadOnlyList<ProjectStructuredRecord> records,
        DateTimeOffset exportedAt,
        Func<string, string> projectLink,
        string matrixHtmlName)
    {
        var sb = new StringBuilder();
        AppendHtmlHead(sb, "项目汇总看板");

        sb.AppendLine("<header><h1>项目汇总看板</h1>");
        sb.Append("<p class=\"meta\">共 ").Append(projects.Count).Append(" 个项目 · ")
            .Append(records.Count).Append(" 条记录 · 更新于 ").Append(Stamp(exportedAt))
            .Append(" · <a href=\"").Append(Html(MemoExportRenderer.EscapeRelativeUrl(matrixHtmlName)))
            .AppendLine("\">打开七维汇总矩阵</a></p></header>");

        // A placeholder is shown when there are no projects, yet the header with zero totals is
        // still written.
        if (projects.Count == 0)
        {
            sb.AppendLine("<p class=\"empty\">（暂无项目，请在侧栏点击“+项目prj”归入）</p>");
        }

        foreach (var project in projects)
        {
            // Records are matched to a project by name, ignoring case, with a full scan of all
            // records for each project.
            var projectRecords = records.Where(r =>
                string.Equals(r.ProjectName, project.Name, StringComparison.OrdinalIgnoreCase)).ToList();

            sb.AppendLine("<article class=\"card\">");
            sb.Append("<h2><a href=\"")
                .Append(Html(MemoExportRenderer.EscapeRelativeUrl(projectLink(project.Name))))
                .Append("\">").Append(Html(project.Name)).Append("</a> <small>")
                .Append(project.RecordCount).Append(" 条 · 图片 ").Append(project.ImageCount)
                .AppendLine(" 张</small></h2>");
            AppendSummaryChips(sb, projectRecords);
            sb.Append("<div class=\"time\">最近更新 ").Append(Stamp(project.UpdatedAtUtc))
                .AppendLine("</div>");
            sb.AppendLine("</article>");
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ------------------------------------------------------------------ 通用
    private static string Html(string? text) => MemoExportRenderer.HtmlEscape(text);

    /// <summary>
    /// "\r\n" must be replaced before the lone "\n" and "\r" cases. In the opposite order one
    /// Windows line break would become two breaks. For example, "a\r\nb" gives "a&lt;br&gt;b", and
    /// "x|y" gives "x\|y".
    /// </summary>
    private static string EscapeCell(string text) => text
        .Replace("|", "\\|")
        .Replace("\r\n", "<br>")
        .Replace("\n", "<br>")
        .Replace("\r", "<br>");

    /// <summary>
    /// CRLF and lone CR are normalised to LF, trailing newlines are dropped, and the text is then
    /// split. For example, "a\r\n\r\nb\n" yields "a", "", "b". Null or whitespace-only text yields
    /// no lines.
    /// </summary>
    private static IEnumerable<string> SplitLines(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? []
            : text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');

    /// <summary>
    /// Opens the document and the body for every HTML page, so callers must append their content
    /// and then close with &lt;/body&gt;&lt;/html&gt;. The stylesheet is shared. The filter and
    /// table rules only take effect on the matrix page, and the .wide class lifts the 900px width
    /// limit there.
    /// </summary>
    internal static void AppendHtmlHead(StringBuilder sb, string title)
    {
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"zh-CN\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.Append("<title>").Append(Html(title)).AppendLine("</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{margin:0;padding:24px;background:#f3f4f6;color:#111827;font:15px/1.6 -apple-system,'Segoe UI','Microsoft YaHei',sans-serif}");
        sb.AppendLine("header,.card,.empty{max-width:900px;margin:0 auto 16px}header.wide,.wide{max-width:none}");
        sb.AppendLine("h1{font-size:24px;margin:0 0 4px}h2{font-size:16px;margin:0 0 8px}h2 small{color:#9ca3af;font-weight:400}a{color:#2563eb;text-decoration:none}");
        sb.AppendLine(".meta,.time{color:#6b7280;font-size:12px}.empty,.missing{color:#9ca3af;font-size:13px}");
        sb.AppendLine(".card{background:#fff;border:1px solid #e5e7eb;border-radius:12px;padding:14px 16px;box-shadow:0 1px 2px rgba(0,0,0,.04)}");
        sb.AppendLine(".no{display:inline-block;min-width:22px;text-align:center;background:#dbeafe;color:#1d4ed8;border-radius:999px;font-size:12px;margin-right:4px}");
        sb.AppendLine(".dims{display:grid;grid-template-columns:max-content 1fr;gap:2px 12px;margin:0 0 8px;font-size:13px}.dims dt{color:#6b7280}.dims dd{margin:0;word-break:break-word}");
        sb.AppendLine(".notes{background:#f9fafb;border-left:3px solid #d1d5db;padding:6px 10px;margin:8px 0;color:#374151;font-size:13px;word-break:break-word}");
        sb.AppendLine(".card img.zoom{display:block;max-width:100%;max-height:360px;margin:8px 0;border-radius:8px;border:1px solid #e5e7eb;cursor:zoom-in}");
        sb.AppendLine(".tags{margin:4px 0;font-size:12px;color:#6b7280}.tags span{display:inline-block;margin:0 6px 2px 6px;padding:0 8px;border-radius:999px;background:#eef2ff;color:#3730a3}");
        sb.AppendLine(".lb{position:fixed;inset:0;background:rgba(0,0,0,.8);display:flex;align-items:center;justify-content:center;cursor:zoom-out;z-index:9}.lb[hidden]{display:none}.lb img{max-width:94vw;max-height:94vh}");
        // 矩阵报告的筛选控件。
        sb.AppendLine(".filters{display:flex;flex-wrap:wrap;gap:8px;align-items:center;padding:10px 14px;margin:0 auto 12px;background:#fff;border:1px solid #e5e7eb;border-radius:12px;font-size:12px;color:#6b7280}");
        // The search box and each chip group take a full row of their own, because each has a flex
        // basis of 100%.
        sb.AppendLine(".filters input[type=search]{flex:1 1 100%;padding:6px 10px;border:1px solid #d1d5db;border-radius:8px;font:inherit}.filters .grp{flex:1 1 100%;margin:2px 0}.filters .grp .lbl{display:inline-block;min-width:84px}");
        sb.AppendLine(".chip{border:1px solid #d1d5db;background:#f9fafb;color:#374151;border-radius:999px;padding:1px 10px;margin:0 6px 4px 0;font:inherit;font-size:12px;cursor:pointer}.chip small{color:#9ca3af;margin-left:4px}.chip.on{background:#2563eb;border-color:#2563eb;color:#fff}.chip.on small{color:#dbeafe}");
        sb.AppendLine(".date-range{display:inline-block;margin-left:6px}.date-range span{margin:0 6px}.date-range input{padding:1px 6px;border:1px solid #d1d5db;border-radius:6px;font:inherit;font-size:12px}");
        // 矩阵表格：表头 sticky + 滚动容器。
        sb.AppendLine(".scroll{overflow:auto}table{border-collapse:collapse;background:#fff;font-size:13px;min-width:1100px;width:100%}");
        // Header cells stick to the top of the .scroll container, so the column labels stay
        // visible while the wide table scrolls.
        sb.AppendLine("th,td{border:1px solid #e5e7eb;padding:6px 8px;text-align:left;vertical-align:top;word-break:break-word}th{background:#f9fafb;position:sticky;top:0}");
        sb.AppendLine("@media(max-width:600px){body{padding:12px}}");
        sb.AppendLine("</style></head><body>");
    }
}
