namespace Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;

/// <summary>
/// The schemas of the timelines that clients publish, under the names the client setup writes.
/// </summary>
public static class ChangeLogSchemas
{
    public static readonly ChangeLogSchema Application = new(new ChangeLogSchemaType("ManicTime/Applications"));
    public static readonly ChangeLogSchema Document = new(new ChangeLogSchemaType("ManicTime/Documents"));
    public static readonly ChangeLogSchema ComputerUsage = new(new ChangeLogSchemaType("ManicTime/ComputerUsage"));
    public static readonly ChangeLogSchema Tag = new(new ChangeLogSchemaType("ManicTime/Tags"));
}

public record ChangeLogSchema(ChangeLogSchemaType Type);

public record ChangeLogSchemaType(string Name);
