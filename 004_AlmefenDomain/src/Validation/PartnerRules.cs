/*
 * Checks a TradingPartner before use and reports the first broken rule as an ArgumentException
 * whose message is a fixed code. Text limits, the email form and the credit limit's precision are
 * all checked, and the credit limit is checked against the currencyDecimals the caller gives.
 */
using System;
using System.Net.Mail;
using Almefen.Domain.Entities;
using Almefen.Domain.ValueObjects;

namespace Almefen.Domain.Validation;

public static class PartnerRules
{
    public static void Validate(TradingPartner value, int currencyDecimals)
    {
        // The Kind check uses Enum.IsDefined, so a cast integer that names no PartnerKind member
        // is rejected.
        if (value == null || !Enum.IsDefined(typeof(PartnerKind), value.Kind) || value.Id < 0 || value.Revision < 0) throw new ArgumentException("PartnerInvalid");
        // Code and Name are measured after trimming, but the other texts are measured as given, so
        // their surrounding spaces count.
        if (string.IsNullOrWhiteSpace(value.Code) || value.Code.Trim().Length > 64) throw new ArgumentException("PartnerCodeInvalid");
        if (string.IsNullOrWhiteSpace(value.Name) || value.Name.Trim().Length > 256) throw new ArgumentException("PartnerNameInvalid");
        foreach (string property in new[] { "Phone", "SecondaryPhone", "Wilaya", "Commune", "RC", "NIF", "NIS", "AI" })
        {
            // Each listed name must stay a public string property of TradingPartner. If one is
            // renamed, GetProperty returns null and the GetValue call throws, not the
            // ArgumentException.
            string text = (string)typeof(TradingPartner).GetProperty(property).GetValue(value);
            if (text != null && text.Length > 128) throw new ArgumentException("PartnerTextInvalid");
        }
        if (value.Address != null && value.Address.Length > 2000) throw new ArgumentException("PartnerTextInvalid");
        if (value.Notes != null && value.Notes.Length > 4000) throw new ArgumentException("PartnerTextInvalid");
        if (value.Email != null && value.Email.Length > 256) throw new ArgumentException("PartnerTextInvalid");
        if (!String.IsNullOrWhiteSpace(value.Email))
        {
            try
            {
                MailAddress mail = new MailAddress(value.Email.Trim());
                if (!String.Equals(mail.Address, value.Email.Trim(), StringComparison.Ordinal)) throw new FormatException();
            }
            catch (FormatException) { throw new ArgumentException("PartnerEmailInvalid"); }
        }
        if (value.CreditLimit < 0m) throw new ArgumentException("PartnerCreditInvalid");
        // A currencyDecimals outside 0 to 6 raises ArgumentOutOfRangeException, which is an
        // ArgumentException, so it is reported as PartnerCreditInvalid too.
        try { FixedPoint.EncodeExact(value.CreditLimit, currencyDecimals); }
        catch (Exception error) when (error is ArgumentException || error is OverflowException) { throw new ArgumentException("PartnerCreditInvalid"); }
        // The limits are inclusive, so 0 and 3650 days pass.
        if (value.PaymentTermDays < 0 || value.PaymentTermDays > 3650) throw new ArgumentException("PartnerTermInvalid");
    }
}
