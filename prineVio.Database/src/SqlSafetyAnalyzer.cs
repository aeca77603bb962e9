using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using System.Data;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace prineVio.Database;

/// <summary>
/// Decides whether a piece of user-supplied SQL is safe to run in "safe mode" -
/// i.e. that it only reads data.
/// </summary>
/// <remarks>
/// The static analysis here is necessary but not sufficient: the script calls
/// database procedures, and a procedure is just more SQL, including modifying
/// SQL (possibly behind nested <c>EXEC</c>s) that the static script text never
/// mentions. So after the static pass, <see cref="EvaluateAsync"/> also reads
/// the definition of each referenced procedure from the live database and
/// analyses that too.
///
/// This does not prevent the underlying statements from committing - it only
/// refuses to run the script in safe mode if it detects something that could.
///
/// The traversal is done by <see cref="TSqlFragmentVisitor"/>, so we never have
/// to walk grammar node types by hand.
/// </remarks>
public static class SqlSafetyAnalyzer
{
	private const int MaxProcedureChain = 32;

	/// <summary>
	/// System procedures that are known read-only (metadata-only) and so don't
	/// need their definition fetched at runtime. Matched on the procedure's base
	/// name (case-insensitive) when the call names no schema or the <c>sys</c>
	/// schema, so a same-named procedure in a user schema is not taken for the
	/// system one. Anything not on this list is verified by reading
	/// its definition, so this is a short-circuit for the very common case of
	/// calling <c>sp_help</c> (and friends) in troubleshooting queries.
	/// </summary>
	private static readonly HashSet<string> SafeSystemProcedures = new(StringComparer.OrdinalIgnoreCase)
	{
		"sp_help",
		"sp_helptext",
		"sp_helpdb",
		"sp_helprotect",
		"sp_helpindex",
		"sp_helpfile",
		"sp_helpsort",
		"sp_helpconstraint",
		"sp_helplanguage",
		"sp_helpdevice",
		"sp_helprole",
		"sp_helprolemember",
		"sp_helpuser",
		"sp_helpextendedproc",
		"sp_helpserver",
		"sp_helpstats",
		"sp_stored_procedures",
		"sp_sproc_columns",
		"sp_who",
		"sp_who2",
		"sp_databases",
		"sp_tables",
		"sp_columns",
		"sp_statistics",
		"sp_pkeys",
		"sp_fkeys",
		"sp_special_columns",
		"sp_server_info",
		"sp_catalogs",
		"sp_table_privileges",
		"sp_column_privileges",
		"sp_spaceused",
		"sp_describe_first_result_set",
		"sp_describe_undeclared_parameters"
	};

	/// <summary>
	/// Result of static analysis: what the script contains, independent of the
	/// target database.
	/// </summary>
	public sealed record StaticSafety(
		IReadOnlyList<string> ParseErrors,
		IReadOnlyList<string> ModifyingStatementKinds,
		bool HasDynamicExec,
		IReadOnlyList<string> ExecProcedureNames);

	/// <summary>
	/// Result of checking a script (and the procedures it reaches) for safety.
	/// </summary>
	public sealed record SafetyVerdict(bool IsSafe, string? Reason)
	{
		/// <summary>
		/// One shared instance, since a safe verdict never carries a reason.
		/// </summary>
		public static SafetyVerdict Safe { get; } = new(true, null);

		public static SafetyVerdict Blocked(string reason)
		{
			return new SafetyVerdict(false, reason);
		}
	}

