using System;

namespace Almefen.Domain.Entities;

/// <summary>
/// Base of every stored record: the row id, the revision used for optimistic concurrency and the
/// UTC creation and update stamps.
/// </summary>
public abstract class Entity
{
    public long Id { get; set; }
    public long Revision { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
