/*
 * Fetches a workspace's training history through a caller-supplied request function, following
 * cursor pages until one reports complete, and merges the recordings from every page into one JSON
 * object. Every page must carry the same non-empty userId, the same 64-character lowercase hex
 * scope and the same set of recording keys, and a mismatch, repeated path or malformed field
 * raises a 409 ServiceException. A first page with no history field is returned as it is.
 * Exceeding the 64 MiB total or the page limit raises a status-0 error, so no partial result is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace veldevel
{
    internal static class WorkspaceHistory
    {
        internal const string InitialPath = "/api/workspace?history=1";

        static ServiceException Invalid() =>
            new(409, "Training history changed or could not be verified. Refresh your workspace.");

        public static async Task<JsonNode> Fetch(
            Func<string, CancellationToken, Task<JsonNode>> request,
            CancellationToken cancellation = default, int pageLimit = 1000)
        {
            if (pageLimit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(pageLimit));
            JsonObject? result = null;
            var recordings = new JsonObject();
            HashSet<string>? owners = null;
            // Holds the paths already requested, so a cursor that points back to an earlier page
            // fails instead of looping.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var path = InitialPath;
            long bytes = 0;
            string? scope = null;
            string? owner = null;
            for (var page = 0; page < pageLimit; page++)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!seen.Add(path)) throw Invalid();
                var node = await request(path, cancellation);
                cancellation.ThrowIfCancellationRequested();
                // Adds each page's size as re-serialized UTF-8, not its size on the wire.
                bytes += Encoding.UTF8.GetByteCount(node.ToJsonString());
                if (bytes > 64L * 1024 * 1024)
                    throw new ServiceException(0, "Training history is too large to finish safely. No partial totals have been displayed.");
                if (node is not JsonObject fragment || Data.Text(fragment, "userId") == "" ||
                    fragment["recordings"] is not JsonObject fragmentRecordings) throw Invalid();
                owner ??= Data.Text(fragment, "userId");
                if (Data.Text(fragment, "userId") != owner) throw Invalid();
                if (fragment["history"] is null)
                {
                    // Only the first page may omit history, which means the result has no paging;
                    // on a later page this is an error.
                    if (page == 0) return fragment;
                    throw Invalid();
                }
                if (fragment["history"] is not JsonObject history || history["complete"] is not JsonValue complete ||
                    !complete.TryGetValue<bool>(out var isComplete)) throw Invalid();
                var fragmentScope = Data.Text(history, "scope");
                if (!Regex.IsMatch(fragmentScope, @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant)) throw Invalid();
                scope ??= fragmentScope;
                if (scope != fragmentScope) throw Invalid();
                // The first page's recording keys become the required set; for example, keys {a,b}
                // followed by {a} fail.
                owners ??= fragmentRecordings.Select(pair => pair.Key).ToHashSet(StringComparer.Ordinal);
                if (!owners.SetEquals(fragmentRecordings.Select(pair => pair.Key))) throw Invalid();
                foreach (var entry in fragmentRecordings)
                {
                    if (entry.Value is not JsonArray rows) throw Invalid();
                    // Rows are appended under each key in page order, and deep clones detach them
                    // from the page's tree.
                    var target = recordings[entry.Key] as JsonArray;
                    if (target is null) recordings[entry.Key] = target = new JsonArray();
                    foreach (var row in rows) { if (row is not JsonObject) throw Invalid(); target.Add(row.DeepClone()); }
                }
                // Every top-level field except recordings and history comes from the first page
                // only.
                result ??= (JsonObject)fragment.DeepClone();
                var next = history["next"];
                if (isComplete)
                {
                    if (next is not null) throw Invalid();
                    result["recordings"] = recordings;
                    result["history"] = history.DeepClone();
                    return result;
                }
                if (next is not JsonValue value || !value.TryGetValue<string>(out var cursor)) throw Invalid();
                ValidatePath(cursor);
                path = cursor;
            }
            // Reached when pageLimit pages were fetched and none reported complete.
            throw new ServiceException(0, "Training history is too large to finish safely. No partial totals have been displayed.");
        }

        internal static void ValidatePath(string path)
        {
            // The cursor may contain only letters, digits, underscores and hyphens, so the next
            // request stays on this endpoint and query.
            if (path.Length > 8192 || !Regex.IsMatch(path,
                @"\A/api/workspace\?history=1&historyCursor=[A-Za-z0-9_-]+\z", RegexOptions.CultureInvariant))
                throw Invalid();
        }
    }
}
