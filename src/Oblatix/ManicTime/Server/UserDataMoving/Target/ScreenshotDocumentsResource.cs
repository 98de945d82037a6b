/*
 * Carries the user, environment, screenshot time and sequence that identify a screenshot's
 * documents, and Create fills every property in one call.
 */
using System;

#pragma warning disable CS8618

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
	public string OpenIdConnectUserId { get; set; }

	public string EnvironmentId { get; set; }

	public DateTimeOffset ScreenshotTime { get; set; }

	public long Sequence { get; set; }

	public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string environmentId,
		DateTimeOffset screenshotTime, long sequence)
	{
		return new()
		{
			OpenIdConnectUserId = openIdConnectUserId,
			EnvironmentId = environmentId,
			ScreenshotTime = screenshotTime,
			Sequence = sequence
		};
	}
}