	/// <summary>
	/// Parses the script and walks it, recording every statement kind, every
	/// database-modifying/dynamic construct, and every procedure an
	/// <c>EXEC</c>/<c>EXECUTE</c> statement calls (in call order).
	/// </summary>
	/// <remarks>
	/// Rejection rests on an explicit whitelist of read-only constructs rather
	/// than a blacklist of known-dangerous ones: any statement type that isn't a
	/// plain <c>SELECT</c>/<c>EXEC</c>, or on the small allow-list of benign
	/// statements, is rejected - so statements added by future grammar versions
	/// are rejected by default rather than silently allowed through.
	/// </remarks>
	public static StaticSafety AnalyzeStatic(string sql)
	{
		ArgumentNullException.ThrowIfNull(sql);

		// The false argument turns off QUOTED_IDENTIFIER handling, so double-quoted text parses as
		// a string literal, not an identifier.
		TSql160Parser parser = new TSql160Parser(false);
		StringReader reader = new StringReader(sql);
		TSqlFragment fragment = parser.Parse(reader, out IList<ParseError> parseErrors);
		// On any parse error the other lists come back empty, so callers must test ParseErrors
		// first, as EvaluateAsync does, or an unparsable script would look safe.
		if (parseErrors != null && parseErrors.Count > 0)
		{
			return new StaticSafety(parseErrors.Select(e => $"Line {e.Line}: {e.Message}").ToList(), Array.Empty<string>(), false, Array.Empty<string>());
		}

		var statementVisitor = new StatementClassifierVisitor();
		fragment.Accept(statementVisitor);

		var dynamicVisitor = new DynamicExecVisitor();
		fragment.Accept(dynamicVisitor);

		var procVisitor = new ExecProcedureNameVisitor();
		fragment.Accept(procVisitor);

		// EXEC/EXECUTE is not decided here: the procedure it calls is recorded in
		// ExecProcedureNames and verified separately by EvaluateAsync.
		var rejected = statementVisitor.Statements
			.Where(s => s.IsModification && !string.Equals(s.Kind, "EXEC", StringComparison.OrdinalIgnoreCase))
			.Select(s => s.Kind)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		return new StaticSafety(Array.Empty<string>(), rejected, dynamicVisitor.HasDynamicExec, procVisitor.ProcedureNames);
	}

