/*
 * Builds the request body that asks a chat model to name a batch of groups, without any network
 * access. Build checks its inputs and scrubs personal info from each item's fields and current
 * name. It then serializes the template pattern and the items as the user message and pairs that
 * with a system prompt built from the template. It returns the trimmed model, the indented JSON
 * body and the item ids in input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace selvanex.App.Memos;

/// <summary>Builds the OpenAI-compatible chat request body. No network access.</summary>
public static class AiNamingRequestBuilder
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static AiNamingRequest Build(IReadOnlyList<AiNamingItem> items, GroupNamingTemplate template, string model)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(template);
        if (items.Count == 0) throw new ArgumentException("没有需要命名的群。", nameof(items));
        if (string.IsNullOrWhiteSpace(model)) throw new ArgumentException("模型名称不能为空。", nameof(model));

        var payload = items.Select(item =>
        {
            // Personal info is scrubbed before anything leaves; noisy names are dropped.
            var fields = PersonalInfoScrubber.Scrub(item.Fields);
            // A name flagged as noise is sent as an empty string, so the model has only the four
            // scrubbed fields to work from.
            return new
            {
                id = item.Id,
                currentName = item.NameIsNoise ? string.Empty : PersonalInfoScrubber.Scrub(item.CurrentName),
                partnerOrCustomer = fields.PartnerOrCustomer,
                projectOrProduct = fields.ProjectOrProduct,
                chipModel = fields.ChipModel,
                topic = fields.Topic,
            };
        }).ToList();

        // The user message is itself a JSON document. It is embedded as a string value, so it ends
        // up escaped inside the outer body.
        var userContent = JsonSerializer.Serialize(new { template = template.Pattern, items = payload }, JsonOptions);
        var body = new
        {
            model = model.Trim(),
            temperature = 0.2,
            messages = new object[]
            {
                new { role = "system", content = SystemPrompt(template) },
                new { role = "user", content = userContent },
            },
        };

        // The ids are kept in the same order as items, so a caller can tell which ids a reply may
        // legitimately name.
        return new AiNamingRequest(
            model.Trim(),
            JsonSerializer.Serialize(body, JsonOptions),
            items.Select(i => i.Id).ToList());
    }

    /// <summary>
    /// The prompt asks for exactly the {"items":[{"id","name"}]} shape that the response parser
    /// looks for.
    /// </summary>
    private static string SystemPrompt(GroupNamingTemplate template) =>
        $"你是即时通讯群命名助手。请按命名模板“{template.Pattern}”（分隔符“{template.Separator}”）为每个条目生成一个规范群名，"
        + "只能使用条目里已有的关键词，不得编造客户、芯片或项目；缺少的段落直接省略。只返回 JSON："
        + "{\"items\":[{\"id\":1,\"name\":\"...\"}]}，不要附加任何解释。";
}
