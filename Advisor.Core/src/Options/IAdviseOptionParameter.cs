/*
 * Describes an advisor option by its description and its profile-setting key.
 */
namespace Advisor.Core.Options;

public interface IAdviseOptionParameter
{
    string Desc { get; }
    string ProfileSetting { get; }
}