	/// <summary>
	/// Parses the script and decides whether it is safe to execute against the
	/// given database in safe mode.
	/// </summary>
	/// <remarks>
	/// On top of <see cref="AnalyzeStatic"/>, this resolves each procedure the
	/// script <c>EXEC</c>s (<c>sp_help</c> and other known-read-only system
	/// procedures are intentionally allowed) and analyzes its stored definition
	/// the same way, transitively for nested <c>EXEC</c>s, up to a bounded chain
	/// depth. A procedure that changes data or schema, calls something that
	/// can't be read or parsed, or runs dynamic SQL makes the whole script
	/// unsafe - e.g. a SELECT that calls a procedure that writes.
	/// </remarks>
	public static async Task<SafetyVerdict> EvaluateAsync(string sql, DbConnection connection, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(sql);
		ArgumentNullException.ThrowIfNull(connection);

		StaticSafety staticSafety = AnalyzeStatic(sql);
		if (staticSafety.ParseErrors.Count > 0)
		{
			return SafetyVerdict.Blocked($"Safe mode could not run this script because it didn't parse as valid T-SQL: {staticSafety.ParseErrors[0]}");
		}

		if (staticSafety.ModifyingStatementKinds.Count > 0)
		{
			return SafetyVerdict.Blocked($"Safe mode blocked this script because it contains statements that change data or schema: {string.Join(", ", staticSafety.ModifyingStatementKinds)}. Turn off safe mode to run it.");
		}

		if (staticSafety.HasDynamicExec)
		{
			return SafetyVerdict.Blocked("Safe mode blocked this script because it builds and runs SQL dynamically, which can't be checked in advance. Turn off safe mode to run it.");
		}

		Queue<string> toVerify = new(staticSafety.ExecProcedureNames);
		HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
		while (toVerify.Count > 0)
		{
			// Counts distinct procedures checked, not call depth, so a script reaching more than
			// 32 different procedures is blocked even if they are all read-only. Checking before
			// the dequeue keeps a loop from ever running past the cap.
			if (visited.Count >= MaxProcedureChain)
			{
				return SafetyVerdict.Blocked("Safe mode blocked this script because it calls more nested procedures than can be checked. Turn off safe mode to run it.");
			}

			string procName = toVerify.Dequeue();
			// Already-verified names are skipped, so mutual recursion between procedures (A calls
			// B, B calls A) terminates. The comparison ignores case, so "dbo.P" and "DBO.p" count
			// once.
			if (!visited.Add(procName))
			{
				continue;
			}

			string[] parts = procName.Split('.');
			string baseName = parts[parts.Length - 1];
			string schemaName = parts.Length >= 2 ? parts[parts.Length - 2] : string.Empty;
			// Names have up to four dotted parts: server.database.schema.name. One or two parts
			// mean no schema or a current-database schema; three means a database prefix, which is
			// still accepted for the listed system procedures because they exist in every
			// database.
			if (parts.Length <= 3
				&& (schemaName.Length == 0 || string.Equals(schemaName, "sys", StringComparison.OrdinalIgnoreCase))
				&& SafeSystemProcedures.Contains(baseName))
			{
				// Known read-only system procedure (sp_help, sp_who, sp_spaceused, ...):
				// trust it without fetching its definition.
				continue;
			}

			// Reached only for names that are not on the system list: three parts name another
			// database, four a linked server, and neither can be read through this connection. A
			// USE earlier in the script also produces three parts, so even same-database calls
			// after USE end up here.
			if (parts.Length > 2)
			{
				return SafetyVerdict.Blocked($"Safe mode blocked this script because it calls '{procName}', a procedure in another database or on a linked server whose contents can't be verified as read-only. Turn off safe mode to run it.");
			}

			string? definition;
			try
			{
				await using var cmd = connection.CreateCommand();
				// The name goes in as a parameter, never spliced into the text, so a crafted
				// procedure name in the script can't alter this lookup query.
				cmd.CommandText = "SELECT OBJECT_DEFINITION(OBJECT_ID(@procName))";
				// Five seconds per procedure; a timeout throws and falls into the general catch,
				// so a slow lookup blocks the script rather than stalling it.
				cmd.CommandTimeout = 5;
				var p = cmd.CreateParameter();
				p.ParameterName = "@procName";
				p.Value = procName;
				cmd.Parameters.Add(p);
				object? result = await cmd.ExecuteScalarAsync(ct);

				definition = result as string;
			}
			catch (OperationCanceledException)
			{
				// The caller's CancellationToken is part of the contract: propagate it
				// rather than masking it as a "could not read the definition" Blocked
				// verdict.
				throw;
			}
			catch
			{
				return SafetyVerdict.Blocked($"Safe mode blocked this script because it calls '{procName}', whose definition could not be read to confirm it only reads data. Turn off safe mode to run it.");
			}

			// OBJECT_DEFINITION returns NULL for unknown names, encrypted modules and objects the
			// login can't see, and DBNull casts to null here, so all of these end up blocked.
			if (definition == null)
			{
				return SafetyVerdict.Blocked($"Safe mode blocked this script because it calls '{procName}', which is a system or protected procedure that can't be verified as read-only. Turn off safe mode to run it.");
			}

			// The procedure body passes through the same static rules as the user script, so its
			// own EXECs feed back into the queue for transitive checking.
			StaticSafety procStatic = AnalyzeStatic(definition);
			if (procStatic.ParseErrors.Count > 0)
			{
				return SafetyVerdict.Blocked($"Safe mode blocked this script because the procedure '{procName}' it calls could not be parsed to confirm it only reads data. Turn off safe mode to run it.");
			}

			// A procedure body with dynamic SQL is reported with the same message as one that
			// changes data. The definition is the module's own CREATE PROCEDURE statement, so
			// only what its body does counts.
			if (procStatic.ModifyingStatementKinds.Any(kind => kind != "CREATE PROCEDURE") || procStatic.HasDynamicExec)
			{
				return SafetyVerdict.Blocked($"Safe mode blocked this script because the procedure '{procName}' it calls changes data or schema. Turn off safe mode to run it.");
			}

			foreach (string nested in procStatic.ExecProcedureNames)
			{
				// This check only trims duplicates from the queue; a name can still be enqueued
				// twice before its first visit, and the visited.Add above absorbs that.
				if (!visited.Contains(nested))
				{
					toVerify.Enqueue(nested);
				}
			}
		}

		return SafetyVerdict.Safe;
	}

	/// <summary>
	/// One classified statement: its kind, and whether it modifies data, schema
	/// or server state.
	/// </summary>
	private readonly record struct Classified(string Kind, bool IsModification);

	/// <summary>
	/// Collects one <see cref="Classified"/> per statement in the script,
	/// dispatching on the statement's exact type.
	/// </summary>
	private sealed class StatementClassifierVisitor : TSqlFragmentVisitor
	{
		public List<Classified> Statements { get; } = new List<Classified>();

