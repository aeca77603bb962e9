using Alvavan.Shared.Enums;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>A node of the estate's resource tree that check results are mapped to.</summary>
public interface IResource
{
    string Name { get; }
    ResourceTypeEnum ResourceType { get; }
    List<IResource>? ChildResources { get; set; }
    string GetResourceName();
    void SetResourceId(int id);
}
