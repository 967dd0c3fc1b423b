/*
 * Gives the report mapping canvas its texts and node-type names as plain strings, each equal to
 * the name of the member that returns it, so Client.Net yields "Net".
 */
namespace IntegratedManagement.Client;

/// <summary>Texts and node types of the report mapping canvas; each returns its own name.</summary>
internal static class Client
{
    /// <summary>
    /// Since every value is its member's name, no two texts coincide, and renaming a member changes
    /// the string every caller shows or compares.
    /// </summary>
    internal static string AnExpressionFieldCanOnlyConnectToAnExpressionGroupField => nameof(AnExpressionFieldCanOnlyConnectToAnExpressionGroupField);
    internal static string Expression => nameof(Expression);
    internal static string ExpressionText => nameof(ExpressionText);
    internal static string Fit => nameof(Fit);
    internal static string IntegratedManagement => nameof(IntegratedManagement);
    internal static string LayoutFields => nameof(LayoutFields);
    internal static string MousewheelZoomsDragEmptySpacePansClickOneColumnThenDragAnotherOrClickDoneTwice => nameof(MousewheelZoomsDragEmptySpacePansClickOneColumnThenDragAnotherOrClickDoneTwice);
    internal static string Net => nameof(Net);
    internal static string NetText => nameof(NetText);
    internal static string Number => nameof(Number);
    internal static string NumberText => nameof(NumberText);
    /// <summary>
    /// OneHundred yields the word OneHundred, not a number.
    /// </summary>
    internal static string OneHundred => nameof(OneHundred);
    internal static string SourceFields => nameof(SourceFields);
    internal static string StoredFunction => nameof(StoredFunction);
    internal static string StoredFunctionText => nameof(StoredFunctionText);
    internal static string Text => nameof(Text);
    internal static string ThereAreNoDragAndDropFieldsToMap => nameof(ThereAreNoDragAndDropFieldsToMap);
}