		public override void Visit(TSqlStatement node)
		{
			switch (node)
			{
				case SelectStatement select:
					// SELECT ... INTO creates a table, so only that form counts as a modification;
					// a plain SELECT is the one statement allowed outright.
					Add(select.Into != null ? "SELECT INTO" : "SELECT", select.Into != null);
					break;

				// Data modification.
				case InsertStatement: Add("INSERT", true); break;
				case UpdateStatement: Add("UPDATE", true); break;
				case DeleteStatement: Add("DELETE", true); break;
				case MergeStatement: Add("MERGE", true); break;
				case TruncateTableStatement: Add("TRUNCATE", true); break;

				// DDL - destructive or schema-changing.
				case DropTableStatement: Add("DROP TABLE", true); break;
				case DropProcedureStatement: Add("DROP PROCEDURE", true); break;
				case DropFunctionStatement: Add("DROP FUNCTION", true); break;
				case DropViewStatement: Add("DROP VIEW", true); break;
				case DropIndexStatement: Add("DROP INDEX", true); break;
				case DropDatabaseStatement: Add("DROP DATABASE", true); break;
				case AlterTableStatement: Add("ALTER TABLE", true); break;
				case AlterProcedureStatement: Add("ALTER PROCEDURE", true); break;
				case AlterFunctionStatement: Add("ALTER FUNCTION", true); break;
				case AlterViewStatement: Add("ALTER VIEW", true); break;
				case AlterDatabaseStatement: Add("ALTER DATABASE", true); break;
				case AlterIndexStatement: Add("ALTER INDEX", true); break;
				case CreateTableStatement: Add("CREATE TABLE", true); break;
				case CreateProcedureStatement: Add("CREATE PROCEDURE", true); break;
				case CreateFunctionStatement: Add("CREATE FUNCTION", true); break;
				case CreateViewStatement: Add("CREATE VIEW", true); break;
				case CreateIndexStatement: Add("CREATE INDEX", true); break;
				case CreateDatabaseStatement: Add("CREATE DATABASE", true); break;

				// EXEC/EXECUTE: the procedure being called is recorded by
				// ExecProcedureNameVisitor and verified separately; AnalyzeStatic
				// does not reject it by itself.
				case ExecuteStatement: Add("EXEC", true); break;

				case GrantStatement: Add("GRANT", true); break;
				case DenyStatement: Add("DENY", true); break;
				case RevokeStatement: Add("REVOKE", true); break;

				// Backup/restore/bulk-load.
				case BackupStatement: Add("BACKUP", true); break;
				case RestoreStatement: Add("RESTORE", true); break;
				case BulkInsertStatement: Add("BULK INSERT", true); break;

				// Impersonation and session/server control.
				case ExecuteAsStatement: Add("EXECUTE AS", true); break;
				case KillStatement: Add("KILL", true); break;
				case ShutdownStatement: Add("SHUTDOWN", true); break;

				// Logins, users and roles.
				case CreateLoginStatement: Add("CREATE LOGIN", true); break;
				case AlterLoginStatement: Add("ALTER LOGIN", true); break;
				case DropLoginStatement: Add("DROP LOGIN", true); break;
				case CreateUserStatement: Add("CREATE USER", true); break;
				case AlterUserStatement: Add("ALTER USER", true); break;
				case DropUserStatement: Add("DROP USER", true); break;
				case CreateRoleStatement: Add("CREATE ROLE", true); break;
				case AlterRoleStatement: Add("ALTER ROLE", true); break;
				case DropRoleStatement: Add("DROP ROLE", true); break;

				// Matching is on exact runtime type, so a subclass of a listed benign type is
				// still rejected.
				default:
				{
					// Anything not on the benign allow-list is rejected by default.
					if (!BenignReadOnlyStatements.Contains(node.GetType()))
					{
						Add("UNSUPPORTED (" + node.GetType().Name + ")", true);
					}

					break;
				}
			}
		}

		/// <summary>
		/// OPENROWSET, OPENQUERY and OPENDATASOURCE can read server-hosted files or
		/// reach other servers, so they are always rejected.
		/// </summary>
		public override void Visit(OpenRowsetTableReference node)
		{
			Add("OPENROWSET", true);
		}

		public override void Visit(BulkOpenRowset node)
		{
			Add("OPENROWSET", true);
		}

		public override void Visit(OpenQueryTableReference node)
		{
			Add("OPENQUERY", true);
		}

		public override void Visit(AdHocTableReference node)
		{
			Add("OPENDATASOURCE", true);
		}

		private void Add(string kind, bool isModification)
		{
			Statements.Add(new Classified(kind, isModification));
		}

