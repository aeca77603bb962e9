using Alvavan.Shared.Enums;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>A comparison configuration file: the root resource that comparison results are mapped under.</summary>
public class AdcFile : ResourceBase
{
    public AdcFile(string path)
    {
        Name = path;
    }

    public override ResourceTypeEnum ResourceType => ResourceTypeEnum.ConfigFile;
}
