/*
 * An IFeatureService that reports every feature as disabled, whatever is asked.
 */
using Almefen.Application.Contracts;
using Almefen.Domain.Enums;

namespace Almefen.Licensing.Entitlements
{
    public sealed class InactiveFeatureService : IFeatureService
    {
        public bool IsEnabled(Feature feature) => false;
    }
}