		/// <summary>
		/// The small set of control-flow / assignment / scoping statement classes
		/// that neither modify data nor escalate privilege: they are scaffolding
		/// around the statements that actually do something, which are classified
		/// (and rejected) on their own. Explicit opt-in (exact type), so a new
		/// grammar node in a future ScriptDom version is rejected by default.
		/// </summary>
		private static readonly HashSet<Type> BenignReadOnlyStatements = new HashSet<Type>
		{
			typeof(PredicateSetStatement),
			typeof(SetCommandStatement),
			typeof(SetTransactionIsolationLevelStatement),
			typeof(DeclareVariableStatement),
			typeof(SetVariableStatement),
			typeof(DeclareTableVariableStatement),
			typeof(IfStatement),
			typeof(WhileStatement),
			typeof(BeginEndBlockStatement),
			typeof(TryCatchStatement),
			typeof(PrintStatement),
			typeof(UseStatement),
			typeof(DeclareCursorStatement),
			typeof(OpenCursorStatement),
			typeof(CloseCursorStatement),
			typeof(DeallocateCursorStatement),
			typeof(FetchCursorStatement),
			typeof(ReturnStatement),
			typeof(BreakStatement),
			typeof(ContinueStatement),
			typeof(GoToStatement),
			typeof(LabelStatement),
			typeof(ThrowStatement),
			typeof(RaiseErrorStatement),
		};
	}

	/// <summary>
	/// Records the procedure of every <c>EXEC</c>/<c>EXECUTE</c> as a dotted
	/// <c>server.database.schema.name</c> form, starting at the first part that
	/// was specified and keeping omitted inner parts as empty positions. A call
	/// made after a <c>USE</c> is recorded with that database.
	/// </summary>
	private sealed class ExecProcedureNameVisitor : TSqlFragmentVisitor
	{
		private string? currentDatabase;

		public List<string> ProcedureNames { get; } = new List<string>();

		public override void Visit(UseStatement node)
		{
			// A USE with no database name clears the current database, and later calls go back to
			// recording no database part.
			currentDatabase = node.DatabaseName?.Value;
		}

		public override void Visit(ExecutableProcedureReference node)
		{
			// A procedure variable or ad hoc source leaves no base name; DynamicExecVisitor flags
			// those cases, so here they are just skipped.
			SchemaObjectName? name = node.ProcedureReference?.ProcedureReference?.Name;
			if (name?.BaseIdentifier == null)
			{
				return;
			}

			string? server = name.ServerIdentifier?.Value;
			string? database = name.DatabaseIdentifier?.Value;
			// Only a call that names neither server nor database takes the USE database; an
			// explicit database in the call wins over it.
			if (string.IsNullOrEmpty(server) && string.IsNullOrEmpty(database) && !string.IsNullOrEmpty(currentDatabase))
			{
				database = currentDatabase;
			}

			var parts = new[]
			{
				server,
				database,
				name.SchemaIdentifier?.Value,
				name.BaseIdentifier.Value,
			}.SkipWhile(s => string.IsNullOrEmpty(s)).Select(s => s ?? string.Empty);

			ProcedureNames.Add(string.Join(".", parts));
		}
	}

	/// <summary>
	/// Detects <c>EXEC(...)</c>/<c>EXECUTE(...)</c> of a SQL string (dynamic
	/// SQL), and <c>EXEC @variable</c> of a procedure chosen at run time, which
	/// cannot be checked without evaluating them, so any such form is treated
	/// as unsafe.
	/// </summary>
	/// <remarks>
	/// ScriptDom represents all EXEC/EXECUTE forms with the same
	/// <see cref="ExecuteStatement"/> node, differing only in
	/// <see cref="ExecutableEntity"/> - an <c>ExecutableStringList</c> is what
	/// distinguishes executing a query string from running a procedure.
	/// </remarks>
	private sealed class DynamicExecVisitor : TSqlFragmentVisitor
	{
		public bool HasDynamicExec { get; private set; }

		public override void Visit(ExecuteStatement node)
		{
			// Any EXEC of a string list is dynamic, whether the string is a literal or built from
			// variables.
			if (node.ExecuteSpecification?.ExecutableEntity is ExecutableStringList)
			{
				HasDynamicExec = true;
			}
		}

		public override void Visit(ExecutableProcedureReference node)
		{
			// Any of these three conditions means the target procedure isn't fixed in the text: an
			// ad hoc data source, a variable naming the procedure, or no base name at all.
			if (node.AdHocDataSource != null
				|| node.ProcedureReference?.ProcedureVariable != null
				|| node.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier == null)
			{
				HasDynamicExec = true;
			}
		}
	}
}
