/*
 * Immutable record of one customer's detail, with optional fields defaulting to zero, empty or
 * false, plus two settable neighbour ids.
 */
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

/// <summary>
/// Only the first fifteen parameters are required; any later one left out takes its default, so
/// every permission flag such as CanDeleteCustomer reads false unless set.
/// </summary>
internal sealed record CustomerDetail(
    long Id, string Name, string Contact, string ContactName, string Level, string TaxLevel,
    string Address, string Source, string WechatQq, string LegalPerson, string CreditCode,
    string ManagerName, string AgentCompanyName, string CreatedAt, int Status,
    long IndustryId = 0, string Email = "", string RegistrationStatus = "",
    string LastContactAt = "", string IndustryName = "",
    string BusinessLicenseUrl = "", string IdCardFrontUrl = "", string IdCardBackUrl = "",
    string RegisteredCapital = "", string EstablishmentDate = "",
    bool IsAddressHosted = false,
    string TaxBureauPassword = "",
    bool CanEditBasicInfo = false,
    long ManagerId = 0, long AgentUserId = 0, long ServiceAccountantId = 0,
    bool CanEditManagerAssignment = false,
    bool CanEditAgentAssignment = false,
    bool CanEditServiceAccountantAssignment = false,
    string ContactBirthday = "",
    bool SalesFixedCommissionEnabled = false,
    bool CanToggleSalesFixedCommission = false,
    string CompanyStatusSyncedAt = "",
    bool CanDeleteCustomer = false)
{
    /// <summary>The neighbouring customers' ids that GetCustomerAsync reads beside the data; 0 is none.</summary>
    public long nextCustomerId { get; set; }

    /// <summary>
    /// Both neighbour ids live outside the constructor, so they are assigned after creation; being
    /// record members, they still count in record equality and with-copies.
    /// </summary>
    public long previousCustomerId { get; set; }
}
