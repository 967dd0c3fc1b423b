/*
 * Classifies archive form fields by comparing category, key, source and label against fixed values
 * from baa.dvb. IsCustomer ignores the category. IsAccountant, and the label fallback of
 * IsDeadline, hold only when IsFinance accepts the category. Each check tests key and source first
 * and falls back to the trimmed label. NumberSource and TypeSource map a category to a value, and
 * return baa.dvb.fH() for any category they don't list.
 */
using System.Linq;

namespace IntegratedManagement.Shared;

public static partial class ArchiveFormRules
{
    public static bool IsFinance(string category) =>
        category == baa.dvb.fB() || category == baa.dvb.fb() || category == baa.dvb.fC();

    public static bool IsCustomer(string key, string source, string label)
    {
        // Matches when either the key or the source equals one of the listed values, and a match
        // skips the label check.
        var 层级 = new[] { key, source }.Any(value =>
            value == baa.dvb.ex() ||
            value == baa.dvb.cW() ||
            value == baa.dvb.ajV() ||
            value == baa.dvb.aNF() ||
            value == baa.dvb.aNf() ||
            value == baa.dvb.aNG());
        if (层级)
            return true;

        // Only the label is trimmed, so padding around it still matches; key and source must match
        // exactly.
        var name = label.Trim();
        return name == baa.dvb.fc() || name == baa.dvb.cw() || name == baa.dvb.ew() || name == baa.dvb.fD() || name == baa.dvb.fd();
    }

    public static bool IsAccountant(string category,
        string key,
        string source,
        string label)
    {
        if (!IsFinance(category))
            return false;

        var 层级 = new[] { key, source }.Any(value =>
            value == baa.dvb.aNg() ||
            value == baa.dvb.aNH() ||
            value == baa.dvb.aNh() ||
            value == baa.dvb.aNI() ||
            value == baa.dvb.aNi() ||
            value == baa.dvb.FP());
        if (层级)
            return true;

        var name = label.Trim();
        return name == baa.dvb.fE() || name == baa.dvb.fe();
    }

    public static bool IsDeadline(
        string category,
        string key,
        string source,
        string label)
    {
        // The aNJ value counts only for finance categories, while ajR matches for any category.
        var 层级 = new[] { key, source }.Any(value =>
            value == baa.dvb.ajR() ||
            (IsFinance(category) &&
                value == baa.dvb.aNJ()));
        if (层级)
            return true;

        // Non-finance categories stop here, so their labels are never compared.
        if (!IsFinance(category))
            return false;

        var name = label.Trim();
        return name == baa.dvb.fF() ||
            name == baa.dvb.ff() ||
            name == baa.dvb.fG();
    }

    /// <summary>
    /// The Fx and Fy categories both map to FI.
    /// </summary>
    public static string NumberSource(string category) =>
        category switch
        {
            var value when value == baa.dvb.Fx() => baa.dvb.FI(),
            var value when value == baa.dvb.FY() => baa.dvb.Fh(),
            var value when value == baa.dvb.Fy() => baa.dvb.FI(),
            var value when value == baa.dvb.Fz() => baa.dvb.fg(),
            _ => baa.dvb.fH()
        };

    /// <summary>
    /// The three categories that IsFinance accepts all map to fh here.
    /// </summary>
    public static string TypeSource(string category) =>
        category switch
        {
            var value when value == baa.dvb.Fx() => baa.dvb.Fe(),
            var value when value == baa.dvb.FY() => baa.dvb.FE(),
            var value when value == baa.dvb.Fy() => baa.dvb.Fd(),
            var value when value == baa.dvb.fB() ||
                value == baa.dvb.fb() ||
                value == baa.dvb.fC() => baa.dvb.fh(),
            _ => baa.dvb.fH()
        };
}
