/*
 * Registers the user-related services in the Autofac container; most are single shared instances.
 */
using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UsersConfigurationExtensions
{
    /// <summary>
    /// The user store and service, the stores they clear, the ambient user context and the
    /// visibility checks; all single instances.
    /// </summary>
    public static ContainerBuilder RegisterUsers(this ContainerBuilder builder)
    {
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        // A single UserContextAccessor serves as user accessor, token accessor and scope factory,
        // so all three views share one object's state.
        builder.RegisterType<UserContextAccessor>().As<IUserAccessor, IAuthorizationTokenAccessor, IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        // Resolving IObservable<TeamSaved> gives the Saved stream of the one TeamDatabase
        // instance, so subscribers see that database's saves.
        builder.Register(c => c.Resolve<TeamDatabase>().Saved).As<IObservable<TeamSaved>>();
        // These types are registered only as themselves, not as interfaces, so consumers must
        // depend on the concrete classes.
        builder.RegisterTypes(typeof(ServerRoleDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase),
                typeof(PasswordHasher), typeof(TokenGenerator), typeof(ScreenshotsDiagnosticsService), typeof(NotificationService),
                typeof(TagCombinationListDatabase), typeof(AssignmentUpdaterFactory), typeof(TeamMembersChecker),
                typeof(VisibleUsersChecker), typeof(ErrorHelper))
            .AsSelf()
            .SingleInstance();
        // The builder is returned so that further registrations can be chained.
        return builder;
    }
}
