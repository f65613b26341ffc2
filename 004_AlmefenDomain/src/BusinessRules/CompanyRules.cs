/*
 * Checks a Company and throws on the first rule it breaks, changing nothing; most failures are
 * ArgumentExceptions whose message is just the field name. Because checks run in a fixed order, a
 * company with both a bad FiscalRegime and a bad NIN reports FiscalRegime.
 */
using System;
using System.Net.Mail;
using System.Reflection;
using System.Text.RegularExpressions;
using Almefen.Domain.Entities;

namespace Almefen.Domain.BusinessRules
{
    public static class CompanyRules
    {
        public static void Validate(Company company)
        {
            if (company == null) throw new ArgumentNullException("company");
            if (company.FiscalRegime != "Real" && company.FiscalRegime != "IFU") throw new ArgumentException("FiscalRegime");
            // Under IFU, tax must be disabled and the default rate exactly zero.
            if (company.FiscalRegime == "IFU" && (company.TaxEnabled || company.DefaultTaxRate != 0)) throw new ArgumentException("DefaultTaxRate");
            if (!string.IsNullOrWhiteSpace(company.NIN) && !Regex.IsMatch(company.NIN, "^[0-9]{18}$")) throw new ArgumentException("NIN");
            if (company.Id != 0 && company.Id != 1) throw new ArgumentException("CompanyId");
            if (string.IsNullOrWhiteSpace(company.LegalName) || company.LegalName.Trim().Length > 200) throw new ArgumentException("LegalName");
            // Every public string property of Company is capped at 2000 characters; null values
            // pass because the lifted comparison is false.
            foreach (PropertyInfo property in typeof(Company).GetProperties())
            {
                if (property.PropertyType == typeof(string) && ((string)property.GetValue(company))?.Length > 2000) throw new ArgumentException(property.Name);
            }
            if (!Regex.IsMatch(company.Currency ?? "", "^[A-Z]{3}$") || company.CurrencyDecimals < 0 || company.CurrencyDecimals > 6) throw new ArgumentException("Currency");
            if (company.DefaultTaxRate < 0 || company.DefaultTaxRate > 100) throw new ArgumentException("DefaultTaxRate");
            // An ArgumentException from encoding at RateDecimals is rethrown under the
            // DefaultTaxRate name.
            try { Almefen.Domain.ValueObjects.FixedPoint.EncodeExact(company.DefaultTaxRate, Almefen.Domain.ValueObjects.FixedPoint.RateDecimals); } catch (ArgumentException) { throw new ArgumentException("DefaultTaxRate"); }
            if (ActivityProfiles.Find(company.ActivityProfile) == null) throw new ArgumentException("ActivityProfile");
            // The parsed address must equal the input exactly, so forms such as a display name
            // with angle brackets are rejected.
            if (!string.IsNullOrWhiteSpace(company.Email)) { try { if (new MailAddress(company.Email).Address != company.Email) throw new FormatException(); } catch (FormatException) { throw new ArgumentException("Email"); } }
            if (!string.IsNullOrWhiteSpace(company.Website) && (!Uri.TryCreate(company.Website, UriKind.Absolute, out Uri website) || (website.Scheme != "https" && website.Scheme != "http"))) throw new ArgumentException("Website");
            // The result is discarded; the call throws its own exception for an unknown or null
            // id.
            TimeZoneInfo.FindSystemTimeZoneById(company.TimeZoneId);
            if (company.LogoPath != null && !Regex.IsMatch(company.LogoPath, "^Assets/logos/[a-f0-9]{32}\\.png$")) throw new ArgumentException("LogoPath");
        }
    }
}
