/*
 * Contract for a queue of pending pushes keyed by section, plus baselines of restricted items
 * keyed by feature id. Sections are enqueued, then marked succeeded, failed or discarded with a
 * time. Baselines are saved and cleared separately from the queue.
 */
using System;
using System.Collections.Generic;
using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.Sync;

public interface IOutboxStore
{
    void Enqueue(string section, DateTimeOffset nowUtc);

    IReadOnlyList<OutboxEntry> LoadPending();

    IReadOnlyList<OutboxEntry> LoadAll();

    void MarkSucceeded(string section);

    void RecordFailure(string section, string error, DateTimeOffset nowUtc);

    void Discard(string section, string reason, DateTimeOffset nowUtc);

    void Clear();

    void ClearBaselines();

    IReadOnlyList<PrivafenRestrictedItem> LoadBaseline(string featureId);

    void SaveBaseline(string featureId, IReadOnlyList<PrivafenRestrictedItem> items, DateTimeOffset nowUtc);
}
