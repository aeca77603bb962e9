/*
 * Reports version, build date, environment and commit SHA as plain strings.
 */
namespace prineVio.Core.Interfaces;

public interface IVersionService
{
    string GetVersion();
    string GetBuildDate();
    string GetEnvironment();
    string GetCommitSha();
}
