using System.Linq;

namespace IntegratedManagement.Shared;

/// <summary>
/// The finance fields the archive editor fills or offers itself (how the service is handled, the
/// insured people, the service start) and the sources two ledger categories take the record name and
/// number from. Their keys are not known: each is its own name. As in the other rules, a key or
/// source match decides, and the trimmed label is checked only when neither matches.
/// </summary>
public static partial class ArchiveFormRules
{
    public const string Name = nameof(Name);
    public const string MedicalInsuranceAccount = nameof(MedicalInsuranceAccount);
    public const string MedicalInsuranceNumber = nameof(MedicalInsuranceNumber);
    public const string Handling = nameof(Handling);
    public const string InsuredPeople = nameof(InsuredPeople);
    public const string ServiceStart = nameof(ServiceStart);

    public static bool IsHandling(string key, string source, string label) => Matches(Handling, key, source, label);

    public static bool IsInsuredPeople(string key, string source, string label) => Matches(InsuredPeople, key, source, label);

    public static bool IsServiceStart(string key, string source, string label) => Matches(ServiceStart, key, source, label);

    private static bool Matches(string field, string key, string source, string label) =>
        new[] { key, source }.Any(value => value == field) || label?.Trim() == field;
}
