using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// Declarative input-form definition — the JSONB document stored in <c>core.ui_definitions</c>
/// with <c>ui_type = 'Form'</c>. Renders as a card on the dashboard and as the parameter
/// form for an Action. Each field has a <see cref="FormFieldType"/> and an
/// <see cref="FormFieldOutput"/> that tells the framework where the value lands.
/// </summary>
public sealed class FormDefinition
{
	/// <summary>
	/// Zero until the definition is stored.
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Name and title are non-null empty strings by default, so a new definition never needs a null
	/// check before its length is validated.
	/// </summary>
	[MaxLength(200)]
	public string Name { get; set; } = "";

	[MaxLength(200)]
	public string Title { get; set; } = "";

	[MaxLength(2000)]
	public string? Description { get; set; }

	[MaxLength(50)]
	public string? Category { get; set; }

	/// <summary>
	/// Free text up to the length limit; nothing here restricts which skins exist.
	/// </summary>
	[MaxLength(50)]
	public string? Skin { get; set; }

	/// <summary>
	/// Set on definitions the system provides, as opposed to ones an operator creates.
	/// </summary>
	public bool IsSystem { get; set; }

	/// <summary>
	/// What this form acts ON — see <see cref="FormTargetMode"/>. Defaults to
	/// <see cref="FormTargetMode.Ambient"/>: ignorant stays ignorant, it still
	/// renders and does what it always did from the dashboard.
	/// </summary>
	public FormTargetMode TargetMode { get; set; } = FormTargetMode.Ambient;

	/// <summary>
	/// The type a chosen resource must be when <see cref="TargetMode"/> is
	/// <see cref="FormTargetMode.ResourceScoped"/>; null restricts nothing.
	/// </summary>
	public int? TargetResourceTypeId { get; set; }

	/// <summary>
	/// The resource a <see cref="FormTargetMode.SelfResource"/> target fills
	/// when nothing below the host names one — unnamed acts on what it is
	/// served from, named overrides. Required before the form can be saved
	/// in that mode. Ignored in every other mode.
	/// </summary>
	public int? ResourceDefaultId { get; set; }

	/// <summary>
	/// The event type submitting this form raises; required when event output
	/// is configured. Links to core.event_types and is never tied to fixed
	/// form semantics.
	/// </summary>
	public int? EventTypeId { get; set; }

	/// <summary>
	/// When true, handled event-only submissions return the created event
	/// view for an event-scoped form and ambient users. False keeps those
	/// submissions on a confirmation-stays surface. Resource-only outcomes
	/// are not events and do not consult this.
	/// </summary>
	public bool EventOpens { get; set; }

	/// <summary>
	/// Starts empty rather than null, so a definition stored without fields still enumerates
	/// safely.
	/// </summary>
	public List<FormField> Fields { get; set; } = [];
}

/// <summary>
/// One field on a form: its rendered type, its label, and where the framework
/// puts the answer when the form is submitted.
/// </summary>
public sealed class FormField
{
	/// <summary>
	/// Machine key — the name the request body uses and that action implementations and
	/// <see cref="FormFieldOutput"/> bindings reference. Must match the URL-key rule
	/// (<see cref="ActionService.ValidateCodeKey"/>); <see cref="FormDefinitionService.EnsureHidden"/>
	/// rejects definitions with invalid keys.
	/// </summary>
	[MaxLength(200)]
	public string Key { get; set; } = "";

	/// <summary>
	/// Decides only how the field renders; where its value lands is read from the output, not from
	/// this type.
	/// </summary>
	public FormFieldType FieldType { get; set; }

	/// <summary>Display label.</summary>
	[MaxLength(200)]
	public string Label { get; set; } = "";

	/// <summary>
	/// Required means the submitted map must carry this key before the action runs.
	/// </summary>
	public bool Required { get; set; }

	/// <summary>
	/// Held as text whatever the field type, so a number or date default is parsed when the form
	/// renders.
	/// </summary>
	[MaxLength(500)]
	public string? Default { get; set; }

	/// <summary>
	/// Suggested unit tokens for Number fields. The combo stores the operator's
	/// raw text in Details["{Key}Unit"] so measurements keep their own grammar;
	/// the canonical-unit check uses this list and <see cref="Output"/>.CanonicalUnit.
	/// </summary>
	public List<FormFieldOption> Options { get; set; } = [];

	/// <summary>
	/// A display hint beside the input; the stored unit comes from the output's canonical unit, not
	/// from this.
	/// </summary>
	[MaxLength(50)]
	public string? Unit { get; set; }

	[MaxLength(500)]
	public string? HelpText { get; set; }

	[MaxLength(100)]
	public string? Section { get; set; }

	/// <summary>
	/// Fields sort by this within their section; equal values leave their relative order to the
	/// sort used.
	/// </summary>
	public int Order { get; set; }

	/// <summary>
	/// For resourceref fields — limits the picker to a specific resource type id.
	/// </summary>
	public int? ResourceTypeFilter { get; set; }

	/// <summary>
	/// At most one per form, enforced server-side: the field whose value names
	/// the resource an ambient form acts on. The renderer shows a picker for it
	/// only when nothing is already bound; required unless a
	/// <see cref="FormDefinition.ResourceDefaultId"/> is set. Ignored outside
	/// an ambient form.
	/// </summary>
	public bool IsTarget { get; set; }

