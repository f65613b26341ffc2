/*
 * Maps a license state to feature access and limits. Pro, Grace and ProLifetime count as Pro and
 * unlock every defined Feature, 5 active users and unlimited warehouses; every other state gets no
 * features and one of each.
 */
using System;
using Almefen.Application.Contracts;
using Almefen.Domain.Enums;

namespace Almefen.Licensing.Entitlements
{
    public enum LicenseState
    {
        Free,
        Pro,
        Grace,
        Expired,
        Invalid,
        NotYetValid,
        ProLifetime
    }

    public sealed class LicenseEntitlements : IFeatureService
    {
        readonly LicenseState state;

        public LicenseEntitlements(LicenseState state = LicenseState.Free)
        {
            this.state = state;
        }

        public LicenseState State => state;
        bool IsPro => state == LicenseState.ProLifetime || state == LicenseState.Pro || state == LicenseState.Grace;

        /// <summary>
        /// Enum.IsDefined rejects integers cast to Feature that match no member, so even a Pro
        /// license returns false for them.
        /// </summary>
        public bool IsEnabled(Feature feature) => IsPro && Enum.IsDefined(typeof(Feature), feature);

        public bool CanInvoice => true;
        public bool CanRecoverData => true;
        public int MaximumActiveUsers => IsPro ? 5 : 1;
        public int MaximumWarehouses => IsPro ? int.MaxValue : 1;
    }
}
