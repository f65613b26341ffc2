/*
 * Declares an empty static class in the security namespace.
 */
using System.Data.SQLite;
using Almefen.Application.DTO;
using Almefen.Application.Permissions;
using Almefen.Domain.Entities;

namespace Almefen.Infrastructure.Security
{
    public static class RepositoryPolicy
    {
    }
}
