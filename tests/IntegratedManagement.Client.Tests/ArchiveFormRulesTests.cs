/*
 * Unit tests that pin down how ArchiveFormRules classifies archive categories and form fields.
 * Each fact passes values from baa.dvb, or the plain string "other-category", and asserts the
 * answer, so a change to either the rules or those values fails here.
 */
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client.Tests;

public class ArchiveFormRulesTests
{
    /// <summary>
    /// IsFinance accepts this value, so the matcher tests below use it as a finance category.
    /// </summary>
    private static readonly string Finance = baa.dvb.fB();
    /// <summary>
    /// IsFinance rejects this category, so it drives the negative paths and the shared fallback of
    /// the two sources.
    /// </summary>
    private const string Other = "other-category";

    [Fact]
    public void IsFinance_knows_the_three_finance_categories()
    {
        Assert.True(ArchiveFormRules.IsFinance(baa.dvb.fB()));
        Assert.True(ArchiveFormRules.IsFinance(baa.dvb.fb()));
        Assert.True(ArchiveFormRules.IsFinance(baa.dvb.fC()));
        Assert.False(ArchiveFormRules.IsFinance(Other));
    }

    [Fact]
    public void IsCustomer_matches_key_or_source_first_and_then_the_trimmed_label()
    {
        // Each of the first three calls passes through a different argument: the key alone, the
        // source alone, then the label, which still matches with spaces around it.
        Assert.True(ArchiveFormRules.IsCustomer(baa.dvb.ex(), "", "unrelated"));
        Assert.True(ArchiveFormRules.IsCustomer("", baa.dvb.aNG(), "unrelated"));
        Assert.True(ArchiveFormRules.IsCustomer("", "", "  " + baa.dvb.fc() + " "));
        Assert.False(ArchiveFormRules.IsCustomer("", "", "unrelated"));
    }

    [Fact]
    public void IsAccountant_counts_only_in_finance_categories()
    {
        Assert.True(ArchiveFormRules.IsAccountant(Finance, baa.dvb.aNg(), "", ""));
        Assert.True(ArchiveFormRules.IsAccountant(Finance, "", "", baa.dvb.fe()));
        // These arguments pass under Finance but fail here, so the category gates the match.
        Assert.False(ArchiveFormRules.IsAccountant(Other, baa.dvb.aNg(), "", baa.dvb.fe()));
    }

    [Fact]
    public void IsDeadline_takes_the_second_key_and_the_labels_only_in_finance()
    {
        // Outside finance, only the ajR key counts; the aNJ key and the fF label do not.
        Assert.True(ArchiveFormRules.IsDeadline(Other, baa.dvb.ajR(), "", ""));
        Assert.False(ArchiveFormRules.IsDeadline(Other, baa.dvb.aNJ(), "", baa.dvb.fF()));
        Assert.True(ArchiveFormRules.IsDeadline(Finance, "", baa.dvb.aNJ(), ""));
        Assert.True(ArchiveFormRules.IsDeadline(Finance, "", "", baa.dvb.fG()));
    }

    [Fact]
    public void Sources_share_a_number_source_but_not_a_type_source_and_fall_back_alike()
    {
        // Fx and Fy share a NumberSource but not a TypeSource, and Other falls back to one value
        // for both.
        Assert.Equal(ArchiveFormRules.NumberSource(baa.dvb.Fx()), ArchiveFormRules.NumberSource(baa.dvb.Fy()));
        Assert.NotEqual(ArchiveFormRules.TypeSource(baa.dvb.Fx()), ArchiveFormRules.TypeSource(baa.dvb.Fy()));
        Assert.Equal(baa.dvb.fh(), ArchiveFormRules.TypeSource(baa.dvb.fC()));
        Assert.Equal(ArchiveFormRules.NumberSource(Other), ArchiveFormRules.TypeSource(Other));
    }
}
