using Alvavan.Shared.Estate.Resources;

namespace Alvavan.Shared.Models;

/// <summary>An object that belongs to a server, so that SQL about it can be run there.</summary>
public interface IServerObject
{
    Server? GetServer();
}
