using Alvavan.Shared.Logging;
using prineVio.Data.Models;
using prineVio.Contracts;

namespace prineVio.Data.Toolkit;
/// <summary>
/// Toolkit script management service backed by the prineVio API.
/// </summary>
public class ToolkitService : IToolkitService
{
	private readonly ApiQueryClient _client;
	private readonly IAfLogger<ToolkitService> _logger;


	public ToolkitService(
		ApiQueryClient client,
		IAfLogger<ToolkitService> logger)
	{
		_client = client;
		_logger = logger;
	}


	#region Toolkit Scripts

	public async Task<List<WebToolkitScript>> GetToolkitScriptsAsync(
		CancellationToken ct = default)
	{
		var dtos = await _client.GetToolkitScriptsAsync(ct);
		return dtos.Select(MapToolkitScript).ToList();
	}

	public async Task<WebToolkitScript?> GetToolkitScriptAsync(
		Guid guid,
		CancellationToken ct = default)
	{
		var dto = await _client.GetToolkitScriptAsync(guid, ct);
		return dto is not null ? MapToolkitScript(dto) : null;
	}

	public async Task<bool> SaveToolkitScriptAsync(
		WebToolkitScript script,
		CancellationToken ct = default)
	{

		ArgumentNullException.ThrowIfNull(script);
		// An empty guid marks a new script; the fresh guid goes to the server and is written back
		// only after a confirmed upsert.
		var guid = script.ToolkitScriptGuid == Guid.Empty
			? Guid.NewGuid()
			: script.ToolkitScriptGuid;

		var dto = new ApiToolkitScriptDto
		{
			ToolkitScriptGuid = guid,
			ScriptName = script.ScriptName,
			DisplayName = script.DisplayName,
			Description = script.Description,
			Category = script.Category,
			Platform = script.Platform,
			Script = script.Script,
			IsActive = script.IsActive
		};

		// A single-item batch through the bulk endpoint; the returned row count is the only
		// success signal.
		var result = await _client.BulkUpsertToolkitScriptsAsync([dto], ct);

		// Persist the (possibly newly assigned) GUID back to the entity
		if (result > 0)
		{
			// Assigning only on success keeps a failed new script at Guid.Empty, so a retry gets a
			// new guid rather than reusing one the server never stored.
			script.ToolkitScriptGuid = guid;
		}
		else
		{
			_logger.LogWarning(
				"Toolkit script '{ScriptName}' was not saved — the API upserted 0 rows.",
				script.ScriptName);
		}

		// Zero upserted rows returns false rather than throwing; callers must check the result.
		return result > 0;
	}

	public Task<bool> DeleteToolkitScriptAsync(

		Guid guid,
		CancellationToken ct = default)
		=> _client.DeleteToolkitScriptAsync(guid, ct);
	#endregion

	#region Execution History Query

	public async Task<List<WebExecution>> GetExecutionHistoryAsync(
		Guid? resourceGuid = null,
		string? executionType = null,
		CancellationToken ct = default)
	{
		// Capped at 1000 rows. A caller that needs more must narrow with filters
		// instead of raising this.
		var dtos = await _client.GetExecutionsAsync(
			resourceGuid: resourceGuid,
			executionType: executionType,
			take: 1000,
			ct: ct);

		// Each DTO maps independently; rows without custom attributes keep their detail fields
		// unset.
		return dtos.Select(MapExecution).ToList();
	}

	/// <summary>
	/// The same Executions history as <see cref="GetExecutionHistoryAsync"/>, returned
	/// as the API's own DTOs instead of the adapter's mapped models, for callers that
	/// bind the contracts shape directly.
	/// </summary>
	public Task<List<ApiExecutionDto>> GetExecutionDtosAsync(
		Guid? resourceGuid = null,
		string? executionType = null,
		CancellationToken ct = default)
		=> _client.GetExecutionsAsync(
			resourceGuid: resourceGuid,
			executionType: executionType,
			take: 1000,
			ct: ct);

	/// <summary>
	/// The Activity grid's feed: one window of up to 1000 activity rows from the
	/// Executions API, scoped to the given resources and including their children.
	/// </summary>
	/// <remarks>
	/// Status filtering, counts and order are NOT pushed to the server: dashboard
	/// statuses are a derived vocabulary the server's status column cannot answer
	/// for, so the screen fetches the window unfiltered and derives these numbers
	/// itself.
	/// </remarks>
	public Task<PagedList<ApiExecutionDto>> GetExecutionDtosPageAsync(
		IReadOnlyCollection<int>? resourceScopeIds = null,
		bool expandDescendants = false,
		string? executionType = null,
		CancellationToken ct = default)
		=> _client.GetExecutionsPageAsync(
			executionType: executionType,
			take: 1000,
			resourceScopeIds: ToScopeCsv(resourceScopeIds),
			includeChildren: true,
			expandDescendants: expandDescendants,
			ct: ct);

	/// <summary>
	/// Status counts over the whole set the filters describe, from the Executions
	/// API, so the grid's lists cover every recorded status the data set holds.
	/// </summary>
	public Task<Dictionary<string, int>> GetExecutionStatusCountsAsync(
		IReadOnlyCollection<int>? resourceScopeIds = null,
		bool expandDescendants = false,
		string? executionType = null,
		CancellationToken ct = default)
		=> _client.GetExecutionStatusCountsAsync(
			executionType: executionType,
			resourceScopeIds: ToScopeCsv(resourceScopeIds),
			expandDescendants: expandDescendants,
			ct: ct);

	/// <summary>
	/// Null means no scope filter; an empty collection becomes an empty string, which is passed on
	/// as-is rather than treated as null.
	/// </summary>
	private static string? ToScopeCsv(IReadOnlyCollection<int>? ids)
		=> ids is null ? null : string.Join(',', ids);

	#endregion


	#region Mapping

	private static WebToolkitScript MapToolkitScript(ApiToolkitScriptDto dto) => new()
	{
		ToolkitScriptGuid = dto.ToolkitScriptGuid,
		ScriptName = dto.ScriptName,
		DisplayName = dto.DisplayName,
		Description = dto.Description,
		Category = dto.Category,
		Platform = dto.Platform,
		Script = dto.Script,
		IsActive = dto.IsActive
	};

	private static WebExecution MapExecution(ApiExecutionDto dto)
	{
		// The custom attributes carry what a maintenance row needs to show as an
		// operational trace: what it did, and where.
		var model = new WebExecution
		{
			ResourceGuid = dto.ResourceGuid,
			ExecutionType = dto.ExecutionType,
			Status = dto.Status,
			DefinitionId = dto.DefinitionId,
			QueuedUtc = dto.QueuedUtc,
			StartedUtc = dto.StartedUtc,
			CompletedUtc = dto.CompletedUtc,
			RowCount = dto.RowCount,
			ErrorMessage = dto.ErrorMessage
		};

		// Blank attribute JSON skips the reader entirely, leaving Operation, targets, Sql, Reason
		// and EventGuid at their defaults.
		if (!string.IsNullOrWhiteSpace(dto.CustomAttributesJson))
		{
			var detail = MaintenanceDetailReader.Read(dto.CustomAttributesJson);
			model.Operation = detail.Operation;
			model.TargetServer = detail.Server;
			model.TargetDatabase = detail.Database;
			model.TargetObject = detail.Target;
			model.Sql = detail.Sql;
			model.Reason = detail.Reason;
			model.EventGuid = detail.EventGuid;
		}

		return model;
	}
	#endregion
}