	/// <summary>
	/// Where the submitted value lands; see <see cref="FormFieldOutput"/>. The
	/// default is <see cref="FormOutputKind.Detail"/> — the request's own map.
	/// </summary>
	public FormFieldOutput Output { get; set; } = new();
}

/// <summary>One choice offered by a field: the stored value and its display label.</summary>
public sealed class FormFieldOption
{
	/// <summary>
	/// Value is what gets submitted and stored, and label is only shown, so changing a label never
	/// changes recorded data.
	/// </summary>
	[MaxLength(2000)]
	public string Value { get; set; } = "";

	[MaxLength(200)]
	public string Label { get; set; } = "";
}

/// <summary>
/// Where a <see cref="FormField"/>'s submitted value lands. The value is
/// collected with the whole form and handed to the action as one map; config
/// and events are reads of that same map — nothing dispatches on a field type.
/// </summary>
public sealed class FormFieldOutput
{
	/// <summary>
	/// Defaults to a detail, so a field with no output configured is carried in the request map and
	/// written nowhere else.
	/// </summary>
	public FormOutputKind Kind { get; set; } = FormOutputKind.Detail;

	/// <summary>
	/// The attribute type for a field whose value is configured on the resource —
	/// a command mutation, a service selection, or a source-target retarget.
	/// Resolved by name at Hidden startup and written by reference from then on.
	/// </summary>
	public int? AttributeTypeId { get; set; }

	/// <summary>
	/// The metric type for a analytic — the request needs a target the
	/// recorded value belongs to (ambient forms prefer the resource a metric
	/// ambient already ran for); a metric named by an operator report writes
	/// nothing. Resolved by name at Hidden startup, like its attribute.
	/// </summary>
	public int? MetricTypeId { get; set; }

	/// <summary>
	/// The mapping type for a <see cref="FormFieldType.ResourceRef"/> field that
	/// <see cref="FormOutputKind.Config"/>-writes into a resource mapping instead
	/// of a scalar value attribute.
	/// </summary>
	public int? MappingTypeId { get; set; }

	/// <summary>
	/// The child resource type for repeated metric captures.
	/// </summary>
	public int? ChildResourceTypeId { get; set; }

	/// <summary>
	/// The stable child identity string for repeated metric captures.
	/// </summary>
	[MaxLength(200)]
	public string? ChildPosition { get; set; }

	/// <summary>
	/// The optional attribute that also stores the child position on the child.
	/// </summary>
	public int? ChildPositionAttributeTypeId { get; set; }

	/// <summary>
	/// The event field for a event field; the value lands in the event's
	/// details under this name.
	/// </summary>
	[MaxLength(100)]
	public string? EventField { get; set; }

	/// <summary>
	/// The canonical unit holders must use. For an
	/// <see cref="FormOutputKind.Attribute"/> or
	/// <see cref="FormOutputKind.Metric"/> output this is also the unit of the
	/// attribute/metric type itself: Interface owns storage and validation, and when type and form
	/// units disagree the type's unit wins (prineVio <c>quality.md</c> goal 1).
	/// An ignorant holder (no implementation behind the form) still stores against this
	/// type — validation and lineage stay correct even though the unit is not enforced.
	/// Null where the field carries no storage unit.
	/// </summary>
	[MaxLength(50)]
	public string? CanonicalUnit { get; set; }

	/// <summary>
	/// True when the form supplies a field value by default. Last-write-wins of the
	/// "current chosen value" metric (see <see cref="FormOutputKind"/>) uses this flag: a
	/// non-Default answer records its chosen value unconditionally, a Default answer records
	/// within the configured lapse window. A metric whose name row has AUDIT = 1 writes
	/// every value regardless; set metric_types.AUDIT explicitly on that row to change the
	/// flag's policy effect.
	/// </summary>
	public bool IsDefault { get; set; }

	/// <summary>
	/// True when the holder cannot change this value — metadata that is not subject to
	/// last-write-wins and is always written to the resource.
	/// </summary>
	public bool IsReadOnly { get; set; }
}

/// <summary>Typed write request for core.SetResourceAttribute.</summary>
public sealed record FormAttributeWrite(
	int AttributeTypeId,
	[property: MaxLength(4000)] string? ValueString,
	int? ValueInt,
	decimal? ValueDecimal,
	bool? ValueBit,
	DateTime? ValueDateTimeUtc,
	bool IsDefault = false,
	bool IsReadOnly = false);

/// <summary>Typed write request for core.RecordResourceMetric.</summary>
public sealed record FormMetricWrite(
	int MetricTypeId,
	decimal Value,
	int? ChildResourceTypeId = null,
	[property: MaxLength(200)] string? ChildPosition = null,
	int? ChildPositionAttributeTypeId = null);

/// <summary>Typed write request for event creation (prineVio <c>core.RecordEvent</c>).</summary>
public sealed record FormEventWrite(
	int EventTypeId,
	[property: MaxLength(200)] string Title,
	[property: MaxLength(50)] string? Severity,
	Dictionary<string, object?>? Details);

/// <summary>Typed write request for core.SetResourceMapping.</summary>
public sealed record FormMappingWrite(int MappingTypeId, Guid RelatedResourceGuid);
