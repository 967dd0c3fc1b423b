/*
 * Holds one user's pay settings as read from JSON: the user id, a base salary and four subsidy
 * amounts. The amounts are decimal, so a value such as 0.10 keeps its exact base-ten form rather
 * than picking up binary rounding. The record only stores the amounts and does no totalling or
 * checks, so zero or negative values pass through unchanged.
 */
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

internal sealed record UserSalarySettings
{
    /// <summary>
    /// This is the only constructor, so deserialisation always goes through it, and any amount
    /// missing from the JSON becomes 0.
    /// </summary>
    [JsonConstructor]
    public UserSalarySettings(long UserId, decimal BaseSalary, decimal PositionSubsidy, decimal TransportSubsidy, decimal HighTemperatureSubsidy, decimal SocialSecuritySubsidy)
    {
        this.UserId = UserId;
        this.BaseSalary = BaseSalary;
        this.PositionSubsidy = PositionSubsidy;
        this.TransportSubsidy = TransportSubsidy;
        this.HighTemperatureSubsidy = HighTemperatureSubsidy;
        this.SocialSecuritySubsidy = SocialSecuritySubsidy;
    }

    public long UserId { get; init; }
    public decimal BaseSalary { get; init; }
    public decimal PositionSubsidy { get; init; }
    public decimal TransportSubsidy { get; init; }
    public decimal HighTemperatureSubsidy { get; init; }
    public decimal SocialSecuritySubsidy { get; init; }

    public void Deconstruct(out long UserId, out decimal BaseSalary, out decimal PositionSubsidy, out decimal TransportSubsidy, out decimal HighTemperatureSubsidy, out decimal SocialSecuritySubsidy)
    {
        UserId = this.UserId;
        BaseSalary = this.BaseSalary;
        PositionSubsidy = this.PositionSubsidy;
        TransportSubsidy = this.TransportSubsidy;
        HighTemperatureSubsidy = this.HighTemperatureSubsidy;
        SocialSecuritySubsidy = this.SocialSecuritySubsidy;
    }
}
