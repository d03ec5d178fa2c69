/*
 * Registers the category and productivity report source-data readers in the Autofac container as
 * single instances, so every resolution shares one reader of each type; returns the builder for
 * chaining.
 */
using Autofac;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

namespace Oblatix.ManicTime.Server.UiHandlers;

public static class UiHandlerConfigurationExtensions
{
    public static ContainerBuilder RegisterUiHandlers(this ContainerBuilder builder)
    {
        builder.RegisterType<CategoriesRequestSourceDataReader>().SingleInstance();
        builder.RegisterType<ProductivityRequestSourceDataReader>().SingleInstance();
        return builder;
    }
}
