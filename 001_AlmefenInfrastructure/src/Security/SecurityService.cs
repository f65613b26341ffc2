/*
 * Enforces access control against a SQLite catalog. It logs a session in, rechecks each call
 * against the stored user row, and resolves permissions from per-user overrides, falling back to
 * roles. The session lives in three fields (user id, security stamp and name). Only a committed
 * Login sets them; Logout or the start of any Login clears them. Every other call revalidates
 * them, so rotating a user's SecurityStamp or deactivating them ends their session. Each operation
 * takes the factory's write gate and runs in its own transaction. Changes write their AuditLog row
 * in that same transaction, so the change and its record commit together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SQLite;
using System.Globalization;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Repositories;
using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Security
{
    public sealed class SecurityService : ISecurityService
    {
        private readonly SqliteConnectionFactory factory;
        private readonly PasswordHasher passwords = new PasswordHasher();
        /// <summary>
        /// Id of the logged-in user, or null when there is no session; it is set only after a
        /// successful login has committed.
        /// </summary>
        private long? user;
        /// <summary>
        /// SecurityStamp read at login; Valid compares it with the stored value, so rotating the
        /// stored stamp invalidates this session.
        /// </summary>
        private string stamp;
        /// <summary>
        /// Optional; when null, LicensedUser admits everyone and SaveUser skips its user-count
        /// limit.
        /// </summary>
        private readonly IFeatureService features;
        public SecurityService(SqliteConnectionFactory factory, IFeatureService features = null)
        {
            this.factory = factory ?? throw new ArgumentNullException("factory");
            this.features = features;
        }
        /// <summary>
        /// Every operation here locks this shared object, so calls are serialised with other users
        /// of the same gate and the session fields do not change partway through a call.
        /// </summary>
        internal object Gate { get { return factory.WriteGate; } }
        /// <summary>
        /// Writes one audit row in its own transaction for the current actor, or with a null user
        /// id and actor "Anonymous" when nobody is logged in; no permission is checked.
        /// </summary>
        internal void RecordAccess(string action, string entity, string operation)
        {
            lock (Gate) using (var c = factory.Open())
            using (var t = c.BeginTransaction())
            {
                Log(c, t, user, ActorName ?? "Anonymous", action, entity, operation, null, null);
                t.Commit();
            }
        }

        internal SqliteConnectionFactory Factory { get { return factory; } }

        public long? ActorId { get { return user; } }
        public string ActorName { get; private set; }
        /// <summary>
        /// Returns null instead of throwing when the session is invalid; otherwise it returns the
        /// row freshly read from the database.
        /// </summary>
        public UserAccount Current { get { lock (Gate) using (var c = factory.Open(true)) return Valid(c, null) ? ReadUser(c, null, user.Value) : null; } }
        /// <summary>
        /// A session is valid only when a user id is set, that user falls in the licensed set, and
        /// exactly one active row has that id with the stamp captured at login.
        /// </summary>
        private bool Valid(SQLiteConnection c, SQLiteTransaction t)
        {
            return user.HasValue && LicensedUser(c, t, user.Value) && Convert.ToInt64(CatalogSql.Scalar(c, t, "SELECT COUNT(*) FROM User WHERE Id=@p0 AND IsActive=1 AND SecurityStamp=@p1", user.Value, stamp)) == 1;
        }
        /// <summary>
        /// Active users are ordered with the first ManageUsers holder (lowest id) first and the
        /// rest by id, then the first 5 (MultipleUsers) or 1 are admitted. Example: active ids 2, 3
        /// and 7, with only 7 managing users and a single-user licence, give the order 7, 2, 3, so
        /// only 7 is licensed; with MultipleUsers all three are.
        /// </summary>
        private bool LicensedUser(SQLiteConnection c, SQLiteTransaction t, long id)
        {
            if (features == null) return true;
            var users = new List<long>();
            using (var q = SqliteCommands.Create(c, "SELECT Id FROM User WHERE IsActive=1 ORDER BY Id", t)) using (var r = q.ExecuteReader()) while (r.Read()) users.Add(r.GetInt64(0));
            var manager = users.FirstOrDefault(candidate => Allowed(c, t, candidate, "ManageUsers"));
            return users.OrderBy(candidate => candidate == manager ? 0 : 1).ThenBy(candidate => candidate).Take(features.IsEnabled(Domain.Enums.Feature.MultipleUsers) ? 5 : 1).Contains(id);
        }
        /// <summary>
        /// A user override decides outright: Granted=1 allows, and Granted=0 denies even when a
        /// role grants the code. Only with no override row does a role granting the code allow it,
        /// and inactive users never pass. Example: a role grants ViewAudit but the override has
        /// Granted=0, so the count is 0.
        /// </summary>
        private bool Allowed(SQLiteConnection c, SQLiteTransaction t, long id, string permission)
        { return Convert.ToInt64(CatalogSql.Scalar(c, t, @"SELECT COUNT(*) FROM User u WHERE u.Id=@p0 AND u.IsActive=1 AND (COALESCE((SELECT up.Granted FROM UserPermission up JOIN Permission p ON p.Id=up.PermissionId WHERE up.UserId=u.Id AND p.Code=@p1),-1)=1 OR (NOT EXISTS(SELECT 1 FROM UserPermission up JOIN Permission p ON p.Id=up.PermissionId WHERE up.UserId=u.Id AND p.Code=@p1) AND EXISTS(SELECT 1 FROM UserRole ur JOIN RolePermission rp ON rp.RoleId=ur.RoleId JOIN Permission p ON p.Id=rp.PermissionId WHERE ur.UserId=u.Id AND p.Code=@p1)))", id, permission)) == 1; }
        public bool Has(string permission)
        {
            // Codes outside PermissionCodes.All are refused without touching the database.
            if (!PermissionCodes.All.Contains(permission)) return false;
            lock (Gate) using (var c = factory.Open(true))
            return Valid(c, null) && Allowed(c, null, user.Value, permission);
        }
        /// <summary>
        /// The public check opens its own connection; the private overload reuses the caller's
        /// transaction, so the check and the change it guards see the same data.
        /// </summary>
        public void Demand(string permission) { if (!Has(permission)) throw new UnauthorizedAccessException("SecurityDenied"); }
        private void Demand(SQLiteConnection c, SQLiteTransaction t, string permission) { if (!Valid(c, t) || !Allowed(c, t, user.Value, permission)) throw new UnauthorizedAccessException("SecurityDenied"); }

        public bool Login(string username, string password)
        {
            // Malformed input is refused before any lookup, so it neither counts as a failed
            // attempt nor reaches the audit log.
            if (username == null || username.Trim().Length < 1 || username.Trim().Length > 100 || username.Any(char.IsControl) || password == null || password.Length > 128) return false;
            username = username.Trim();
            lock (Gate)
            {
                // The previous session is cleared first, so a failed login also leaves nobody
                // logged in.
                user = null; stamp = null; ActorName = null;
                using (var c = factory.Open()) using (var t = c.BeginTransaction(IsolationLevel.Serializable))
                {
                    var now = DateTime.UtcNow; var lockedText = Convert.ToString(CatalogSql.Scalar(c, t, "SELECT LockedUntil FROM LoginAttempt WHERE Username=@p0", username));
                    // An unset LockedUntil reads as an empty string. While the lock time is still
                    // ahead, the attempt is logged and refused without checking the password or
                    // raising the failure count.
                    if (lockedText.Length > 0 && DateTime.Parse(lockedText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) > now) { Log(c, t, null, username, "LoginDenied", "User", username, null, new { reason = "TemporarilyLocked" }); t.Commit(); return false; }
                    // Once a lock has expired the row is removed, so the failure count starts
                    // again from zero.
                    if (lockedText.Length > 0) CatalogSql.Execute(c, t, "DELETE FROM LoginAttempt WHERE Username=@p0", username);
                    // decoy is a fixed hash string used when no usable hash was found, so Verify
                    // still runs for unknown names.
                    long? id = null; string hash = null, currentStamp = null; bool active = false; const string decoy = "pbkdf2-sha256$1$600000$AAAAAAAAAAAAAAAAAAAAAA==$AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
                    using (var q = SqliteCommands.Create(c, "SELECT Id,PasswordHash,IsActive,SecurityStamp,HashVersion FROM User WHERE Username=@name COLLATE NOCASE", t))
                    {
                        SqliteCommands.Add(q, "@name", username);
                        // Names match ignoring case; a row whose HashVersion is not 1 yields no
                        // hash and is treated as inactive.
                        using (var r = q.ExecuteReader()) if (r.Read()) { id = r.GetInt64(0); hash = r.GetInt64(4) == 1 ? r.GetString(1) : null; active = r.GetInt64(2) == 1 && r.GetInt64(4) == 1; currentStamp = r.GetString(3); }
                    }
                    // The non-short-circuit & keeps Verify running even when the account is
                    // inactive.
                    bool ok = passwords.Verify(password, hash ?? decoy) & active;
                    // A correct password for a user outside the licensed set takes the failure
                    // path below and counts towards lockout.
                    if (ok && LicensedUser(c, t, id.Value))
                    {
                        CatalogSql.Execute(c, t, "DELETE FROM LoginAttempt WHERE Username=@p0", username); Log(c, t, id, username, "Login", "User", id.Value.ToString(), null, null); t.Commit();
                        // The session fields are assigned only after Commit, so a failing commit
                        // leaves nobody logged in.
                        user = id; stamp = currentStamp; ActorName = username; return true;
                    }
                    // Failures are counted per trimmed name as typed, including names with no
                    // account. Example: the fifth consecutive failure brings Failures to 5, the
                    // next statement locks the name for 30 seconds, and attempts in that time stop
                    // at the lock check.
                    CatalogSql.Execute(c, t, "INSERT INTO LoginAttempt(Username,Failures) VALUES(@p0,1) ON CONFLICT(Username) DO UPDATE SET Failures=Failures+1", username);
                    CatalogSql.Execute(c, t, "UPDATE LoginAttempt SET LockedUntil=@p1 WHERE Username=@p0 AND Failures>=5", username, SqliteCommands.Utc(now.AddSeconds(30)));
                    // For an unknown name, the audit entity id falls back to the name itself.
                    Log(c, t, id, username, "LoginDenied", "User", id?.ToString() ?? username, null, new { reason = "InvalidCredentials" }); t.Commit(); return false;
                }
            }
        }
        /// <summary>
        /// Writes the audit row only when a session exists, and clears the fields in every case.
        /// </summary>
        public void Logout()
        {
            lock (Gate)
            {
                if (user.HasValue) using (var c = factory.Open())
                using (var t = c.BeginTransaction()) { Log(c, t, user, ActorName ?? "Session", "Logout", "User", user.Value.ToString(), null, null); t.Commit(); }
                user = null; stamp = null; ActorName = null;
            }
        }
        /// <summary>
        /// Builds the account from three queries: the row, its role ids in ascending order, and its
        /// overrides keyed by permission code. It returns null before the later queries when no row
        /// has this id.
        /// </summary>
        private static UserAccount ReadUser(SQLiteConnection c, SQLiteTransaction t, long id)
        {
            UserAccount value = null;
            using (var q = SqliteCommands.Create(c, "SELECT Id,Revision,Username,DisplayName,IsActive FROM User WHERE Id=@id", t)) { SqliteCommands.Add(q, "@id", id); using (var r = q.ExecuteReader()) if (r.Read()) value = new UserAccount { Id = r.GetInt64(0), Revision = r.GetInt32(1), Username = r.GetString(2), DisplayName = r.GetString(3), IsActive = r.GetInt64(4) == 1 }; }
            if (value == null) return null; var roles = new List<long>();
            using (var q = SqliteCommands.Create(c, "SELECT RoleId FROM UserRole WHERE UserId=@id ORDER BY RoleId", t)) { SqliteCommands.Add(q, "@id", id); using (var r = q.ExecuteReader()) while (r.Read()) roles.Add(r.GetInt64(0)); } value.RoleIds = roles;
            var overrides = new Dictionary<string, bool>();
            using (var q = SqliteCommands.Create(c, "SELECT p.Code,up.Granted FROM UserPermission up JOIN Permission p ON p.Id=up.PermissionId WHERE up.UserId=@id", t)) { SqliteCommands.Add(q, "@id", id); using (var r = q.ExecuteReader()) while (r.Read()) overrides.Add(r.GetString(0), r.GetInt64(1) == 1); } value.Overrides = overrides; return value;
        }
        /// <summary>
        /// Stamps the row with the current UTC time and the machine name, and stores before and
        /// after as JSON, leaving absent values null; the caller's transaction decides whether the
        /// row is kept.
        /// </summary>
        internal static void Log(SQLiteConnection c, SQLiteTransaction t, long? id, string actor, string action, string entity, string entityId, object before = null, object after = null)
        { CatalogSql.Execute(c, t, "INSERT INTO AuditLog(OccurredAt,UserId,Actor,Action,EntityName,EntityId,OldValue,NewValue,Workstation) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)", SqliteCommands.Utc(DateTime.UtcNow), id, actor, action, entity, entityId, before == null ? null : JsonConvert.SerializeObject(before), after == null ? null : JsonConvert.SerializeObject(after), Environment.MachineName); }
        /// <summary>
        /// The actor name is re-read from the current user's row, so user must be set; in every
        /// caller a preceding Demand or Valid check has established that.
        /// </summary>
        private void Log(SQLiteConnection c, SQLiteTransaction t, string action, string entity, long id, object before, object after)
        { Log(c, t, user, ReadUser(c, t, user.Value).Username, action, entity, id.ToString(CultureInfo.InvariantCulture), before, after); }
        /// <summary>
        /// Rejects null, blank, over-long or control-character names; trimming happens later at
        /// insert, so the length limit applies to the untrimmed value.
        /// </summary>
        private static void Name(string value, int max) { if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.Any(char.IsControl)) throw new ArgumentException("SecurityNameInvalid"); }
        /// <summary>
        /// Runs after a change but before Commit. Throwing here leaves the transaction uncommitted,
        /// and disposing it rolls the whole change back, so at least one active ManageUsers holder
        /// always remains.
        /// </summary>
        private void PreserveManager(SQLiteConnection c, SQLiteTransaction t)
        {
            var active = new List<long>(); using (var q = SqliteCommands.Create(c, "SELECT Id FROM User WHERE IsActive=1", t)) using (var r = q.ExecuteReader()) while (r.Read()) active.Add(r.GetInt64(0));
            if (!active.Any(id => Allowed(c, t, id, "ManageUsers"))) throw new InvalidOperationException("SecurityLastAdmin");
        }
        public IReadOnlyList<RoleDefinition> Roles()
        {
            lock (Gate) using (var c = factory.Open(true))
            using (var t = c.BeginTransaction(IsolationLevel.ReadCommitted)) { Demand(c,t,"ManageUsers"); return ReadRoles(c, t); }
        }
        /// <summary>
        /// Roles are sorted by name ignoring case, then by id; each one gets its permission codes
        /// in code order through one extra query per role.
        /// </summary>
        private static List<RoleDefinition> ReadRoles(SQLiteConnection c, SQLiteTransaction t)
        {
            var values = new List<RoleDefinition>();
            using (var q = SqliteCommands.Create(c, "SELECT Id,Revision,Name FROM Role ORDER BY Name COLLATE NOCASE,Id", t)) using (var r = q.ExecuteReader()) while (r.Read()) values.Add(new RoleDefinition { Id = r.GetInt64(0), Revision = r.GetInt32(1), Name = r.GetString(2) });
            foreach (var value in values)
            {
                var permissions = new List<string>();
                using (var q = SqliteCommands.Create(c, "SELECT p.Code FROM Permission p JOIN RolePermission rp ON rp.PermissionId=p.Id WHERE rp.RoleId=@id ORDER BY p.Code", t)) { SqliteCommands.Add(q,"@id",value.Id); using (var r=q.ExecuteReader()) while(r.Read()) permissions.Add(r.GetString(0)); }
                value.Permissions=permissions;
            }
            return values;
        }
        public RoleDefinition SaveRole(RoleDefinition value)
        {
            // Every code must be known; an empty permission list is accepted.
            if (value==null || value.Permissions==null || value.Permissions.Any(p=>!PermissionCodes.All.Contains(p))) throw new ArgumentException("SecurityRoleInvalid");
            Name(value.Name,100); lock(Gate) using(var c=factory.Open()) using(var t=c.BeginTransaction(IsolationLevel.Serializable))
            {
                // Id 0 means a new role. For any other id the caller's Revision must equal the
                // stored one, so a save based on a stale copy fails with SecurityConflict instead
                // of overwriting.
                Demand(c,t,"ManageUsers"); var old=ReadRoles(c,t).SingleOrDefault(r=>r.Id==value.Id);
                if(value.Id!=0 && (old==null || old.Revision!=value.Revision)) throw new InvalidOperationException("SecurityConflict");
                // The role named Administrateur (in any case) cannot be renamed, not even by a
                // change of case, because this name comparison is exact; it must also keep every
                // code in PermissionCodes.All.
                if(string.Equals(old?.Name,"Administrateur",StringComparison.OrdinalIgnoreCase) && (value.Name!=old.Name || !PermissionCodes.All.All(value.Permissions.Contains))) throw new InvalidOperationException("SecurityAdminRole");
                var now=SqliteCommands.Utc(DateTime.UtcNow); long id=value.Id;
                // Updates bump Revision by one so the next optimistic check sees the change.
                if(old==null) { CatalogSql.Execute(c,t,"INSERT INTO Role(Name,CreatedAt,UpdatedAt) VALUES(@p0,@p1,@p1)",value.Name.Trim(),now); id=Convert.ToInt64(CatalogSql.Scalar(c,t,"SELECT last_insert_rowid()")); }
                else CatalogSql.Execute(c,t,"UPDATE Role SET Name=@p1,Revision=Revision+1,UpdatedAt=@p2 WHERE Id=@p0",id,value.Name.Trim(),now);
                // Permissions are replaced wholesale: all links are deleted, then the distinct
                // requested codes are inserted.
                CatalogSql.Execute(c,t,"DELETE FROM RolePermission WHERE RoleId=@p0",id);
                foreach(var p in value.Permissions.Distinct()) CatalogSql.Execute(c,t,"INSERT INTO RolePermission(RoleId,PermissionId,CreatedAt,UpdatedAt) SELECT @p0,Id,@p2,@p2 FROM Permission WHERE Code=@p1",id,p,now);
                PreserveManager(c,t); var saved=ReadRoles(c,t).Single(r=>r.Id==id); Log(c,t,old==null?"CreateRole":"UpdateRole","Role",id,old,saved); t.Commit(); return saved;
            }
        }
        public Page<UserAccount> Users(string query, PageRequest page)
        {
            if(query?.Length>256 || page==null) throw new ArgumentException("SecurityFilterInvalid");
            lock(Gate) using(var c=factory.Open(true)) using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // LIKE wildcards and the backslash are escaped so the text matches literally, and
                // a null or empty query matches every user. Example: a_b becomes %a\_b%, which
                // matches "xa_by" but not "axb".
                Demand(c,t,"ManageUsers"); var pattern="%"+(query??"").Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%";
                var total=Convert.ToInt64(CatalogSql.Scalar(c,t,"SELECT COUNT(*) FROM User WHERE Username LIKE @p0 ESCAPE '\\' OR DisplayName LIKE @p0 ESCAPE '\\'",pattern));
                // The count uses the same filter as the page, so total covers all matches, not
                // only this page; each page id is then loaded in full through ReadUser.
                var ids=new List<long>(); using(var q=SqliteCommands.Create(c,"SELECT Id FROM User WHERE Username LIKE @p0 ESCAPE '\\' OR DisplayName LIKE @p0 ESCAPE '\\' ORDER BY Username COLLATE NOCASE,Id LIMIT @size OFFSET @offset",t)) { SqliteCommands.Add(q,"@p0",pattern);SqliteCommands.Add(q,"@size",page.Size);SqliteCommands.Add(q,"@offset",page.Offset);using(var r=q.ExecuteReader()) while(r.Read()) ids.Add(r.GetInt64(0)); }
                return new Page<UserAccount>(ids.Select(id=>ReadUser(c,t,id)).ToList(),total);
            }
        }
        public UserAccount SaveUser(UserAccount value,string newPassword)
        {
            if(value==null||value.RoleIds==null||value.Overrides==null) throw new ArgumentException("SecurityUserInvalid"); Name(value.Username,100);Name(value.DisplayName,200); if(value.RoleIds.Count>100||value.Overrides.Keys.Any(k=>!PermissionCodes.All.Contains(k))) throw new ArgumentException("SecurityUserInvalid"); // Detached views are copied before a transaction can observe them concurrently.
            // This Demand refuses unauthorised callers before the costly hash; it is repeated
            // inside the transaction so the check and the write see the same state.
            value=JsonConvert.DeserializeObject<UserAccount>(JsonConvert.SerializeObject(value)); Demand("ManageUsers");
            // Hashed before the gate is taken; a null or empty newPassword keeps the stored hash.
            var hash = string.IsNullOrEmpty(newPassword) ? null : passwords.Hash(newPassword);
            lock(Gate) using(var c=factory.Open()) using(var t=c.BeginTransaction(IsolationLevel.Serializable))
            {
                Demand(c,t,"ManageUsers"); var old=value.Id==0?null:ReadUser(c,t,value.Id); if(value.Id!=0 && (old==null || old.Revision!=value.Revision)) throw new InvalidOperationException("SecurityConflict");
                if(old==null && hash==null) throw new ArgumentException("SetupPasswordInvalid");
                var now=SqliteCommands.Utc(DateTime.UtcNow);
                // The licence check applies only when this save activates someone, as a new active
                // user or a reactivation. Example: with a single-user licence and one active user,
                // creating a second active user fails with LicenseUserLimit, while creating it
                // inactive succeeds.
                if(features!=null && value.IsActive && (old==null || !old.IsActive) && Convert.ToInt64(CatalogSql.Scalar(c,t,"SELECT COUNT(*) FROM User WHERE IsActive=1"))>=(features.IsEnabled(Domain.Enums.Feature.MultipleUsers)?5:1)) throw new UnauthorizedAccessException("LicenseUserLimit");
                // New users get a random stamp. On update, the stamp is rotated when a password is
                // supplied or IsActive changes, which ends any session that user holds.
                if(old==null) { CatalogSql.Execute(c,t,"INSERT INTO User(Username,DisplayName,PasswordHash,HashVersion,IsActive,CreatedAt,UpdatedAt,SecurityStamp) VALUES(@p0,@p1,@p2,1,@p3,@p4,@p4,@p5)",value.Username.Trim(),value.DisplayName.Trim(),hash,value.IsActive?1:0,now,Guid.NewGuid().ToString("N")); value.Id=Convert.ToInt64(CatalogSql.Scalar(c,t,"SELECT last_insert_rowid()")); }
                else CatalogSql.Execute(c,t,"UPDATE User SET Username=@p1,DisplayName=@p2,IsActive=@p3,PasswordHash=COALESCE(@p4,PasswordHash),HashVersion=CASE WHEN @p4 IS NULL THEN HashVersion ELSE 1 END,SecurityStamp=CASE WHEN @p4 IS NOT NULL OR IsActive<>@p3 THEN @p5 ELSE SecurityStamp END,UpdatedAt=@p6,Revision=Revision+1 WHERE Id=@p0",value.Id,value.Username.Trim(),value.DisplayName.Trim(),value.IsActive?1:0,hash,Guid.NewGuid().ToString("N"),now);
                // Role links and overrides are replaced wholesale; an override whose code has no
                // Permission row inserts nothing.
                CatalogSql.Execute(c,t,"DELETE FROM UserRole WHERE UserId=@p0; DELETE FROM UserPermission WHERE UserId=@p0",value.Id);
                foreach(var role in value.RoleIds.Distinct()) CatalogSql.Execute(c,t,"INSERT INTO UserRole(UserId,RoleId,CreatedAt,UpdatedAt) VALUES(@p0,@p1,@p2,@p2)",value.Id,role,now);
                foreach(var pair in value.Overrides) CatalogSql.Execute(c,t,"INSERT INTO UserPermission(UserId,PermissionId,Granted) SELECT @p0,Id,@p2 FROM Permission WHERE Code=@p1",value.Id,pair.Key,pair.Value?1:0);
                // The audit records only whether the password changed, never the hash.
                PreserveManager(c,t); var saved=ReadUser(c,t,value.Id); Log(c,t,old==null?"CreateUser":"UpdateUser","User",saved.Id,old,new { account=saved, passwordChanged=hash!=null }); t.Commit(); return saved;
            }
        }
        public void ChangePassword(string oldPassword,string newPassword)
        {
            lock(Gate) using(var c=factory.Open()) using(var t=c.BeginTransaction(IsolationLevel.Serializable))
            {
                if(!Valid(c,t)) throw new UnauthorizedAccessException("SecurityDenied");
                // The new stamp is copied into this session only after Commit. This session stays
                // valid, while any session still holding the old stamp fails Valid.
                var hash=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT PasswordHash FROM User WHERE Id=@p0",user.Value)); if(!passwords.Verify(oldPassword,hash)) throw new ArgumentException("SecurityPasswordInvalid"); var next=passwords.Hash(newPassword); var token=Guid.NewGuid().ToString("N"); CatalogSql.Execute(c,t,"UPDATE User SET PasswordHash=@p1,HashVersion=1,SecurityStamp=@p2,Revision=Revision+1,UpdatedAt=@p3 WHERE Id=@p0",user.Value,next,token,SqliteCommands.Utc(DateTime.UtcNow)); Log(c,t,"ChangePassword","User",user.Value,null,new { passwordChanged=true }); t.Commit(); stamp=token;
            }
        }
        public Page<AuditRecord> Audit(AuditFilter filter,PageRequest page)
        {
            // Until years beyond 9998 are refused so that adding a day below cannot overflow
            // DateTime; From years before 2000 are refused too.
            if(filter==null||page==null||filter.From.Year<2000||filter.Until.Year>9998||filter.From>filter.Until||filter.Query?.Length>256) throw new ArgumentException("SecurityFilterInvalid");
            lock(Gate) using(var c=factory.Open(true)) using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // Viewers without ViewPurchasePrice see the records, but with Before and After
                // blanked.
                Demand(c,t,"ViewAudit");var sensitive=Allowed(c,t,user.Value,"ViewPurchasePrice");
                var query="%"+(filter.Query??"").Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%";
                // Both commands get the same parameters. Only the date part of From and Until is
                // used, and the upper bound is the day after Until, so a From and Until on the
                // same day cover that whole day; the count query ignores @size and @offset.
                Func<string,SQLiteCommand> make=sql=>{var q=SqliteCommands.Create(c,sql,t);SqliteCommands.Add(q,"@from",SqliteCommands.Utc(DateTime.SpecifyKind(filter.From.Date,DateTimeKind.Utc)));SqliteCommands.Add(q,"@until",SqliteCommands.Utc(DateTime.SpecifyKind(filter.Until.Date.AddDays(1),DateTimeKind.Utc)));SqliteCommands.Add(q,"@query",query);SqliteCommands.Add(q,"@size",page.Size);SqliteCommands.Add(q,"@offset",page.Offset);return q;};
                long total;using(var q=make("SELECT COUNT(*) FROM AuditLog WHERE OccurredAt>=@from AND OccurredAt<@until AND (Actor LIKE @query ESCAPE '\\' OR Action LIKE @query ESCAPE '\\' OR EntityName LIKE @query ESCAPE '\\' OR EntityId LIKE @query ESCAPE '\\' OR Workstation LIKE @query ESCAPE '\\')"))total=Convert.ToInt64(q.ExecuteScalar());
                var values=new List<AuditRecord>();
                // Newest first, with Id breaking ties between rows stamped at the same time.
                using(var q=make("SELECT Id,OccurredAt,UserId,Actor,Action,EntityName,EntityId,OldValue,NewValue,Workstation FROM AuditLog WHERE OccurredAt>=@from AND OccurredAt<@until AND (Actor LIKE @query ESCAPE '\\' OR Action LIKE @query ESCAPE '\\' OR EntityName LIKE @query ESCAPE '\\' OR EntityId LIKE @query ESCAPE '\\' OR Workstation LIKE @query ESCAPE '\\') ORDER BY OccurredAt DESC,Id DESC LIMIT @size OFFSET @offset"))
                {
                    using(var r=q.ExecuteReader()) while(r.Read()) values.Add(new AuditRecord{Id=r.GetInt64(0),Date=r.GetString(1),UserId=r.IsDBNull(2)?default(long?):r.GetInt64(2),Actor=r.GetString(3),Action=r.GetString(4),Entity=r.GetString(5),EntityId=r.GetString(6),Before=!sensitive||r.IsDBNull(7)?null:r.GetString(7),After=!sensitive||r.IsDBNull(8)?null:r.GetString(8),Workstation=r.GetString(9)});
                }
                return new Page<AuditRecord>(values,total);
            }
        }
    }
}
