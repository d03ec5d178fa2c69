/*
 * Holds one shared JSON output formatter built from the UI request serializer options; the
 * controller adds it to its object results.
 */
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiRequestJsonOutputFormatter
{
    public static readonly SystemTextJsonOutputFormatter Default = new(UiRequestJsonOptions.Default);
}
