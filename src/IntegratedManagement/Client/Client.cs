/*
 * Defines three data records for the client: a role's permission scopes, a page of position items
 * with optional pagination, and the fields sent to create a customer. Each record receives its
 * values through one constructor whose parameters mirror the property names, and a matching
 * Deconstruct returns them in the same order, so `var (a, b) = x` works. Init-only setters let
 * `with` expressions copy a record while changing chosen properties; the copy is shallow, so lists
 * and dictionaries stay shared. Generated value equality compares list and dictionary properties
 * by reference, not by contents.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// The constructor stores the caller's list and dictionary directly without copying, so later
/// changes to those collections show through this record.
/// </summary>
internal sealed record RolePermissions
{
    public string UserScope { get; init; }

    public string DataScope { get; init; }

    public List<long> MenuPermissions { get; init; }

    /// <summary>
    /// Dictionary lookups with the indexer throw for a missing key, so callers reading a level for
    /// an arbitrary key may prefer TryGetValue.
    /// </summary>
    public Dictionary<string, List<string>> MenuPermissionLevels { get; init; }

    public RolePermissions(string UserScope, string DataScope, List<long> MenuPermissions, Dictionary<string, List<string>> MenuPermissionLevels)
    {
        this.UserScope = UserScope;
        this.DataScope = DataScope;
        this.MenuPermissions = MenuPermissions;
        this.MenuPermissionLevels = MenuPermissionLevels;
    }

    /// <summary>
    /// The out parameters follow the constructor's order; reordering one without the other silently
    /// swaps same-typed values such as UserScope and DataScope.
    /// </summary>
    public void Deconstruct(out string UserScope, out string DataScope, out List<long> MenuPermissions, out Dictionary<string, List<string>> MenuPermissionLevels)
    {
        UserScope = this.UserScope;
        DataScope = this.DataScope;
        MenuPermissions = this.MenuPermissions;
        MenuPermissionLevels = this.MenuPermissionLevels;
    }
}

internal sealed record PositionListResponse
{
    public List<PositionItem> Data { get; init; }

    /// <summary>
    /// Null when the response carries no paging information; Data is still set in that case.
    /// </summary>
    public CustomerPagination? Pagination { get; init; }

    public PositionListResponse(List<PositionItem> Data, CustomerPagination? Pagination)
    {
        this.Data = Data;
        this.Pagination = Pagination;
    }

    /// <summary>
    /// Chains to the main constructor with a fresh empty list, so an instance built this way can be
    /// iterated without a null check on Data.
    /// </summary>
    public PositionListResponse()
        : this(new List<PositionItem>(), null) { }

    public void Deconstruct(out List<PositionItem> Data, out CustomerPagination? Pagination)
    {
        Data = this.Data;
        Pagination = this.Pagination;
    }
}

internal sealed record CustomerCreateRequest
{
    public string Name { get; init; }

    public string Contact { get; init; }

    public string ContactName { get; init; }

    public string Level { get; init; }

    public string TaxLevel { get; init; }

    public string? Address { get; init; }

    public string? Source { get; init; }

    public string? LegalPerson { get; init; }

    public string? CreditCode { get; init; }

    public string? WechatQq { get; init; }

    public long? IndustryId { get; init; }

    public string? Email { get; init; }

    public string? RegistrationStatus { get; init; }

    public string? RegisteredCapital { get; init; }

    /// <summary>
    /// EstablishmentDate and ContactBirthday are plain strings, and nothing here parses or checks
    /// them.
    /// </summary>
    public string? EstablishmentDate { get; init; }

    /// <summary>
    /// Status is a non-nullable int, so it always has a value; through the constructor it defaults
    /// to 1.
    /// </summary>
    public int Status { get; init; }

    public bool IsAddressHosted { get; init; }

    public string? TaxBureauPassword { get; init; }

    public long? ManagerId { get; init; }

    public long? AgentUserId { get; init; }

    public long? ServiceAccountantId { get; init; }

    public string? ContactBirthday { get; init; }

    /// <summary>
    /// Only the first five parameters are required. For example, new CustomerCreateRequest("n",
    /// "c", "cn", "l", "t") yields Status 1, IsAddressHosted false and null for every other
    /// optional field.
    /// </summary>
    public CustomerCreateRequest(string Name, string Contact, string ContactName, string Level, string TaxLevel, string? Address = null, string? Source = null, string? LegalPerson = null, string? CreditCode = null, string? WechatQq = null, long? IndustryId = null, string? Email = null, string? RegistrationStatus = null, string? RegisteredCapital = null, string? EstablishmentDate = null, int Status = 1, bool IsAddressHosted = false, string? TaxBureauPassword = null, long? ManagerId = null, long? AgentUserId = null, long? ServiceAccountantId = null, string? ContactBirthday = null)
    {
        this.Name = Name;
        this.Contact = Contact;
        this.ContactName = ContactName;
        this.Level = Level;
        this.TaxLevel = TaxLevel;
        this.Address = Address;
        this.Source = Source;
        this.LegalPerson = LegalPerson;
        this.CreditCode = CreditCode;
        this.WechatQq = WechatQq;
        this.IndustryId = IndustryId;
        this.Email = Email;
        this.RegistrationStatus = RegistrationStatus;
        this.RegisteredCapital = RegisteredCapital;
        this.EstablishmentDate = EstablishmentDate;
        this.Status = Status;
        this.IsAddressHosted = IsAddressHosted;
        this.TaxBureauPassword = TaxBureauPassword;
        this.ManagerId = ManagerId;
        this.AgentUserId = AgentUserId;
        this.ServiceAccountantId = ServiceAccountantId;
        this.ContactBirthday = ContactBirthday;
    }

    /// <summary>
    /// Returns all 22 values in constructor order; adding a property means updating both members
    /// and every positional deconstruction site.
    /// </summary>
    public void Deconstruct(out string Name, out string Contact, out string ContactName, out string Level, out string TaxLevel, out string? Address, out string? Source, out string? LegalPerson, out string? CreditCode, out string? WechatQq, out long? IndustryId, out string? Email, out string? RegistrationStatus, out string? RegisteredCapital, out string? EstablishmentDate, out int Status, out bool IsAddressHosted, out string? TaxBureauPassword, out long? ManagerId, out long? AgentUserId, out long? ServiceAccountantId, out string? ContactBirthday)
    {
        Name = this.Name;
        Contact = this.Contact;
        ContactName = this.ContactName;
        Level = this.Level;
        TaxLevel = this.TaxLevel;
        Address = this.Address;
        Source = this.Source;
        LegalPerson = this.LegalPerson;
        CreditCode = this.CreditCode;
        WechatQq = this.WechatQq;
        IndustryId = this.IndustryId;
        Email = this.Email;
        RegistrationStatus = this.RegistrationStatus;
        RegisteredCapital = this.RegisteredCapital;
        EstablishmentDate = this.EstablishmentDate;
        Status = this.Status;
        IsAddressHosted = this.IsAddressHosted;
        TaxBureauPassword = this.TaxBureauPassword;
        ManagerId = this.ManagerId;
        AgentUserId = this.AgentUserId;
        ServiceAccountantId = this.ServiceAccountantId;
        ContactBirthday = this.ContactBirthday;
    }
}
