namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a request type that the UI may send to ui-api/requests/{type name}.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}

public enum UiRequestAccess
{
    /// <summary>
    /// Anyone, signed in or not.
    /// </summary>
    None,

    /// <summary>
    /// Needs UiAccess.
    /// </summary>
    Ui,

    /// <summary>
    /// Needs UiAccess and UiReportsAccess.
    /// </summary>
    Reports
}
