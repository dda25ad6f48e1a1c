using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    internal sealed class TodoCloudEntry
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? DueAt { get; set; }
        public bool Done { get; set; }
        public DateTime? DoneAt { get; set; }
        public RepeatRule Repeat { get; set; }
        public long Revision { get; set; }
        public DateTime? DeletedAt { get; set; }
        public TodoPriority? Priority { get; set; }
        public string Notes { get; set; }
        public bool? Pinned { get; set; }
    }

    internal static class TodoCloudDownload
    {
        internal static async Task Pull(CloudApi api, CloudSession owner, CancellationToken cancel)
        {
            // Keys ignore case, and IDs are also rewritten to Guid.ToString() form, so upper- and
            // lower-case spellings of one GUID collapse into a single entry.
            var entries = new Dictionary<string, TodoCloudEntry>(StringComparer.OrdinalIgnoreCase);
            // Holds every cursor already followed; a server that hands back an earlier cursor
            // would otherwise make the loop run forever.
            var cursors = new HashSet<string>(StringComparer.Ordinal);
            string cursor = null;
            while (true)
            {
                string path = "/todos?includeDeleted=1";
                if (cursor != null) path += "&cursor=" + Uri.EscapeDataString(cursor);
                // 缺少 todos 字段视为契约错误，不能當成空云端覆盖本地待办。
                JObject response = await api.Json(path, null, owner.Token, null, cancel);
                JArray todos = response["todos"] as JArray;
                if (todos == null) throw new InvalidDataException("待办下载响应无效。");

                foreach (JToken token in todos)
                {
                    TodoCloudEntry entry = token.ToObject<TodoCloudEntry>();
                    Guid guid;
                    // Deleted records only need a nonzero revision, while live ones need a
                    // creation time, non-blank text and a repeat rule within range; a priority is
                    // range-checked only when present.
                    if (entry == null || !Guid.TryParse(entry.Id, out guid)
                        || entry.Revision < 0 || entry.Revision == long.MaxValue
                        || (entry.DeletedAt.HasValue ? entry.Revision == 0
                            : !entry.CreatedAt.HasValue
                            || string.IsNullOrWhiteSpace(entry.Text)
                            || entry.Repeat < RepeatRule.None || entry.Repeat > RepeatRule.Yearly)
                        || entry.Priority.HasValue && (entry.Priority < TodoPriority.Normal
                            || entry.Priority > TodoPriority.Urgent))
                        throw new InvalidDataException("待办下载包含无效记录。");

                    // 同一快照或分页中的重复 ID 先比较版本，避免旧页覆盖新页。
                    entry.Id = guid.ToString();
                    TodoCloudEntry existing;
                    // Equal revisions let the later record win: revision 5 then another 5 keeps
                    // the second, but 6 then 4 keeps 6.
                    if (!entries.TryGetValue(entry.Id, out existing)
                        || entry.Revision >= existing.Revision)
                        entries[entry.Id] = entry;
                }

                // A missing or empty nextCursor ends paging.
                cursor = response.Value<string>("nextCursor");
                if (string.IsNullOrEmpty(cursor)) break;
                if (!cursors.Add(cursor)) throw new InvalidDataException("待办下载分页重复。");
            }

            // Checked again so a cancel that arrives after the last page still skips the merge.
            cancel.ThrowIfCancellationRequested();
            TodoStore.MergeDownloaded(owner.UserId, entries.Values);
        }
    }
}
