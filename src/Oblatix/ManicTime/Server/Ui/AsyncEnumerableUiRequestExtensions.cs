/*
 * Writes each item of an async sequence to a stream as newline-delimited JSON, one compact JSON
 * document per line. The stream is flushed after every item, so a reader sees each line as soon as
 * it is produced.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
	private static readonly byte[] NewLine = "\n"u8.ToArray();

	public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream,
		CancellationToken cancellationToken = default)
	{
		await foreach (var item in items.WithCancellation(cancellationToken))
		{
			await JsonSerializer.SerializeAsync(stream, item, UiRequestJsonOptions.DefaultNotIndented);
			await stream.WriteAsync(NewLine, cancellationToken);
			await stream.FlushAsync(cancellationToken);
		}
	}
}
