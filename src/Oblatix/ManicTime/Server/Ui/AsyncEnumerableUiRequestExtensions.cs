/*
 * Writes each item of an async sequence as one compact JSON value followed by a newline, flushing
 * after every item so a client reading newline-delimited JSON gets each result as soon as it is
 * produced. The controller invokes it through reflection when a request result is an async
 * sequence.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class AsyncEnumerableUiRequestExtensions
    {
        private static readonly byte[] NewLine = "\n"u8.ToArray();

        public static async Task WriteToNdJsonStreamAsync<T>(
            this IAsyncEnumerable<T> items,
            Stream stream,
            CancellationToken cancellationToken = default)
        {
            await foreach (var it in items.WithCancellation(cancellationToken))
            {
                // The value is serialized as the declared type T, not its runtime type, so members
                // found only on derived types are not written.
                await JsonSerializer.SerializeAsync(stream, it, typeof(T), UiRequestJsonOptions.DefaultNotIndented);
                await stream.WriteAsync(NewLine, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}
