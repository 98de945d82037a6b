/*
 * Response body holding a single screenshot location string.
 */
#pragma warning disable CS8618

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
	public string Location { get; set; }
}
