/*
 * Defines asynchronous storage for named string secrets.
 */
using System.Security.Cryptography;

namespace RaldaTra.Core;

public interface ISecretStore
{
    Task SetAsync(string name, string value, CancellationToken cancellationToken = default);
    Task<string?> GetAsync(string name, CancellationToken cancellationToken = default);
}
