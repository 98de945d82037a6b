/*
 * Adds middleware that authenticates requests routed to the Post action of the UiRequests
 * controller before later middleware runs. The route value requestName is looked up as a request
 * type. Only when that type carries a UiRequestAttribute whose Access is not Anonymous is the
 * default authorization policy evaluated. A failed authentication challenges the policy's schemes
 * and completes the response, and Invoke then stops instead of calling the next delegate.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
	public static IApplicationBuilder UseUi(this IApplicationBuilder app)
	{
		app.UseMiddleware<UiRequestAuthenticationMiddleware>();
		return app;
	}
}

public class UiRequestAuthenticationMiddleware
{
	private readonly RequestDelegate _next;

	public UiRequestAuthenticationMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		// Routing must have set the route data before this middleware runs; any other route yields
		// null and passes straight through.
		var requestName = GetUiRequestName(context.GetRouteData());
		if (requestName != null)
		{
			await AuthenticateUiRequestAsync(context, requestName);
			if (context.Response.HasStarted)
			{
				return;
			}
		}

		await _next(context);
	}

	private static string? GetUiRequestName(RouteData routeData) =>
		routeData.Values["controller"] is "UiRequests" &&
		routeData.Values["action"] is "Post" &&
		routeData.Values["requestName"] is string uiRequestName
			? uiRequestName
			: null;

	private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
	{
		var requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();
		var requestType = requestTypeCache.GetType(requestName);
		var authAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
		// True when the type is unknown, has no attribute, or its Access is Anonymous; such
		// requests skip authentication.
		if (authAttribute is not { Access: not UiRequestAccess.Anonymous })
		{
			return;
		}

		var authorizationPolicyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
		var authorizationPolicy = await authorizationPolicyProvider.GetDefaultPolicyAsync();

		var authenticateResult = await context.RequestServices.GetRequiredService<IPolicyEvaluator>()
			.AuthenticateAsync(authorizationPolicy, context);
		if (authenticateResult.Succeeded)
		{
			return;
		}

		if (authorizationPolicy.AuthenticationSchemes.Count > 0)
		{
			foreach (var scheme in authorizationPolicy.AuthenticationSchemes)
			{
				await context.ChallengeAsync(scheme);
			}
		}
		else
		{
			await context.ChallengeAsync();
		}

		// Completing the response makes HasStarted true, which Invoke checks to end the pipeline.
		await context.Response.CompleteAsync();
	}
}
