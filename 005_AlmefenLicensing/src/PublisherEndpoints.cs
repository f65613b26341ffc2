/*
 * Publisher addresses. LicensingApi ends in a slash, so relative request paths land beneath it.
 */
using System;

namespace Almefen.Licensing
{
    public static class PublisherEndpoints
    {
        public static Uri Website { get; } = new Uri("https://almefen.example/", UriKind.Absolute);
        public static Uri AdministrationLogin { get; } = new Uri(Website, "adm/login");
        public static Uri LicensingApi { get; } = new Uri(Website, "api/v1/licensing/");
    }
}
