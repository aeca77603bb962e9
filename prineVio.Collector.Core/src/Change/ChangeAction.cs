namespace prineVio.Collector.Core.Change;

/// <summary>
/// The protocol-level action of a change event.
/// <para>
/// <see cref="Occurred"/> is reserved for events such as login/exec that do not create, alter or delete anything.
/// </para>
/// </summary>
public enum ChangeAction
{
    /// <summary>
    /// Created, Altered and Deleted describe object changes; Occurred covers the rest.
    /// </summary>
    Created,
    Altered,
    Deleted,
    Occurred
}
