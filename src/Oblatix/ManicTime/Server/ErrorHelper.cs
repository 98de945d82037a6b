/*
 * Builds the text of an error on a timeline. It looks up the timeline and then its owner, and puts
 * the key, the owner's display name, the device name and the schema type name before the exception
 * text. If the timeline is not found or any lookup throws, only the timeline key is put before the
 * exception text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
	public class ErrorHelper
	{
		private readonly ITimelineService _timelineService;
		private readonly IUserDatabase _userDatabase;
		
		public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
		{
			_timelineService = timelineService;
			_userDatabase = userDatabase;
		}

		public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
		{
			var timelineInfo = await GetTimelineInfoAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			
			if (timelineInfo == null)
			{
				return $"Error on timeline {timelineKey}. {ex}";
			}

			// Item1 to Item4 are key, owner display name, device display name and schema type
			// name, in the order GetTimelineInfoAsync builds the tuple.
			return $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
		}

		/// <summary>
		/// Returns null rather than throwing when the timeline is missing or a lookup fails, so
		/// building the message can never add a second failure on top of the one being reported.
		/// </summary>
		private async Task<Tuple<string, string, string, string>> GetTimelineInfoAsync(string timelineKey, CancellationToken cancellationToken)
		{
			try
			{
				var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
				if (timeline == null)
				{
					return null;
				}

				// SingleOrDefault throws if more than one user comes back; the catch below logs
				// that and turns it into the key-only message.
				var user = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();
				
				// An owner with no matching user gives an empty name, so the message shows two
				// commas side by side instead of failing.
				return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return null;
			}
		}
	}
}
