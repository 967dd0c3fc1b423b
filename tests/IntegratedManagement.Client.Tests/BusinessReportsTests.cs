/*
 * Checks the defaults BusinessReportDefaults builds for business reports: the field list each
 * report category gets, and the source groups that a set of ticket options makes available. Both
 * tests only compare computed results, with no server involved.
 */
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client.Tests;

public class BusinessReportsTests
{
    [Fact]
    public void Fields_add_the_category_fields_in_core_key_order()
    {
        // An unknown code gets only the 9 common fields. The counts 9, 10 and 11 show that MyWork
        // adds one field and Transfer adds two.
        var common = BusinessReportDefaults.Fields("any");
        var myWork = BusinessReportDefaults.Fields(ReportCategoryCodes.MyWork);
        var transfer = BusinessReportDefaults.Fields(ReportCategoryCodes.Transfer);

        Assert.Equal(9, common.Count);
        Assert.Equal(10, myWork.Count);
        Assert.Equal(11, transfer.Count);
        // Transfer's keys must equal CoreKeys in order, so CoreKeys holds exactly those 11 keys.
        Assert.Equal(BusinessReportDefaults.CoreKeys, transfer.Select(field => field.Key));
        Assert.All(transfer, field => Assert.True(field.ShowInList));
        Assert.True(transfer[0].Required);
        Assert.False(transfer[3].Required);
    }

    [Fact]
    public void AvailableSources_adds_the_groups_a_ticket_names_and_skips_an_ambiguous_subject()
    {
        // An empty ticket list gives the 16-source baseline. A ticket whose type or subject names
        // a group adds that group, but a subject containing both type names adds nothing.
        var always = BusinessReportDefaults.AvailableSources([]);
        var channels = BusinessReportDefaults.AvailableSources([new ReportTicketOption(1, ReportTicketTypeNames.Channels, "", null)]);
        var bySubject = BusinessReportDefaults.AvailableSources([new ReportTicketOption(2, "plain", ReportTicketTypeNames.Vpn, null)]);
        var ambiguous = BusinessReportDefaults.AvailableSources([new ReportTicketOption(3, "plain", ReportTicketTypeNames.Channels + ReportTicketTypeNames.Vpn, null)]);

        Assert.Equal(16, always.Count);
        Assert.Contains("transfer-target", channels);
        Assert.Contains("month-report", bySubject);
        Assert.True(ambiguous.SetEquals(always));
    }
}
