namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// An activity the target already has is skipped.
    /// </summary>
    Ignore
}
