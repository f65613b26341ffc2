/*
 * Stores each user's agenda as one JSON document in a CompanySetting row keyed per user, and all
 * team items in a single shared row; each book is read and rewritten whole. Every public call
 * requires a current user, and writes run inside factory.WriteGate and one SQLite transaction, so
 * a throw before Commit leaves both rows unchanged. Read deserializes and validates a whole book,
 * and ListCore merges the private book with the visible shared items. Save and Delete compare an
 * item's Revision with the stored one before rewriting the books and writing an audit entry.
 * Reminder snoozes live in separate rows whose key includes the item's revision.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Repositories
{
    /// <summary>Local persistent agenda. Private items are per user;
    /// shared items are opt-in team items backed by the existing ManageSharedAgenda right.</summary>
    public sealed class AgendaService : IAgendaService
    {
        /// <summary>
        /// List, Save, Delete, Reminders and Snooze all lock this factory's WriteGate, so their
        /// reads and rewrites of the JSON books do not interleave.
        /// </summary>
        private readonly SqliteConnectionFactory factory;
        private readonly SecurityService security;
        private readonly IFeatureService features;

        /// <summary>
        /// features may be omitted and stays null; it is only handed to FeaturePolicy.Demand when
        /// shared items are touched.
        /// </summary>
        public AgendaService(SqliteConnectionFactory factory, SecurityService security,
            IFeatureService features = null)
        {
            this.factory = factory;
            this.security = security;
            this.features = features;
        }

        /// <summary>
        /// Every public entry point goes through here, so a call without a current user fails with
        /// SecurityDenied before any database access.
        /// </summary>
        private long User()
        {
            var user = security.Current;
            if (user == null) throw new System.UnauthorizedAccessException("SecurityDenied");
            return user.Id;
        }

        /// <summary>
        /// Settings key of a user's private book, e.g. user 42 maps to "Agenda.User.42".
        /// </summary>
        private static string Key(long user)
        {
            return "Agenda.User." + user;
        }

        /// <summary>
        /// A missing or empty row yields an empty book, so a user's first Save creates the row
        /// through Store's upsert.
        /// </summary>
        private static AgendaBook Read(SQLiteConnection c, SQLiteTransaction t, string key)
        {
            var raw = Convert.ToString(CatalogSql.Scalar(c, t,
                "SELECT Value FROM CompanySetting WHERE CompanyId=1 AND Key=@p0", key));
            if (string.IsNullOrEmpty(raw)) return new AgendaBook();
            // The size cap is checked on the raw string before parsing, so an oversized value is
            // rejected without deserializing it.
            if (raw.Length > 4 * 1024 * 1024) throw new System.IO.InvalidDataException("AgendaInvalid");
            var book = JsonConvert.DeserializeObject<AgendaBook>(raw);
            // A stored book must be version 1, hold at most 500 items and have no repeated Id;
            // otherwise the whole read fails and no partial list is returned.
            if (book == null || book.Version != 1 || book.Items == null ||
                book.Items.Count > 500 ||
                book.Items.Select(i => i.Id).Distinct().Count() != book.Items.Count)
            {
                throw new System.IO.InvalidDataException("AgendaInvalid");
            }
            foreach (var item in book.Items) Validate(item);
            return book;
        }

        private static void Validate(AgendaItem item)
        {
            Guid guid;
            // Id must be a 32-hex-digit GUID without hyphens ("N" format). Priority is 0 to 2, Due
            // lies in years 2000 to 2100, and Start and ReminderAt may not be later than Due,
            // which also caps their year at 2100.
            if (item == null || !Guid.TryParseExact(item.Id, "N", out guid) || item.Revision < 0 ||
                string.IsNullOrWhiteSpace(item.Title) || item.Title.Length > 150 ||
                item.Notes == null || item.Notes.Length > 2000 ||
                item.Priority < 0 || item.Priority > 2 ||
                item.Due.Year < 2000 || item.Due.Year > 2100 ||
                item.Start.HasValue && item.Start.Value > item.Due ||
                item.ReminderAt.HasValue && item.ReminderAt.Value > item.Due ||
                item.Start.HasValue && item.Start.Value.Year < 2000 ||
                item.ReminderAt.HasValue && item.ReminderAt.Value.Year < 2000 ||
                item.Location == null || item.Location.Length > 200)
            {
                throw new System.ArgumentException("AgendaInvalid");
            }
        }

        /// <summary>
        /// Shared items need both the ManageSharedAgenda right and the SharedAgenda feature; either
        /// demand failing stops the caller.
        /// </summary>
        private void SharedRight()
        {
            security.Demand("ManageSharedAgenda");
            FeaturePolicy.Demand(features, Feature.SharedAgenda);
        }

        private bool Visible(AgendaItem item, long user)
        {
            // The && binds tighter than the ||, so an item is visible to its owner, to its
            // assignee, or to anyone with ViewSharedAgenda when it has no assignee.
            return item.OwnerId == user || item.AssigneeId == user ||
                item.AssigneeId == null && security.Has("ViewSharedAgenda");
        }

        private List<AgendaItem> ListCore(SQLiteConnection c, SQLiteTransaction t, long user)
        {
            // Private items are stamped with the caller as owner and Shared=false, whatever the
            // stored JSON says.
            var private_ = Read(c, t, Key(user)).Items;
            foreach (var item in private_) { item.OwnerId = user; item.Shared = false; }
            if (security.Has("ViewSharedAgenda"))
                private_.AddRange(Read(c, t, "Agenda.Shared").Items.Where(i => Visible(i, user)));
            // Open items sort before completed ones (false before true), then by earliest Due,
            // then by highest Priority.
            return private_.OrderBy(i => i.Completed).ThenBy(i => i.Due).ThenByDescending(i => i.Priority)
                .ToList();
        }

        public System.Collections.Generic.IReadOnlyList<AgendaItem> List()
        {
            lock (factory.WriteGate)
            {
                var user = User();
                using (var c = factory.Open(true, false)) return ListCore(c, null, user);
            }
        }

        private static void Store(SQLiteConnection c, SQLiteTransaction t, string key, AgendaBook book)
        {
            // On an existing key the upsert replaces Value, refreshes UpdatedAt and bumps the
            // row's own Revision column, keeping CreatedAt.
            var now = SqliteCommands.Utc(DateTime.UtcNow);
            CatalogSql.Execute(c, t,
                "INSERT INTO CompanySetting(CompanyId,Key,Value,CreatedAt,UpdatedAt) " +
                "VALUES(1,@p0,@p1,@p2,@p2) ON CONFLICT(CompanyId,Key) DO UPDATE SET " +
                "Value=excluded.Value,UpdatedAt=excluded.UpdatedAt,Revision=CompanySetting.Revision+1",
                key, JsonConvert.SerializeObject(book), now);
        }

        public AgendaItem Save(AgendaItem item)
        {
            // Validation happens before the lock, so malformed input never opens a connection.
            Validate(item);
            lock (factory.WriteGate)
            {
                var user = User();
                using (var c = factory.Open(false, false))
                using (var t = c.BeginTransaction())
                {
                    var own = Read(c, t, Key(user));
                    var shared = Read(c, t, "Agenda.Shared");
                    var old = own.Items.SingleOrDefault(i => i.Id == item.Id) ??
                        shared.Items.SingleOrDefault(i => i.Id == item.Id);
                    // Optimistic concurrency: a new item must arrive with Revision 0, an existing
                    // one with the stored revision. E.g. stored 3 and sent 3 saves as 4, while
                    // sent 2 throws AgendaConflict.
                    if (old == null ? item.Revision != 0 : old.Revision != item.Revision)
                        throw new System.InvalidOperationException("AgendaConflict");
                    if (old?.Shared == true)
                    {
                        SharedRight();
                        if (!Visible(old, user)) throw new System.UnauthorizedAccessException("SecurityDenied");
                    }
                    var was = old?.Shared == true;
                    if (item.Shared) SharedRight();
                    // An assignee is only allowed on a shared item and must match exactly one
                    // active user row.
                    if (item.AssigneeId.HasValue && (!item.Shared || Convert.ToInt64(
                        CatalogSql.Scalar(c, t, "SELECT COUNT(*) FROM User WHERE Id=@p0 AND IsActive=1",
                            item.AssigneeId.Value)) != 1))
                    {
                        throw new System.ArgumentException("AgendaAssigneeInvalid");
                    }
                    // The JSON round trip makes saved a separate object, so setting OwnerId and
                    // Revision below leaves the caller's item untouched.
                    var saved = JsonConvert.DeserializeObject<AgendaItem>(JsonConvert.SerializeObject(item));
                    saved.OwnerId = old != null && old.OwnerId > 0 ? old.OwnerId : user;
                    saved.Revision = saved.Revision + 1;
                    // Removing the Id from both books lets a save move an item between private and
                    // shared when its Shared flag changes.
                    own.Items.RemoveAll(i => i.Id == saved.Id);
                    shared.Items.RemoveAll(i => i.Id == saved.Id);
                    if (was && !saved.Shared && saved.OwnerId != user)
                        throw new System.UnauthorizedAccessException("SecurityDenied");
                    var target = saved.Shared ? shared : own;
                    // The 500-item limit is checked after the removal, so updating an item in
                    // place does not count it twice.
                    if (target.Items.Count >= 500) throw new System.InvalidOperationException("AgendaConflict");
                    target.Items.Add(saved);
                    // The private book is always rewritten; the shared row is rewritten only when
                    // the item is shared now or was before.
                    Store(c, t, Key(user), own);
                    if (item.Shared || old?.Shared == true) Store(c, t, "Agenda.Shared", shared);
                    SecurityService.Log(c, t, security.ActorId, security.ActorName, "SaveAgenda",
                        "Agenda", saved.Id, null, new { saved.Shared, saved.Revision });
                    t.Commit();
                    return saved;
                }
            }
        }

        public void Delete(string id, long revision)
        {
            lock (factory.WriteGate)
            {
                var user = User();
                using (var c = factory.Open(false, false))
                using (var t = c.BeginTransaction())
                {
                    var own = Read(c, t, Key(user));
                    var shared = Read(c, t, "Agenda.Shared");
                    var item = own.Items.SingleOrDefault(i => i.Id == id) ??
                        shared.Items.SingleOrDefault(i => i.Id == id);
                    // A missing Id and a stale revision are both reported as AgendaConflict.
                    if (item == null || item.Revision != revision)
                        throw new System.InvalidOperationException("AgendaConflict");
                    if (item.Shared)
                    {
                        SharedRight();
                        // Only the owner of a shared item can delete it, even with the shared
                        // right.
                        if (item.OwnerId != user) throw new System.UnauthorizedAccessException("SecurityDenied");
                        shared.Items.Remove(item); Store(c, t, "Agenda.Shared", shared);
                    }
                    else
                    {
                        own.Items.Remove(item); Store(c, t, Key(user), own);
                    }
                    SecurityService.Log(c, t, security.ActorId, security.ActorName, "DeleteAgenda",
                        "Agenda", id, null, null);
                    t.Commit();
                }
            }
        }

        public System.Collections.Generic.IReadOnlyList<UserAccount> Users()
        {
            // Users takes no lock. With ViewSharedAgenda it lists every active user by name;
            // without it, only the caller's own row.
            var user = User();
            using (var c = factory.Open(true, false))
            using (var cmd = SqliteCommands.Create(c, security.Has("ViewSharedAgenda")
                ? "SELECT Id,DisplayName FROM User WHERE IsActive=1 ORDER BY DisplayName"
                : "SELECT Id,DisplayName FROM User WHERE Id=" + user, null))
            using (var r = cmd.ExecuteReader())
            {
                var list = new System.Collections.Generic.List<UserAccount>();
                while (r.Read()) list.Add(new UserAccount { Id = r.GetInt64(0), DisplayName = r.GetString(1) });
                return list;
            }
        }

        public System.Collections.Generic.IReadOnlyList<AgendaItem> Reminders(DateTime now)
        {
            lock (factory.WriteGate)
            {
                var user = User();
                using (var c = factory.Open(true, false))
                {
                    // Only open items whose ReminderAt has passed are candidates; each then needs
                    // one snooze lookup of its own.
                    return ListCore(c, null, user).Where(i => !i.Completed && i.ReminderAt.HasValue &&
                        i.ReminderAt.Value <= now)
                        .Where(i =>
                        {
                            DateTime until;
                            // A missing or unparseable snooze value keeps the reminder, as does a
                            // snooze time already reached. Because the key holds the revision,
                            // saving the item again ends any snooze on it.
                            return !DateTime.TryParse(Convert.ToString(CatalogSql.Scalar(c, null,
                                "SELECT Value FROM CompanySetting WHERE CompanyId=1 AND Key=@p0",
                                "Agenda.Snooze." + user + "." + i.Id + "." + i.Revision)),
                                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out until) ||
                                until <= now;
                        }).ToArray();
                }
            }
        }

        public void Snooze(string id, long revision, DateTime until)
        {
            // The same year range as Due is enforced before taking the lock.
            if (until.Year < 2000 || until.Year > 2100) throw new System.ArgumentException("AgendaInvalid");
            lock (factory.WriteGate)
            {
                var user = User();
                using (var c = factory.Open(false, false))
                using (var t = c.BeginTransaction())
                {
                    // The item must be visible to the caller at exactly this revision, so a stale
                    // revision cannot create a snooze.
                    if (!ListCore(c, t, user).Any(i => i.Id == id && i.Revision == revision))
                        throw new System.InvalidOperationException("AgendaConflict");
                    var key = "Agenda.Snooze." + user + "." + id + "." + revision;
                    var now = SqliteCommands.Utc(DateTime.UtcNow);
                    CatalogSql.Execute(c, t,
                        "INSERT INTO CompanySetting(CompanyId,Key,Value,CreatedAt,UpdatedAt) " +
                        "VALUES(1,@p0,@p1,@p2,@p2) ON CONFLICT(CompanyId,Key) DO UPDATE SET " +
                        "Value=excluded.Value,UpdatedAt=excluded.UpdatedAt,Revision=CompanySetting.Revision+1",
                        key, until.ToString("O"), now);
                    t.Commit();
                }
            }
        }
    }
}
