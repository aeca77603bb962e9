using Alvavan.Shared.Enums;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>What every estate resource has: a name, its children and the backend's id (-1 until known).</summary>
public abstract class ResourceBase : IResource
{
    public string Name { get; set; } = "";
    public abstract ResourceTypeEnum ResourceType { get; }
    public List<IResource>? ChildResources { get; set; } = new();
    public int ResourceId { get; private set; } = -1;

    public virtual string GetResourceName() => Name;

    public void SetResourceId(int id) => ResourceId = id;
}
