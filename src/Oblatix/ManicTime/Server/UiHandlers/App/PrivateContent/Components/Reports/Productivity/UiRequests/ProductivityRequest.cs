/*
 * Builds the productivity report. The signed-in user's ComputerUsage activities come clipped from
 * the reader. Each one is split at midnight into per-day parts, and active and away time are
 * summed for every day from From to To, so a day with no data still appears with zero totals.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

/// <summary>
/// The signed-in user's active and away computer time on each day from From to To.
/// </summary>
[UiRequest(UiRequestAccess.Reports)]
public record ProductivityRequest(DateOnly From, DateOnly To) : IRequest<ProductivityResponse>;

public record ProductivityResponse(ProductivityDay[] Days);

public record ProductivityDay(DateOnly Day, TimeSpan Active, TimeSpan Away);

/// <summary>
/// Fixes the shared reader to the ComputerUsage schema.
/// </summary>
public class ProductivityRequestSourceDataReader(ITimelineService timelineService, ChangeLogDatabase changeLog)
    : TimelineActivityReader(timelineService, changeLog, ChangeLogSchemas.ComputerUsage);

public class ProductivityRequestHandler(ProductivityRequestSourceDataReader reader, IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<ProductivityRequest, ProductivityResponse>
{
    public async Task<ProductivityResponse> HandleAsync(ProductivityRequest request, CancellationToken cancellationToken)
    {
        var activities = await reader.ReadAsync(authorizationTokenAccessor.Token.UserId, request.From, request.To, cancellationToken);
        // The parts are stored in an array once, because Total scans them twice for every day.
        var parts = activities.SelectMany(SplitByDay).ToArray();
        // Sums the parts that match both day and flag; a day with no matching parts gives
        // TimeSpan.Zero.
        TimeSpan Total(DateOnly day, bool isActive) => TimeSpan.FromTicks(parts.Where(p => p.Day == day && p.IsActive == isActive).Sum(p => p.Duration.Ticks));
        // The day count is To minus From plus one, so From day N and To day N+2 give 3 days. If To
        // is before From, Math.Max gives an empty Days array instead of a negative count, which
        // Enumerable.Range would reject.
        return new ProductivityResponse(Enumerable.Range(0, Math.Max(0, request.To.DayNumber - request.From.DayNumber + 1))
            .Select(i => request.From.AddDays(i)).Select(day => new ProductivityDay(day, Total(day, true), Total(day, false))).ToArray());
    }

    /// <summary>
    /// Each part runs from the current start to whichever comes first, the activity end or the next
    /// midnight, and the loop then moves to that midnight. Example: 22:00 to 02:00 the next day
    /// gives 2 h on each day. An activity ending exactly at midnight yields no empty part, and
    /// every part keeps the activity's isActive value.
    /// </summary>
    private static IEnumerable<(DateOnly Day, bool IsActive, TimeSpan Duration)> SplitByDay(SourceActivity activity)
    {
        for (var start = activity.Start; start < activity.End; start = start.Date.AddDays(1))
        {
            var end = activity.End < start.Date.AddDays(1) ? activity.End : start.Date.AddDays(1);
            yield return (DateOnly.FromDateTime(start), activity.Values.Get<bool>("isActive"), end - start);
        }
    }
}
