/*
 * Registers the primary team observer, updater and scheduler in Autofac as single instances, so
 * everything resolving them shares one scheduler.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
    public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
    {
        builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();

        return builder;
    }
}
