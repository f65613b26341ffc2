/*
 * A fixed, in-memory catalog of activity profiles. Each profile is a code plus an ordered list of
 * extra product attributes, and each attribute has a code, a French display label and a data type.
 * ActivityProfiles.All is built once when the type is initialised and exposed read-only. Find
 * searches it in declaration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almefen.Domain.Enums;

namespace Almefen.Domain.BusinessRules;

public sealed class ProfileAttribute
{
    public string Code { get; }
    public string Name { get; }
    public AttributeDataType Type { get; }
    /// <summary>
    /// When no type is passed, the attribute defaults to Text. In All, only the dated attributes
    /// (manufactured, expires) and warranty pass a different type.
    /// </summary>
    public ProfileAttribute(string code, string name, AttributeDataType type = AttributeDataType.Text) => (Code, Name, Type) = (code, name, type);
}

public sealed class ActivityProfile
{
    public string Code { get; }
    public IReadOnlyList<ProfileAttribute> Attributes { get; }
    /// <summary>
    /// Because of params, a profile declared with no attributes, such as "general", gets an empty
    /// array rather than null. Array.AsReadOnly wraps that array without copying it.
    /// </summary>
    public ActivityProfile(string code, params ProfileAttribute[] attributes) { Code = code; Attributes = Array.AsReadOnly(attributes); }
}

public static class ActivityProfiles
{
    /// <summary>
    /// Uses ordinal, case-sensitive string equality, so "Auto" does not match "auto". An unknown
    /// code or a null code returns null, and callers must handle that.
    /// </summary>
    public static ActivityProfile Find(string code) => All.FirstOrDefault(profile => profile.Code == code);
    /// <summary>
    /// Several attribute codes appear in more than one profile (brand, serial, lot, expires), and
    /// each repeat uses the same label and type.
    /// </summary>
    public static IReadOnlyList<ActivityProfile> All { get; } = Array.AsReadOnly(new[]
    {
        new ActivityProfile("general"),
        new ActivityProfile("wholesale"),
        new ActivityProfile("auto", new ProfileAttribute("brand", "Marque"), new ProfileAttribute("vehicle_model", "Modèle véhicule"), new ProfileAttribute("engine", "Motorisation"), new ProfileAttribute("oem", "Référence OEM")),
        new ActivityProfile("computing", new ProfileAttribute("brand", "Marque"), new ProfileAttribute("model", "Modèle"), new ProfileAttribute("serial", "Numéro de série")),
        new ActivityProfile("phones", new ProfileAttribute("brand", "Marque"), new ProfileAttribute("model", "Modèle"), new ProfileAttribute("imei", "IMEI")),
        new ActivityProfile("clothing", new ProfileAttribute("size", "Taille"), new ProfileAttribute("color", "Couleur"), new ProfileAttribute("collection", "Collection")),
        new ActivityProfile("food", new ProfileAttribute("lot", "Lot"), new ProfileAttribute("manufactured", "Date fabrication", AttributeDataType.Date), new ProfileAttribute("expires", "Date expiration", AttributeDataType.Date)),
        new ActivityProfile("cosmetics", new ProfileAttribute("brand", "Marque"), new ProfileAttribute("lot", "Lot"), new ProfileAttribute("expires", "Date expiration", AttributeDataType.Date)),
        new ActivityProfile("appliances", new ProfileAttribute("serial", "Numéro de série"), new ProfileAttribute("warranty", "Garantie (mois)", AttributeDataType.Number)),
        new ActivityProfile("hardware", new ProfileAttribute("material", "Matière"), new ProfileAttribute("dimensions", "Dimensions")),
        new ActivityProfile("other")
    });
}
